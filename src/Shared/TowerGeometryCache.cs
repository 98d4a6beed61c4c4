/*
 * Holds the tower model in memory: frames with end points and section sizes, proposed angle or
 * section changes per frame, leg chains, the detected tower and the options for a rotation pass.
 * LegChain.PointAt locates a leg's axis at a height, and DetectedTower.CenterAt averages that over
 * every leg. RotProposal reads its frame's OldDeg to decide whether a new angle is a real change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Shared
{
    public sealed class TowerFrame
    {
        public int Index;
        public int StartJoint, EndJoint;
        public Vec3 I, J;
        /// <summary>Поперечний переріз у локальній YZ.</summary>
        public List<Vec2> Profile;
        public double OldDeg;
        /// <summary>Габарити перерізу: глибина, ширина, товщина.</summary>
        public double Depth, Width, Thickness;
        public bool? LegHint;
        /// <summary>
        /// New frames default to "L", which IsAngleDesignation treats as an angle.
        /// </summary>
        public string Designation = "L";
        public string SectionName = "";

        public Vec3 Mid { get { return (I + J) * 0.5; } }
        public Vec3 Axis { get { return (J - I).Normalized(); } }
        public double Length { get { return (J - I).Length(); } }
    }

    public sealed class RotProposal
    {
        public TowerFrame Frame;
        public RotRole Role = RotRole.Skipped;
        public int Face = -1, Leg = -1;
        /// <summary>NaN = пропустити кут (лише секція). Інакше — нове значення CsiRotateAngle.</summary>
        public double NewDeg = double.NaN;
        public bool HasNew { get { return !double.IsNaN(NewDeg); } }
        /// <summary>
        /// DeltaDeg is the plain difference and is 0 when NewDeg is NaN. AngleChanged passes the
        /// difference through Wrap180 and needs more than 0.05. Both read Frame.OldDeg, so Frame
        /// must be set whenever NewDeg is.
        /// </summary>
        public double DeltaDeg { get { return HasNew ? (NewDeg - Frame.OldDeg) : 0; } }
        public double ResidualDeg;
        public string Note = "";
        public bool AngleChanged { get { return HasNew && Math.Abs(TowerRotationSolver.Wrap180(NewDeg - Frame.OldDeg)) > 0.05; } }
        public RotSectionAction SectionAction = RotSectionAction.None;
        public string NewSectionName = "";
        public bool SectionChanged { get { return SectionAction != RotSectionAction.None; } }
        public bool Changed { get { return AngleChanged || SectionChanged; } }
        /// <summary>Профіль після дії на секції.</summary>
        public List<Vec2> ProposedProfile;
        public bool NeedsApi211;
        public bool MirrorUnachievable;
        /// <summary>Габарити перерізу після змін.</summary>
        public double EnsureDepth;
        public double EnsureWidth;
        public double EnsureThickness;
    }

    /// <summary>Ланцюг стержнів однієї ноги.</summary>
    public sealed class LegChain
    {
        public int Id;
        public double PlanAngleDeg;
        public double ZMin, ZMax;
        public List<TowerFrame> Members = new List<TowerFrame>();

        private int sortedCount = -1;
        private TowerFrame[] sorted;
        private double[] los, his;

        public Vec3 PointAt(double z)
        {
            // The sorted arrays are rebuilt only when Members.Count changes, so moving end points
            // or replacing members with the count kept reuses the old order.
            if (sortedCount != Members.Count)
            {
                sorted = Members.OrderBy(f => Math.Min(f.I.Z, f.J.Z)).ToArray();
                los = sorted.Select(f => Math.Min(f.I.Z, f.J.Z)).ToArray();
                his = sorted.Select(f => Math.Max(f.I.Z, f.J.Z)).ToArray();
                sortedCount = Members.Count;
            }
            TowerFrame best = null;
            double bestDist = double.MaxValue;
            if (sorted.Length > 0)
            {
                // This finds the last member whose lower Z does not exceed z. When every member
                // starts above z, the index becomes -1 and the window starts at 0.
                int idx = Array.BinarySearch(los, z);
                if (idx < 0) idx = ~idx - 1;
                for (int i = Math.Max(0, idx - 2); i <= Math.Min(sorted.Length - 1, idx + 2); i++)
                {
                    // The distance is zero when z lies within the member's Z range, and otherwise
                    // the gap to the nearer bound.
                    double d = z < los[i] ? los[i] - z : (z > his[i] ? z - his[i] : 0);
                    if (d < bestDist - 1e-12) { bestDist = d; best = sorted[i]; }
                }
                // When no nearby member contains z, the whole list is scanned for the smallest
                // gap.
                if (bestDist > 0)
                    for (int i = 0; i < sorted.Length; i++)
                    {
                        double d = z < los[i] ? los[i] - z : (z > his[i] ? z - his[i] : 0);
                        if (d < bestDist - 1e-12) { bestDist = d; best = sorted[i]; }
                    }
            }
            if (best == null) return new Vec3(0, 0, z);
            double dz = best.J.Z - best.I.Z;
            // A horizontal member gives its midpoint. Others are interpolated in Z, extrapolating
            // beyond their ends: I (0,0,0), J (1,0,10) and z = 5 give t = 0.5 and (0.5, 0, 5).
            if (Math.Abs(dz) < 1e-9) return best.Mid;
            double t = (z - best.I.Z) / dz;
            return best.I + (best.J - best.I) * t;
        }
    }

    /// <summary>Виявлена опора: ноги та межі по Z.</summary>
    public sealed class DetectedTower
    {
        public bool Detected;
        public List<LegChain> Legs = new List<LegChain>();
        public Vec3 Center;
        public double ZMin, ZMax;
        public List<string> Notes = new List<string>();

        /// <summary>Вісь опори = центроїд осей ніг на Z.</summary>
        public Vec3 CenterAt(double z)
        {
            // With no legs, the stored Center's X and Y are returned at height z.
            if (Legs.Count == 0) return new Vec3(Center.X, Center.Y, z);
            Vec3 sum = new Vec3(0,0,0);
            foreach (var leg in Legs) sum += leg.PointAt(z);
            return sum * (1.0 / Legs.Count);
        }
    }

    public sealed class RotationOptions
    {
        public HashSet<int> Only;
        public bool OutstandingInward = true;
        public bool PlanOutstandingDown = true;
        public double RoundDeg = 0.01;
        public bool TrueMirrorAvailable = true;
        /// <summary>Чи можна змінювати профіль секції.</summary>
        public bool SectionEditAvailable = true;
    }
}
