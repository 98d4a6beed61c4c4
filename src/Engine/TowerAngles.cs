/*
 * Prepares every frame member of a tower geometry for the shared rotation solver and writes the
 * solver's answers back. Apply resolves each member's section outline through the caller's shapeOf
 * callback, caching by section number and falling back to a canonical equal angle. It fills
 * missing dimensions from the outline and passes the prepared frames to TowerRotationSolver.Solve.
 * The proposals are mapped back by position to member indices in an AngleReport, and each new
 * rotation is stored on the geometry through SetRotation, so Apply changes geo. SameLookAfterSwap
 * separately searches for the rotation that keeps a member's leg directions after its ends are
 * reversed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRADEREX.AddIns.Tower.Shared;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>The geometry the solver reasons about: the section outline,
    /// overall dimensions and nominal thickness.</summary>
    public sealed class SectionShape
    {
        /// <summary>
        /// Section outline; Apply replaces a shape whose outline is null or has fewer than three
        /// points with the canonical angle.
        /// </summary>
        public List<Vec2> Profile;
        public string Designation = "L";
        public string Name = "";
        public bool FromModel;
        /// <summary>
        /// If Depth or Width is below 1e-9, Apply derives both from the outline's legs instead of
        /// using these values.
        /// </summary>
        public double Depth;
        public double Width;
        public double Thickness;

        /// <summary>Canonical equal angle, used where a section has no
        /// outline of its own.</summary>
        public static SectionShape Canonical(int section)
        {
            // FromModel stays false here, and the name is '#' plus the section number, so section
            // 12 gives '#12'.
            return new SectionShape
            {
                Profile = SectionProfileBuilder.BuildAngle(0.08, 0.08, 0.008),
                Designation = "L",
                Name = "#" + section,
                Depth = 0.08,
                Width = 0.08,
                Thickness = 0.008,
            };
        }
    }

    /// <summary>
    /// Results of Apply; each per-member array has one entry per geometry member, indexed by
    /// 0-based member position, including skipped members.
    /// </summary>
    public sealed class AngleReport
    {
        public bool Detected;
        /// <summary>
        /// Counts proposals marked Changed or with a section change, not every proposal that merely
        /// carries a new rotation.
        /// </summary>
        public int Changed;
        /// <summary>Members satisfied by swapping b and h in place.</summary>
        public int SwapCount;
        /// <summary>Members satisfied by a true mirror.</summary>
        public int MirrorCount;
        /// <summary>
        /// Alias of ProposedProfile: getting or setting either one uses the same array.
        /// </summary>
        public List<Vec2>[] ProposedProfiles { get { return ProposedProfile; } set { ProposedProfile = value; } }
        public RotRole[] Roles = new RotRole[0];
        public int[] Corner = new int[0];
        public int[] Face = new int[0];
        public double[] Residual = new double[0];
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Holds 0-based member indices, while the matching notes use the 1-based F number.
        /// </summary>
        public List<int> MirrorUnachievable = new List<int>();

        /// <summary>The tool's section edit, per member.</summary>
        public RotSectionAction[] SectionActions = new RotSectionAction[0];
        public string[] ProposedSectionNames = new string[0];
        /// <summary>Mirrored outline where a true mirror is required.</summary>
        public List<Vec2>[] ProposedProfile = new List<Vec2>[0];
        public double[] EnsureDepth = new double[0];
        public double[] EnsureWidth = new double[0];
        public double[] EnsureThickness = new double[0];
    }

    /// <summary>
    /// Derives, for every frame member, the display rotation and -- where a
    /// section permits -- whether Swap b/h or a True Mirror is required.
    ///
    /// This class shapes the per-member data and adapts the results; the
    /// shared solver decides.
    /// </summary>
    public static class TowerAngles
    {
        /// <summary>
        /// Same as the three-argument overload with default options.
        /// </summary>
        public static AngleReport Apply(TowerGeometry geo, Func<int, SectionShape> shapeOf)
        {
            return Apply(geo, shapeOf, null);
        }

        /// <param name="options">Solver options; when null, true mirror and
        /// section edits are both available.</param>
        public static AngleReport Apply(TowerGeometry geo, Func<int, SectionShape> shapeOf,
            RotationOptions options)
        {
            if (geo == null) throw new ArgumentNullException("geo");
            if (options == null)
            {
                options = new RotationOptions
                {
                    TrueMirrorAvailable = true,
                    SectionEditAvailable = true,
                };
            }

            var r = new AngleReport();
            int n = geo.Members.Count;
            r.Roles = new RotRole[n];
            // Corner and Face start at -1 and stay there for members the solver never sees, such
            // as skipped ones.
            r.Corner = Enumerable.Repeat(-1, n).ToArray();
            r.Face = Enumerable.Repeat(-1, n).ToArray();
            r.Residual = new double[n];
            r.SectionActions = new RotSectionAction[n];
            r.ProposedSectionNames = new string[n];
            r.ProposedProfile = new List<Vec2>[n];
            r.EnsureDepth = new double[n];
            r.EnsureWidth = new double[n];
            r.EnsureThickness = new double[n];
            // Skipped members keep an empty name rather than null.
            for (int m = 0; m < n; m++) r.ProposedSectionNames[m] = "";

            // section shapes, cached by section number
            var cache = new Dictionary<int, SectionShape>();
            // towerPrepIndex[k] holds the member index of the k-th prepared frame, so results can
            // be placed back after members are skipped.
            var towerPrep = new List<TowerFrame>();
            var towerPrepIndex = new List<int>();
            for (int i = 0; i < n; i++)
            {
                TowerMember mem = geo.Members[i];
                // Members no longer than the merge tolerance, and guy members, get no frame; their
                // role is Skipped and the solver never sees them.
                if (geo.LengthOf(mem) <= TowerGeometry.MergeTolerance || mem.Kind == MemberKind.Guy)
                {
                    r.Roles[i] = RotRole.Skipped;
                    continue;
                }

                SectionShape sh;
                // Each section number is resolved once, and the result is cached even when it is
                // the fallback, so a shapeOf that throws or returns nothing is not called again
                // for that section.
                if (!cache.TryGetValue(mem.Section, out sh))
                {
                    sh = null;
                    if (shapeOf != null)
                    {
                        try { sh = shapeOf(mem.Section); }
                        catch (Exception) { sh = null; }
                    }
                    if (sh == null || sh.Profile == null || sh.Profile.Count < 3)
                        sh = SectionShape.Canonical(mem.Section);
                    cache[mem.Section] = sh;
                }
                // dimensions from the outline where the shape gives none
                AngleLegs fromProfile = AngleLegs.FromProfile(sh.Profile);
                double depth = sh.Depth, width = sh.Width, thick = sh.Thickness;
                // Only when depth or width is missing are both taken from the outline: the longer
                // leg becomes depth and the shorter becomes width, so legs 0.10 and 0.075 give
                // depth 0.10 and width 0.075. A zero width copies depth, and thickness falls back
                // to the outline's T, else 0.008. When Depth and Width are usable, the shape's
                // thickness is kept as given, even if it is zero.
                if (depth < 1e-9 || width < 1e-9)
                {
                    if (fromProfile != null)
                    {
                        depth = Math.Max(fromProfile.LenA, fromProfile.LenB);
                        width = Math.Min(fromProfile.LenA, fromProfile.LenB);
                        if (width < 1e-6) width = depth;
                        if (thick < 1e-9) thick = fromProfile.T > 1e-9 ? fromProfile.T : 0.008;
                    }
                }

                TowerNode a = geo.Nodes[mem.NodeI];
                TowerNode b = geo.Nodes[mem.NodeJ];
                // Index is 1-based (member i + 1) and is the number printed in the F notes.
                towerPrep.Add(new TowerFrame
                {
                    Index = i + 1,
                    StartJoint = mem.NodeI, EndJoint = mem.NodeJ,
                    I = new Vec3(a.X, a.Y, a.Z), J = new Vec3(b.X, b.Y, b.Z),
                    Profile = sh.Profile,
                    Designation = sh.Designation,
                    SectionName = string.IsNullOrEmpty(sh.Name) ? "#" + mem.Section : sh.Name,
                    OldDeg = mem.RotateAngle,
                    Depth = depth, Width = width, Thickness = thick,
                    // leg kinds hint the solver only where the leg nodes are known
                    LegHint = geo.LegNodes == null
                        ? (bool?)null
                        : (mem.Kind == MemberKind.MainChord ||
                           mem.Kind == MemberKind.OpenLeg ||
                           mem.Kind == MemberKind.LegExtension ||
                           mem.Kind == MemberKind.AdditionalChord),
                });
                towerPrepIndex.Add(i);
            }

            DetectedTower det;
            // The loop below treats proposal p as belonging to prepared frame p.
            List<RotProposal> proposals = TowerRotationSolver.Solve(towerPrep, options, out det);
            r.Detected = det.Detected;
            r.Notes.AddRange(det.Notes);

            for (int p = 0; p < proposals.Count; p++)
            {
                RotProposal prop = proposals[p];
                int i = towerPrepIndex[p];
                r.Roles[i] = prop.Role;
                r.Corner[i] = prop.Leg;
                r.Face[i] = prop.Face;
                r.Residual[i] = prop.ResidualDeg;
                r.SectionActions[i] = prop.SectionAction;
                r.ProposedSectionNames[i] = prop.NewSectionName ?? "";
                r.ProposedProfile[i] = prop.ProposedProfile;
                r.EnsureDepth[i] = prop.EnsureDepth;
                r.EnsureWidth[i] = prop.EnsureWidth;
                r.EnsureThickness[i] = prop.EnsureThickness;
                // SwapBH and TrueMirror are counted separately; any other action counts toward
                // neither.
                if (prop.SectionAction == RotSectionAction.SwapBH) r.SwapCount++;
                else if (prop.SectionAction == RotSectionAction.TrueMirror) r.MirrorCount++;
                if (prop.MirrorUnachievable)
                {
                    r.MirrorUnachievable.Add(i);
                    r.Notes.Add("F" + towerPrep[p].Index +
                        ": unequal angle still unachievable after Swap/Mirror (residual " +
                        prop.ResidualDeg.ToString("F1") + " deg).");
                }
                // A new rotation is written into geo even when the proposal is not flagged
                // Changed, but Changed only counts proposals marked Changed or with a section
                // change.
                if (prop.HasNew || prop.SectionChanged)
                {
                    if (prop.Changed || prop.SectionChanged) r.Changed++;
                    if (prop.HasNew) geo.SetRotation(i, prop.NewDeg);
                }
            }
            return r;
        }

        // --- looks-after-swap residual --------------------------------------

        /// <summary>Rotation at which legs A and B of the member, with its
        /// ends swapped, point as they did at the old rotation. Searched in
        /// 0.5 deg steps, refined to 0.01 deg; the worst leg deviation is
        /// returned in residual.</summary>
        public static double SameLookAfterSwap(Vec3 i, Vec3 j, double oldDeg,
            List<Vec2> profile, out double residual)
        {
            Vec3 tA, tB;
            // Without recognisable legs, the old rotation is returned unchanged with zero
            // residual.
            AngleLegs legs = AngleLegs.FromProfile(profile);
            residual = 0;
            if (legs == null) return oldDeg;
            // Target directions come from the member with its ends reversed (j to i) at the old
            // rotation, while the candidates below use the ends in their given order.
            LegsAsGiven(j, i, legs, oldDeg, out tA, out tB);
            // Legs within 1e-3 of each other count as equal; a candidate may then match with A and
            // B exchanged, since the two legs look alike.
            bool equal = Math.Abs(legs.LenA - legs.LenB) < 1e-3;

            Func<double, double> worst = delegate(double deg)
            {
                Vec3 nA, nB;
                LegsAsGiven(i, j, legs, deg, out nA, out nB);
                double same = Math.Max(Ang(nA, tA), Ang(nB, tB));
                double swap = Math.Max(Ang(nB, tA), Ang(nA, tB));
                return equal ? Math.Min(same, swap) : same;
            };

            // Coarse pass of 720 samples; a candidate must beat the best by more than 1e-9, so the
            // lowest angle wins ties.
            double best = 0, bestWorst = double.MaxValue;
            for (double deg = 0; deg < 360; deg += 0.5)
            {
                double w = worst(deg);
                if (w < bestWorst - 1e-9) { bestWorst = w; best = deg; }
            }
            // Fine pass over best ±0.5 in 0.01 steps (about 101 evaluations); near 0 it tests
            // negative angles, which the wrap below brings back.
            for (double deg = best - 0.5; deg <= best + 0.5; deg += 0.01)
            {
                double w = worst(deg);
                if (w < bestWorst - 1e-9) { bestWorst = w; best = deg; }
            }
            // Round to 0.01 and wrap into [0, 360), so -0.37 becomes 359.63.
            best = Math.Round(best * 100.0) / 100.0;
            best = ((best % 360.0) + 360.0) % 360.0;
            if (best >= 360.0) best -= 360.0;
            // The residual is recomputed at the rounded angle, so it matches the value returned.
            residual = worst(best);
            return best;
        }

        private static void LegsAsGiven(Vec3 i, Vec3 j, AngleLegs legs,
            double storeDeg, out Vec3 dA, out Vec3 dB)
        {
            // o1 and o2 are the offsets returned for local section coordinates (1,0) and (0,1) at
            // the display rotation, so a leg direction with components (Y, Z) maps to o1*Y + o2*Z.
            double disp = DraderexFrameSolidOrientation.ToDisplayRotateDeg(storeDeg);
            Vec3 o1 = DraderexFrameSolidOrientation.SectionOffsetAsGiven(
                i.X, i.Y, i.Z, j.X, j.Y, j.Z, disp, 1, 0, true);
            Vec3 o2 = DraderexFrameSolidOrientation.SectionOffsetAsGiven(
                i.X, i.Y, i.Z, j.X, j.Y, j.Z, disp, 0, 1, true);
            dA = (o1 * legs.DirA.Y + o2 * legs.DirA.Z).Normalized();
            dB = (o1 * legs.DirB.Y + o2 * legs.DirB.Z).Normalized();
        }

        /// <summary>
        /// Short label for a section action; any action other than SwapBH and TrueMirror shows '-'.
        /// </summary>
        public static string ActionLabel(RotSectionAction a)
        {
            if (a == RotSectionAction.SwapBH) return "Swap b/h";
            if (a == RotSectionAction.TrueMirror) return "Mirror";
            return "-";
        }

        private static double Ang(Vec3 a, Vec3 b)
        {
            // Angle in degrees. The length product is floored at 1e-12, so a zero vector gives 90
            // deg instead of dividing by zero. The cosine is clamped to [-1, 1] so rounding cannot
            // make Acos return NaN.
            double d = Vec3.Dot(a, b) / Math.Max(1e-12, a.Length() * b.Length());
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, d))) * 180.0 / Math.PI;
        }
    }
}
