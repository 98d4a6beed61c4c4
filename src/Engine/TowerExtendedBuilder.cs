/*
 * Builds a 3- or 4-legged lattice tower as a node-and-member geometry from the parameter set.
 * Build stages straight candidate lines into one shared list in a fixed order: chords, plan
 * bracings, face panels, triangle stiffeners, extensions, mast, peak, cross arms and marker
 * points. Later stages read lines already staged: triangle stiffeners search the face bracings and
 * leg chords, and the open-leg pass deletes part of the list by index range. Assemble then cuts
 * every line where another line's end touches it or where two lines cross, welds nearby points
 * into shared nodes, drops duplicate node pairs and returns the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>
    /// General N-sided structure: N = 3 or 4, main levels with a linear width between
    /// them, per-section panel layouts, plan bracings, triangle stiffeners, leg
    /// extensions, mast, earth peak, cross arms and an open leg.
    /// </summary>
    internal sealed class TowerExtendedBuilder
    {
        /// <summary>
        /// Distance and parameter tolerance for dropping degenerate lines, height comparisons and
        /// split tests; welding uses TowerGeometry.MergeTolerance instead.
        /// </summary>
        private const double Eps = 1e-6;
        private readonly TowerParameters p;
        private readonly int n;
        /// <summary>
        /// Heights of the main levels, indexed like MainLevels; w holds the matching face widths.
        /// Consecutive heights must differ, since WidthAt divides by their difference.
        /// </summary>
        private readonly double[] z;
        private readonly double[] w;
        /// <summary>
        /// Count of triangle-stiffener lines dropped by OnLeg because they lie along a leg chord;
        /// Assemble adds it to CoincidentSkipped.
        /// </summary>
        private int coincidentOnLeg;

        // ---- Staged lines, metadata, arms, assembly ----

        private readonly List<Line> lines = new List<Line>();
        /// <summary>
        /// Each entry holds the six coordinates of one emitted triangle stiffener: start X, Y, Z,
        /// then end X, Y, Z. Indices 2 and 5 are the heights the open-leg filter tests.
        /// </summary>
        private readonly List<double[]> triangleLines = new List<double[]>();
        /// <summary>
        /// Named positions (the peak apex and each arm tip) are welded to node indices only at the
        /// end of Assemble, after all members exist.
        /// </summary>
        private readonly List<KeyValuePair<string, Point3>> named =
            new List<KeyValuePair<string, Point3>>();

        /// <summary>
        /// Index of the cross arm being staged, or -1; StageLine copies it into every line so
        /// members can be traced back to their arm.
        /// </summary>
        private int currentArm = -1;

        /// <summary>
        /// Immutable 3D vector used both for points and for directions.
        /// </summary>
        private struct Point3
        {
            public readonly double X, Y, Z;
            public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
            public static Point3 operator +(Point3 a, Point3 b) { return new Point3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
            public static Point3 operator -(Point3 a, Point3 b) { return new Point3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
            public static Point3 operator *(Point3 a, double s) { return new Point3(a.X * s, a.Y * s, a.Z * s); }
            public double Dot(Point3 b) { return X * b.X + Y * b.Y + Z * b.Z; }
            public double Len { get { return Math.Sqrt(Dot(this)); } }
            public static Point3 Lerp(Point3 a, Point3 b, double t) { return a + (b - a) * t; }
        }

        /// <summary>
        /// One staged candidate member; Assemble later cuts it into pieces at every parameter in
        /// Splits.
        /// </summary>
        private sealed class Line
        {
            public Point3 A, B;
            public MemberKind Kind;
            public int Section;
            /// <summary>
            /// Set for additional-level lines whose kind has its own section override; lets
            /// Assemble re-section an existing member that the line duplicates.
            /// </summary>
            public bool Override;
            /// <summary>
            /// A marker whose A and B coincide; it only forces a node where it touches other lines
            /// and never becomes a member.
            /// </summary>
            public bool PointOnly;
            public int Order;
            public double MinZ { get { return Math.Min(A.Z, B.Z); } }
            public double MaxZ { get { return Math.Max(A.Z, B.Z); } }
            public int Arm = -1;
            /// <summary>
            /// Parameters along A to B where the line is cut; starting with 0 and 1 makes both ends
            /// nodes, and Assemble appends interior values.
            /// </summary>
            public readonly List<double> Splits = new List<double> { 0, 1 };
        }

        /// <summary>
        /// Checks the leg count and requires one sub-division value and one bracing type per
        /// section (levels minus one), then copies heights and widths into arrays. For example,
        /// three main levels give two sections, so both lists need exactly two entries.
        /// </summary>
        public TowerExtendedBuilder(TowerParameters parameters)
        {
            p = parameters;
            n = p.LegCount;
            if (n != 3 && n != 4) throw new ArgumentException("The tower must have 3 or 4 legs.");
            if (p.MainLevels == null || p.MainLevels.Count < 2) throw new ArgumentException("At least two main levels are required.");
            int sections = p.MainLevels.Count - 1;
            if (p.SubDivisionsPerSection == null || p.SubDivisionsPerSection.Count != sections)
                throw new ArgumentException("Exactly " + sections + " sub-division values are required.");
            if (p.BracingTypesPerSection == null || p.BracingTypesPerSection.Count != sections)
                throw new ArgumentException("Exactly " + sections + " bracing types are required.");
            z = p.MainLevels.Select(m => m.Height).ToArray();
            w = p.MainLevels.Select(m => m.Width).ToArray();
        }

        /// <summary>
        /// Angle of corner 0: 45 degrees for a square, which puts its faces parallel to the axes,
        /// and 90 degrees for a triangle.
        /// </summary>
        private double StartAngle { get { return n == 4 ? Math.PI / 4.0 : Math.PI / 2.0; } }
        /// <summary>
        /// Places corner k of a regular polygon with the given side length at height h. The
        /// circumradius is side / (2 sin(pi/n)); for a square of side 2 this gives 1.414 and puts
        /// corner 0 at (1, 1). k is wrapped into 0..n-1, so callers can pass k + 1, k - 1 or k + 2
        /// directly; for n = 4, k = -1 gives corner 3.
        /// </summary>
        private Point3 Corner(int k, double side, double h)
        {
            double radius = side / (2 * Math.Sin(Math.PI / n));
            double a = StartAngle + 2 * Math.PI * ((k % n + n) % n) / n;
            return new Point3(radius * Math.Cos(a), radius * Math.Sin(a), h);
        }
        /// <summary>
        /// Returns the first section whose top is at or above h, within Eps. Heights below z[0]
        /// fall into section 0 and heights above the top level into the last section, so callers
        /// extrapolate from the end sections there.
        /// </summary>
        private int SegmentAt(double h)
        {
            for (int s = 0; s < z.Length - 1; s++) if (h <= z[s + 1] + Eps) return s;
            return z.Length - 2;
        }
        /// <summary>
        /// Interpolates the face width linearly inside the section holding h and extrapolates
        /// outside the level range. With heights {0, 10, 20} and widths {6, 4, 2}, h = 15 gives t =
        /// 0.5 and width 3, while h = -2 uses section 0 with t = -0.2 and width 6.4; this is how
        /// leg extension feet below the base get their position.
        /// </summary>
        private double WidthAt(double h)
        {
            int s = SegmentAt(h);
            double t = (h - z[s]) / (z[s + 1] - z[s]);
            return w[s] + (w[s + 1] - w[s]) * t;
        }
        /// <summary>
        /// Every leg point comes from this function, so LegNodes in Assemble recognises leg nodes
        /// by comparing against it.
        /// </summary>
        private Point3 Leg(int k, double h) { return Corner(k, WidthAt(h), h); }
        private Point3 Centre(double h) { return new Point3(0, 0, h); }

        /// <summary>Per-object section override: 0 (or invalid) means use the default.</summary>
        private static int Or(int v, int fallback) { return v > 0 ? v : fallback; }
        /// <summary>
        /// Main chords in section s use the override on the level at the bottom of that section
        /// when it is positive, otherwise the tower default.
        /// </summary>
        private int ChordSection(int s) { return Or(p.MainLevels[s].SectionMainChordOverride, p.SectionMainChord); }
        private int BracingSection(int s) { return Or(p.MainLevels[s].SectionBracingOverride, p.SectionBracing); }
        /// <summary>
        /// Redundant members use the global redundant section when it is set, else the bracing
        /// section of that tower section, which may itself be overridden per level.
        /// </summary>
        private int RedundantSection(int s) { return Or(p.SectionRedundant, BracingSection(s)); }

        /// <summary>Stage a member line; a line whose two ends coincide is dropped.</summary>
        private void StageLine(Point3 a, Point3 b, MemberKind kind, int section)
        {
            // A zero-length line would weld to one node and give no member, so it is not staged.
            // Order records the staging position.
            if ((b - a).Len < Eps) return;
            lines.Add(new Line { A = a, B = b, Kind = kind, Section = section,
                                 Order = lines.Count, Arm = currentArm });
        }
        /// <summary>
        /// Stages a point-only marker. It bypasses StageLine, so it is never dropped for zero
        /// length and carries no arm index.
        /// </summary>
        private void Point(Point3 a)
        {
            lines.Add(new Line { A = a, B = a, PointOnly = true, Order = lines.Count });
        }

        /// <summary>
        /// The stages run in an order that matters. Main chords come first because OnLeg compares
        /// against them, and face panels come before triangle stiffeners, which look up bracing
        /// lines. The open-leg trim acts only on lines staged from the plan bracings through the
        /// triangle stiffeners, so it runs before extensions, mast, peak and arms are added.
        /// </summary>
        public TowerGeometry Build()
        {
            int sections = z.Length - 1;
            // The open leg needs both the flag and a positive height. Otherwise the transition
            // height hz is negative infinity, though every use of hz is guarded by open.
            bool open = p.OpenLegEnabled && p.OpenLegHeight > Eps;
            double hz = open ? p.OpenLegTransitionZ : double.NegativeInfinity;

            // 1. Main chords (split at the open-leg transition).
            for (int s = 0; s < sections; s++)
                for (int k = 0; k < n; k++)
                {
                    // Sections that start below the transition become open leg. A section wholly
                    // below hz gets one OpenLeg member, and a section crossing hz gets an OpenLeg
                    // piece up to hz and a MainChord piece above it. Example: levels 0 and 10 with
                    // hz = 4 give legs from 0 to 4 and from 4 to 10.
                    if (open && z[s] < hz - Eps)
                    {
                        int secO = Or(p.SectionOpenLeg, ChordSection(s));
                        if (z[s + 1] <= hz + Eps) StageLine(Leg(k, z[s]), Leg(k, z[s + 1]), MemberKind.OpenLeg, secO);
                        else
                        {
                            StageLine(Leg(k, z[s]), Leg(k, hz), MemberKind.OpenLeg, secO);
                            StageLine(Leg(k, hz), Leg(k, z[s + 1]), MemberKind.MainChord, ChordSection(s));
                        }
                    }
                    else StageLine(Leg(k, z[s]), Leg(k, z[s + 1]), MemberKind.MainChord, ChordSection(s));
                }
            // Adds the diaphragm and optional stub bracing at hz; they are staged before
            // baseStart, so the trim below keeps them.
            if (open) OpenLegBase(hz);

            // 2. Plane bracings on every level (+ optional additional levels above it).
            int baseStart = lines.Count;
            // Every line staged from here until the triangle stiffeners are done can be removed by
            // the open-leg trim; baseStart marks where this range begins.
            for (int i = 0; i < z.Length; i++)
            {
                MainLevel level = p.MainLevels[i];
                // When a mast stands on the top level, that level gets cross bracing even if it
                // was not requested, unless it already has plus bracing.
                bool masthead = i == z.Length - 1 && p.MastHeight > Eps;
                PlanLevel(z[i], level.AddRingBeam, level.AddCrossBracing || (masthead && !level.AddPlusBracing),
                          level.AddDiamondBracing, level.AddPlusBracing, level.AddHipBracing,
                          Or(level.SectionRingBeamOverride, p.SectionHorizontal),
                          Or(level.SectionCrossBracingOverride, p.SectionAdditional),
                          Or(level.SectionDiamondBracingOverride, p.SectionAdditional),
                          Or(level.SectionPlusBracingOverride, p.SectionAdditional));
                // Additional levels for level i lie inside section i, so the top level, which has
                // no section above it, gets none.
                if (p.AdditionalLevels != null && i < p.AdditionalLevels.Count && p.AdditionalLevels[i] != null && i < z.Length - 1)
                    foreach (AdditionalLevel a in p.AdditionalLevels[i])
                    {
                        // RelativeHeight is clamped to 0..1 of the section: for a section from 10
                        // to 20, a value of 0.3 gives height 13 and 1.5 gives 20.
                        double ha = z[i] + (z[i + 1] - z[i]) * Math.Max(0, Math.Min(1, a.RelativeHeight));
                        int astart = lines.Count;
                        // Hip bracing is never placed on additional levels. Each section falls
                        // back to the owning main level's override and then to the tower default.
                        PlanLevel(ha, a.AddRingBeam, a.AddCrossBracing, a.AddDiamondBracing, a.AddPlusBracing, false,
                                  Or(a.SectionRingBeamOverride, Or(level.SectionRingBeamOverride, p.SectionHorizontal)),
                                  Or(a.SectionCrossBracingOverride, Or(level.SectionCrossBracingOverride, p.SectionAdditional)),
                                  Or(a.SectionDiamondBracingOverride, Or(level.SectionDiamondBracingOverride, p.SectionAdditional)),
                                  Or(a.SectionPlusBracingOverride, Or(level.SectionPlusBracingOverride, p.SectionAdditional)));
                        // Only the lines just staged for this additional level are marked, and
                        // only for kinds whose section the level sets itself; an inherited section
                        // does not mark the line.
                        for (int j = astart; j < lines.Count; j++)
                        {
                            Line l = lines[j];
                            l.Override = (l.Kind == MemberKind.RingBeam && a.SectionRingBeamOverride > 0) ||
                                (l.Kind == MemberKind.CrossBracing && a.SectionCrossBracingOverride > 0) ||
                                (l.Kind == MemberKind.DiamondBracing && a.SectionDiamondBracingOverride > 0) ||
                                (l.Kind == MemberKind.PlusBracing && a.SectionPlusBracingOverride > 0);
                        }
                    }
            }

            // 3. Vertical panels, per section, with their own sub-division and style.
            int global = 0;
            for (int s = 0; s < sections; s++)
            {
                // Each section gets at least one panel.
                int m = Math.Max(1, p.SubDivisionsPerSection[s]);
                BracingType type = p.BracingTypesPerSection[s];
                // Redundant levels are clamped to 0..3, and a missing per-section entry means
                // none.
                int red = p.RedundantLevelsPerSection != null && s < p.RedundantLevelsPerSection.Count
                    ? Math.Max(0, Math.Min(3, p.RedundantLevelsPerSection[s])) : 0;
                bool redDiag = p.RedundantDiagonalsPerSection != null && s < p.RedundantDiagonalsPerSection.Count &&
                    p.RedundantDiagonalsPerSection[s];
                // Panels divide the section evenly: with heights 10 to 20 and m = 4, panel j = 1
                // runs from 12.5 to 15. first and last tell Panel whether it owns the section's
                // bottom or top ring.
                for (int j = 0; j < m; j++)
                {
                    double zb = z[s] + (z[s + 1] - z[s]) * j / m;
                    double zt = z[s] + (z[s + 1] - z[s]) * (j + 1) / m;
                    for (int k = 0; k < n; k++)
                        Panel(k, zb, zt, type, j, global, j == 0, j == m - 1, red, redDiag,
                              BracingSection(s), RedundantSection(s), Or(p.MainLevels[s].SectionRingBeamOverride, p.SectionHorizontal));
                    // global counts panels across all sections, so SingleAlternating keeps
                    // alternating over section boundaries. With m = 3 in section 0, section 1
                    // starts at global 3, and its first diagonal runs from b to c.
                    global++;
                }
            }

            // 4. Triangle stiffeners, per set.
            for (int s = 0; s < sections; s++)
            {
                MainLevel level = p.MainLevels[s];
                // Sections without stiffening or without heights are skipped. Each listed height
                // produces a full set of stiffeners around the tower.
                if (!level.AddTriangleStiffening || level.TriangleStiffeningHeights == null) continue;
                int secTri = Or(level.SectionTriangleStiffeningOverride, p.SectionAdditional);
                double h1 = z[s], h2 = z[s + 1];
                for (int si = 0; si < level.TriangleStiffeningHeights.Count; si++)
                {
                    double raw = level.TriangleStiffeningHeights[si];
                    double? conn = TowerEngine.ConnectionOf(level, si);
                    // keep holds tz away from both section ends by the larger of 5% of the section
                    // and 0.05 length units, capped at the midpoint. For a 10-unit section keep is
                    // 0.05 and raw is clamped to 0.05..0.95, so raw 1.0 gives tz = h1 + 9.5. For a
                    // section 0.05 tall keep is 0.5, so tz is always the midpoint.
                    double keep = Math.Min(0.5, Math.Max(0.05, 0.05 / Math.Max(Eps, h2 - h1)));
                    double tz = h1 + Math.Max(keep, Math.Min(1 - keep, raw)) * (h2 - h1);
                    // The optional connection height is a fraction of the section like raw, but it
                    // is not clamped.
                    double? conZ = conn.HasValue ? (double?)(h1 + conn.Value * (h2 - h1)) : null;
                    TriangleStiffeners(h1, h2, tz, conZ, secTri);
                }
            }

            // Base-level components stop at the open-leg transition height.
            if (open)
            {
                // Removes every line staged since baseStart whose lower end lies below the
                // transition; a line that starts below hz and reaches above it is removed whole.
                // These are the plan bracings, face panels and stiffeners in the open part, while
                // chords and the open-leg base come before baseStart and stay. The matching
                // triangle coordinate records are dropped too.
                int outEnd = lines.Count;
                List<Line> kept = new List<Line>();
                for (int i = 0; i < lines.Count; i++)
                {
                    Line l = lines[i];
                    bool belowBase = i >= baseStart && i < outEnd && Math.Min(l.A.Z, l.B.Z) < hz - Eps;
                    if (!belowBase) kept.Add(l);
                }
                lines.Clear();
                lines.AddRange(kept);
                triangleLines.RemoveAll(t => Math.Min(t[2], t[5]) < hz - Eps);
            }

            // 5. Leg extensions.
            if (p.LegExtensions != null)
                for (int k = 0; k < n && k < p.LegExtensions.Count; k++)
                {
                    // Each positive extension adds a leg stub from z[0] - e up to the leg at z[0],
                    // plus two braces from its foot to the neighbouring legs at z[0]. The foot
                    // position uses the width extrapolated from section 0.
                    double e = p.LegExtensions[k];
                    if (e <= Eps) continue;
                    Point3 top = Leg(k, z[0]), bot = Leg(k, z[0] - e);
                    StageLine(bot, top, MemberKind.LegExtension, ChordSection(0));
                    StageLine(bot, Leg(k + 1, z[0]), MemberKind.ExtensionBracing, BracingSection(0));
                    StageLine(bot, Leg(k - 1, z[0]), MemberKind.ExtensionBracing, BracingSection(0));
                }

            // 6. Mast and earth peak.
            if (p.MastHeight > Eps)
            {
                // The mast runs up the vertical axis from the top level in seg equal pieces, at
                // least one.
                int seg = Math.Max(1, p.MastSegments);
                double top = z[z.Length - 1];
                for (int i = 0; i < seg; i++)
                    StageLine(Centre(top + p.MastHeight * i / seg), Centre(top + p.MastHeight * (i + 1) / seg),
                      MemberKind.Mast, Or(p.SectionMast, p.SectionMainChord));
            }
            // The earth peak joins each top corner to an apex on the axis, and the apex is also
            // recorded under the peak node name.
            if (p.PeakHeight > Eps)
            {
                double topZ = z[z.Length - 1];
                Point3 apex = Centre(topZ + p.PeakHeight);
                for (int k = 0; k < n; k++)
                    StageLine(Leg(k, topZ), apex, MemberKind.EarthPeak, Or(p.SectionPeak, p.SectionMainChord));
                named.Add(new KeyValuePair<string, Point3>(TowerArms.PeakNodeName, apex));
            }

            // 7. Cross arms: trussed, at an arbitrary height and orientation.
            if (p.CrossArms != null)
                for (int index = 0; index < p.CrossArms.Count; index++)
                {
                    CrossArm a = p.CrossArms[index];
                    if (a == null) continue;
                    // currentArm is set around the call so every line Arm stages is tagged with
                    // this arm index. Null entries are skipped but still use up their index.
                    currentArm = index;
                    Arm(index, a);
                    currentArm = -1;
                }

            // 8. REF:ATTACH height markings (node points only).
            if (p.AttachmentHeights != null)
                foreach (double ah in p.AttachmentHeights)
                {
                    // Heights below z[0] or above the top level by more than Eps are ignored. Each
                    // remaining height adds a marker on every leg, which makes Assemble cut the
                    // leg members there so a node exists at that height.
                    if (ah <= z[0] - Eps || ah >= z[z.Length - 1] + Eps) continue;
                    for (int k = 0; k < n; k++) Point(Leg(k, ah));
                }

            return Assemble();
        }

        /// <summary>
        /// Closes the open leg at hz with a ring around the legs plus transverse members: the two
        /// diagonals for a square, spokes to the axis for a triangle. With Stub stiffening, each
        /// leg foot at z[0] also gets two braces to points a quarter of the way along the diaphragm
        /// edges, from its own corner toward each neighbour.
        /// </summary>
        private void OpenLegBase(double hz)
        {
            int seg = SegmentAt(hz);
            // The diaphragm ring falls back to the level override of the section containing hz and
            // then to the horizontal section; the transverse members fall back to the additional
            // section instead.
            int secDiaphragm = Or(p.SectionOpenLegDiaphragm, Or(p.MainLevels[seg].SectionRingBeamOverride, p.SectionHorizontal));
            int secTransverse = Or(p.SectionOpenLegDiaphragm, p.SectionAdditional);
            int secStub = Or(p.SectionOpenLegBracing, BracingSection(0));
            for (int k = 0; k < n; k++)
            {
                StageLine(Leg(k, hz), Leg(k + 1, hz), MemberKind.OpenLegDiaphragm, secDiaphragm);
                if (n == 4)
                {
                    // Limiting k to 0 and 1 gives the square exactly the diagonals 0-2 and 1-3,
                    // each once.
                    if (k < 2) StageLine(Leg(k, hz), Leg(k + 2, hz), MemberKind.OpenLegDiaphragm, secTransverse);
                }
                else StageLine(Leg(k, hz), Centre(hz), MemberKind.OpenLegDiaphragm, secTransverse);
            }
            if (p.OpenLegStiffening != OpenLegStiffening.Stub) return;
            // stub stiffening: braces from the leg foot up to the diaphragm
            for (int k = 0; k < n; k++)
            {
                Point3 foot = Leg(k, z[0]), diaphragmCorner = Leg(k, hz);
                StageLine(foot, Point3.Lerp(diaphragmCorner, Leg(k + 1, hz), 0.25), MemberKind.OpenLegBracing, secStub);
                StageLine(foot, Point3.Lerp(diaphragmCorner, Leg(k - 1, hz), 0.25), MemberKind.OpenLegBracing, secStub);
            }
        }

        /// <summary>Leg face nearest a compass-direction orientation (degrees).</summary>
        private int FaceToward(double deg)
        {
            // Compares the direction with the mid-angle of each face, face k lying between corners
            // k and k + 1. IEEERemainder wraps the difference into -pi..pi, so 350 and 10 degrees
            // count as 20 apart. For a square the face mids are 90, 180, 270 and 360 degrees, so 0
            // picks face 3. At 45 degrees faces 0 and 3 tie; a later face must beat the best by
            // 1e-9, so the lower index, face 0, wins.
            int best = 0; double bestDiff = double.MaxValue;
            double target = deg * Math.PI / 180.0;
            for (int k = 0; k < n; k++)
            {
                double mid = StartAngle + 2 * Math.PI * (k + 0.5) / n;
                double d = Math.Abs(Math.IEEERemainder(mid - target, 2 * Math.PI));
                if (d < bestDiff - 1e-9) { bestDiff = d; best = k; }
            }
            return best;
        }

        /// <summary>
        /// Builds one trussed cross arm at AttachHeight. It first adds two diaphragm rings around
        /// the tower, at the arm's root height and at root depth above it, then for each side a
        /// truss pointing out of the nearest face. Nothing is built when the length or root depth
        /// is not positive, and the tip depth is clamped to 0..root depth.
        /// </summary>
        private void Arm(int index, CrossArm a)
        {
            double h = a.AttachHeight;
            double depth = Math.Max(0, a.RootDepth);
            double tipDepth = Math.Max(0, Math.Min(depth, a.TipDepth));
            double length = a.Length;
            if (length <= Eps || depth <= Eps) return;
            // Default sections come from the section containing the attach height.
            int seg = SegmentAt(h);
            int secTop = Or(a.SectionTopChord, ChordSection(seg));
            int secBot = Or(a.SectionBottomChord, ChordSection(seg));
            int secBrace = Or(a.SectionBracing, BracingSection(seg));
            int secTransverse = p.SectionAdditional;
            int secDiaphragm = Or(p.MainLevels[seg].SectionRingBeamOverride, p.SectionHorizontal);
            for (int k = 0; k < n; k++)
            {
                StageLine(Leg(k, h), Leg(k + 1, h), MemberKind.ArmDiaphragm, secDiaphragm);
                StageLine(Leg(k, h + depth), Leg(k + 1, h + depth), MemberKind.ArmDiaphragm, secDiaphragm);
                if (n == 4)
                {
                    if (k < 2) StageLine(Leg(k, h), Leg(k + 2, h), MemberKind.ArmDiaphragm, secTransverse);
                }
                else StageLine(Leg(k, h), Centre(h), MemberKind.ArmDiaphragm, secTransverse);
            }
            List<KeyValuePair<string, double>> sides = new List<KeyValuePair<string, double>>
            { new KeyValuePair<string, double>("A", a.Orientation) };
            if (a.BothSides) sides.Add(new KeyValuePair<string, double>("B", a.Orientation + 180));
            foreach (KeyValuePair<string, double> side in sides)
            {
                // The arm grows out horizontally along the face's outward mid direction. Its two
                // bottom chords run from the face's two corners at h to one tip, and the top chord
                // runs from the upper face midpoint to the tip raised by tipDepth.
                int f = FaceToward(side.Value);
                double rootA = StartAngle + 2 * Math.PI * (f + 0.5) / n;
                Point3 dir = new Point3(Math.Cos(rootA), Math.Sin(rootA), 0);
                Point3 rootL = Leg(f, h), rootR = Leg(f + 1, h);
                Point3 mid = Point3.Lerp(rootL, rootR, 0.5);
                // Root point on the upper diaphragm of the face
                Point3 rootTop = Point3.Lerp(Leg(f, h + depth), Leg(f + 1, h + depth), 0.5);
                Point3 tip = mid + dir * length;
                Point3 tipTop = tip + new Point3(0, 0, tipDepth);
                // The panel count is length / depth rounded up, kept between 1 and
                // TowerArms.MaxPanels. Length 5 with depth 2 gives 3 panels, and the 1e-9 keeps
                // length 4 with depth 2 at 2 panels despite floating-point error.
                int panels = Math.Max(1, Math.Min(TowerArms.MaxPanels, (int)Math.Ceiling(length / depth - 1e-9)));
                // lo, ro and to give station i along each bottom chord and along the top chord. At
                // i = panels, lo and ro both return the tip, so the stations converge there.
                Func<int, Point3> lo = i => Point3.Lerp(rootL, tip, (double)i / panels);
                Func<int, Point3> ro = i => Point3.Lerp(rootR, tip, (double)i / panels);
                Func<int, Point3> to = i => Point3.Lerp(rootTop, tipTop, (double)i / panels);
                StageLine(rootL, tip, MemberKind.ArmBottomChord, secBot);
                StageLine(rootR, tip, MemberKind.ArmBottomChord, secBot);
                StageLine(rootTop, tipTop, MemberKind.ArmTopChord, secTop);
                if (tipDepth > Eps) StageLine(tip, tipTop, MemberKind.ArmBracing, secBrace);
                // Transverse members tie the two bottom chords at interior stations only, since
                // the chords meet at the tip.
                for (int i = 1; i < panels; i++) StageLine(lo(i), ro(i), MemberKind.ArmBracing, secBrace);
                // Each bottom chord gets its own web to the shared top chord. X places both
                // diagonals in every panel. K places a vertical at each interior station and two
                // braces from the previous station's ends to the midpoint of the next vertical; in
                // the last panel that vertical is the tip vertical. Warren alternates the
                // diagonal's direction, starting from the bottom chord in panel 0.
                foreach (Func<int, Point3> bottom in new[] { lo, ro })
                    for (int j = 0; j < panels; j++)
                        switch (a.Bracing)
                        {
                            case ArmBracing.X:
                                StageLine(bottom(j), to(j + 1), MemberKind.ArmBracing, secBrace);
                                StageLine(to(j), bottom(j + 1), MemberKind.ArmBracing, secBrace);
                                break;
                            case ArmBracing.K:
                                if (j + 1 < panels) StageLine(bottom(j + 1), to(j + 1), MemberKind.ArmBracing, secBrace);
                                Point3 hub = Point3.Lerp(bottom(j + 1), to(j + 1), 0.5);
                                StageLine(bottom(j), hub, MemberKind.ArmBracing, secBrace);
                                StageLine(to(j), hub, MemberKind.ArmBracing, secBrace);
                                break;
                            default: // Warren
                                if (j % 2 == 0) StageLine(bottom(j), to(j + 1), MemberKind.ArmBracing, secBrace);
                                else StageLine(to(j), bottom(j + 1), MemberKind.ArmBracing, secBrace);
                                break;
                        }
                // The tip of each side is recorded as a named node: "A" for the given orientation
                // and "B" for the opposite side.
                named.Add(new KeyValuePair<string, Point3>(TowerArms.NodeName(index, side.Key), tip));
            }
        }

        // ---- Stiffener types ----

        private void TriangleStiffeners(double h1, double h2, double tz, double? connZ, int sec)
        {
            // emit drops zero-length lines and any line lying along an existing chord or open-leg
            // member; otherwise it records the coordinates and stages the stiffener.
            Action<Point3, Point3> emit = (a, b) =>
            {
                if ((b - a).Len < Eps || OnLeg(a, b)) return;
                triangleLines.Add(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z });
                StageLine(a, b, MemberKind.TriangleStiffening, sec);
            };

            // For each leg i, the stiffener apex sits on the leg at tz. Its feet are where the
            // face bracings of the two adjacent faces cross tz on leg i's half of each face. The
            // apex joins each foot and the feet join each other across the corner; with a
            // connection height, each foot also joins leg i at that height. A face without such a
            // crossing contributes no lines to its foot.
            Func<int, int, Point3?> foot = (i, j) => FaceBracingPoint(i, j, h1, h2, tz);
            for (int i = 0; i < n; i++)
            {
                // j2 and j1 are the next and previous legs, wrapped so that leg 0 pairs with legs
                // 1 and n - 1.
                int j2 = (i + 1) % n, j1 = (i + n - 1) % n;
                Point3 upper = Leg(i, tz);
                Point3? f2 = foot(i, j2), f1 = foot(i, j1);
                if (f2.HasValue) emit(upper, f2.Value);
                if (f1.HasValue) emit(upper, f1.Value);
                if (f2.HasValue && f1.HasValue) emit(f2.Value, f1.Value);
                if (connZ.HasValue)
                {
                    Point3 ring = Leg(i, connZ.Value);
                    if (f2.HasValue) emit(f2.Value, ring);
                    if (f1.HasValue) emit(f1.Value, ring);
                }
            }
        }

        /// <summary>Whether a triangle line lies along a leg member that is already staged.</summary>
        private bool OnLeg(Point3 a, Point3 b)
        {
            // A line counts as lying on a leg when both its ends are within 0.01 of one main chord
            // or open-leg member. Each hit is counted for the CoincidentSkipped statistic.
            foreach (Line l in lines)
            {
                if (l.PointOnly) continue;
                if (l.Kind != MemberKind.MainChord && l.Kind != MemberKind.OpenLeg) continue;
                if (DistToSegment(a, l.A, l.B) <= 0.01 && DistToSegment(b, l.A, l.B) <= 0.01)
                { coincidentOnLeg++; return true; }
            }
            return false;
        }

        /// <summary>
        /// Clamps the projection parameter to 0..1 so the distance is measured to the nearest point
        /// of the finite segment. A segment shorter than 1e-9 is treated as its start point.
        /// </summary>
        private static double DistToSegment(Point3 q, Point3 a, Point3 b)
        {
            Point3 d = b - a;
            double dn = d.X * d.X + d.Y * d.Y + d.Z * d.Z;
            double t = dn < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (q - a).Dot(d) / dn));
            return (q - Point3.Lerp(a, b, t)).Len;
        }

        /// <summary>Point where a face bracing of the face between legs i and j crosses
        /// height tz, nearest to leg i and within half the face width.</summary>
        private Point3? FaceBracingPoint(int i, int j, double h1, double h2, double tz)
        {
            // The face plane is spanned from leg i at h1 by the edge to leg j at h1 and the edge
            // up leg i to h2. Their cross product is the plane's normal, and a degenerate face
            // returns null.
            Point3 o = Leg(i, h1);
            Point3 u = Leg(j, h1) - o, v = Leg(i, h2) - o;
            Point3 nrm = new Point3(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
            double nl = nrm.Len;
            if (nl < Eps) return null;
            // Unsigned distance from the face plane; only bracing lines with both ends in the
            // plane are treated as belonging to this face.
            Func<Point3, double> dist = q => Math.Abs((((q.X - o.X) * nrm.X + (q.Y - o.Y) * nrm.Y + (q.Z - o.Z) * nrm.Z) / nl));
            // horizontal distance between the two legs (upper plane)
            Point3 pa = Leg(i, tz), pb = Leg(j, tz);
            // The horizontal face width at tz limits the search to leg i's half of the face.
            double dh = new Point3(pb.X - pa.X, pb.Y - pa.Y, 0).Len;
            Point3? best = null;
            double bestDist = double.MaxValue;
            foreach (Line l in lines)
            {
                if (l.PointOnly || l.Kind != MemberKind.Bracing) continue;
                if (dist(l.A) > Eps || dist(l.B) > Eps) continue;
                double z0 = l.A.Z, z1 = l.B.Z;
                // Near-horizontal bracings and bracings that do not span tz are skipped; the
                // crossing point is found by interpolating along the line to height tz.
                if (Math.Abs(z1 - z0) < Eps || tz < Math.Min(z0, z1) - 1e-9 || tz > Math.Max(z0, z1) + 1e-9) continue;
                Point3 cross = Point3.Lerp(l.A, l.B, (tz - z0) / (z1 - z0));
                double dc = new Point3(cross.X - pa.X, cross.Y - pa.Y, 0).Len;
                // Crossings within 0.02 horizontally of leg i are skipped, as are crossings past
                // mid-face. Of the rest, the one closest to leg i wins.
                if (dc < 0.02 || dc > dh / 2 + Eps) continue;
                if (dc < bestDist) { bestDist = dc; best = cross; }
            }
            return best;
        }

        // ---- Plane bracings ----

        /// <summary>Optional ring beams and cross, diamond, plus and hip bracings
        /// at any level (main or additional). Each kind has its own section.</summary>
        private void PlanLevel(double h, bool ring, bool cross, bool diamond, bool plus, bool hip, int secRing, int secCross, int secDiamond, int secPlus)
        {
            // Diamond, plus and hip bracing, and cross bracing on a triangle, switch ring beams on
            // whatever the ring flag says.
            if (diamond || plus || hip || (cross && n == 3)) ring = true; // closed layout
            for (int k = 0; k < n; k++)
            {
                Point3 corner = Leg(k, h), q = Leg(k + 1, h), r = Leg(k - 1, h);
                Point3 mid = Point3.Lerp(corner, q, 0.5);
                // midOpp is the midpoint of the next face edge, so each diamond member joins the
                // midpoints of adjacent edges, forming a rotated polygon inside the ring.
                Point3 midOpp = Point3.Lerp(q, Leg(k + 2, h), 0.5);
                if (ring) StageLine(corner, q, MemberKind.RingBeam, secRing);
                if (cross)
                {
                    // A square gets its two diagonals once each, at k = 0 and 1; a triangle gets
                    // three spokes from its corners to the axis.
                    if (n == 4) { if (k < 2) StageLine(corner, Leg(k + 2, h), MemberKind.CrossBracing, secCross); }
                    else StageLine(corner, Centre(h), MemberKind.CrossBracing, secCross);
                }
                if (diamond) StageLine(mid, midOpp, MemberKind.DiamondBracing, secDiamond);
                if (plus)
                {
                    // A square's plus joins opposite edge midpoints with two members; a triangle's
                    // plus runs from each edge midpoint to the axis.
                    if (n == 4) { if (k < 2) StageLine(mid, Point3.Lerp(Leg(k + 2, h), Leg(k + 3, h), 0.5), MemberKind.PlusBracing, secPlus); }
                    else StageLine(mid, Centre(h), MemberKind.PlusBracing, secPlus);
                }
                if (hip)
                {
                    // Hip members cut each corner, joining points a fraction f along its two
                    // edges. f is clamped to 0.1..0.45, so 0.5 becomes 0.45 and the cuts at
                    // neighbouring corners never meet.
                    double f = Math.Max(0.1, Math.Min(0.45, p.HipFraction));
                    StageLine(Point3.Lerp(corner, q, f), Point3.Lerp(corner, r, f), MemberKind.HipBracing, Or(p.SectionHip, p.SectionAdditional));
                }
            }
        }

        /// <summary>
        /// Stages the face between leg k and leg k + 1 from zb to zt; a and b are the bottom
        /// corners, c and d the top. XHorizontal, KChevron and Portal always add the top ring and
        /// InvertedK always adds the bottom ring; each adds the opposite ring only in the section's
        /// first or last panel. K and Diamond add rings only at the section's bottom and top.
        /// </summary>
        private void Panel(int k, double zb, double zt, BracingType type, int j, int globalPanel, bool first, bool last, int red, bool redDiag, int sec, int secRed, int secRing)
        {
            Point3 a = Leg(k, zb), b = Leg(k + 1, zb), c = Leg(k, zt), d = Leg(k + 1, zt);
            Point3 amid = Point3.Lerp(a, c, 0.5), bmid = Point3.Lerp(b, d, 0.5);
            Point3 bottomMid = Point3.Lerp(a, b, 0.5), topMid = Point3.Lerp(c, d, 0.5);
            switch (type)
            {
                case BracingType.X:
                    StageLine(a, d, MemberKind.Bracing, sec); StageLine(b, c, MemberKind.Bracing, sec);
                    break;
                case BracingType.XHorizontal:
                    StageLine(a, d, MemberKind.Bracing, sec); StageLine(b, c, MemberKind.Bracing, sec);
                    StageLine(c, d, MemberKind.RingBeam, secRing);
                    if (first) StageLine(a, b, MemberKind.RingBeam, secRing);
                    break;
                case BracingType.V:
                    StageLine(a, d, MemberKind.Bracing, sec);
                    break;
                case BracingType.SingleAlternating:
                    if (globalPanel % 2 == 0) StageLine(a, d, MemberKind.Bracing, sec);
                    else StageLine(b, c, MemberKind.Bracing, sec);
                    break;
                case BracingType.KChevron:
                    StageLine(a, topMid, MemberKind.Bracing, sec); StageLine(b, topMid, MemberKind.Bracing, sec);
                    StageLine(c, d, MemberKind.RingBeam, secRing);
                    if (first) StageLine(a, b, MemberKind.RingBeam, secRing);
                    break;
                case BracingType.InvertedK:
                    StageLine(c, bottomMid, MemberKind.Bracing, sec); StageLine(d, bottomMid, MemberKind.Bracing, sec);
                    StageLine(a, b, MemberKind.RingBeam, secRing);
                    if (last) StageLine(c, d, MemberKind.RingBeam, secRing);
                    break;
                case BracingType.K:
                // K and Diamond share one layout: a diamond through the four edge midpoints of the
                // panel.
                case BracingType.Diamond:
                    StageLine(amid, bottomMid, MemberKind.Bracing, sec); StageLine(bottomMid, bmid, MemberKind.Bracing, sec);
                    StageLine(amid, topMid, MemberKind.Bracing, sec); StageLine(topMid, bmid, MemberKind.Bracing, sec);
                    if (first) StageLine(a, b, MemberKind.RingBeam, secRing);
                    if (last) StageLine(c, d, MemberKind.RingBeam, secRing);
                    break;
                case BracingType.Portal:
                    StageLine(c, d, MemberKind.RingBeam, secRing);
                    if (first) StageLine(a, b, MemberKind.RingBeam, secRing);
                    // The two portal knee braces run from points 30% down each leg from the top to
                    // points a quarter in from each end of the top ring.
                    Point3 pa = Point3.Lerp(c, a, 0.30), pb = Point3.Lerp(d, b, 0.30);
                    StageLine(pa, Point3.Lerp(c, d, 0.25), MemberKind.Bracing, sec);
                    StageLine(pb, Point3.Lerp(c, d, 0.75), MemberKind.Bracing, sec);
                    break;
            }
            // Redundant horizontals divide the panel height evenly: red = 2 puts them at 1/3 and
            // 2/3. With redDiag each one also gets a V up to the centre of the next level, so the
            // topmost V reaches the centre of the panel's top edge.
            if (red > 0)
                for (int r = 1; r <= red; r++)
                {
                    double t = (double)r / (red + 1);
                    Point3 red0 = Point3.Lerp(a, c, t), red1 = Point3.Lerp(b, d, t);
                    StageLine(red0, red1, MemberKind.Redundant, secRed);
                    if (redDiag)
                    {
                        double t2 = (double)(r + 1) / (red + 1);
                        Point3 mid = Point3.Lerp(Point3.Lerp(a, c, t2), Point3.Lerp(b, d, t2), 0.5);
                        StageLine(red0, mid, MemberKind.Redundant, secRed);
                        StageLine(red1, mid, MemberKind.Redundant, secRed);
                    }
                }
        }

        // ---- Pairwise splitting + joint welding, naming, packing ----

        private static bool OnSegment(Point3 a, Point3 b, Point3 q, out double t)
        {
            // Reports whether q lies strictly inside segment a-b. t is the projection parameter;
            // values within Eps of either end are rejected so ends never add splits, and q must
            // lie within Eps of its projection.
            Point3 d = b - a;
            double dd = d.Dot(d);
            t = dd < 1e-24 ? 0 : ((q - a).Dot(d) / dd);
            if (t <= Eps || t >= 1 - Eps) return false;
            return (a + d * t - q).Len < Eps;
        }

        private static bool Cross(Line u, Line v, out double s, out double t)
        {
            // Finds the closest points of the two infinite lines, s on u and t on v. den equals
            // the product of the squared lengths times the squared sine of the angle between them,
            // so parallel or collinear pairs are rejected relative to their lengths; collinear
            // overlaps are left to the OnSegment end tests. A crossing needs both parameters
            // within the segments, with Eps slack, and closest points within Eps.
            Point3 d1 = u.B - u.A, d2 = v.B - v.A, r = u.A - v.A;
            double a = d1.Dot(d1), e = d2.Dot(d2), f = d2.Dot(r), c2 = d1.Dot(r), b = d1.Dot(d2);
            double den = a * e - b * b;
            s = t = 0;
            if (den <= 1e-12 * a * e) return false;
            s = (b * f - c2 * e) / den; t = (a * f - b * c2) / den;
            if (s < -Eps || s > 1 + Eps || t < -Eps || t > 1 + Eps) return false;
            return (u.A + d1 * s - (v.A + d2 * t)).Len < Eps;
        }

        private TowerGeometry Assemble()
        {
            // Sorting by lowest end lets the inner loop stop at the first line whose MinZ exceeds
            // lineI's MaxZ, since every later line starts higher. The sorted list holds the same
            // Line objects, so the splits land in the lines that are later walked in staging
            // order.
            List<Line> sorted = lines.OrderBy(l => l.MinZ).ToList();
            // No pair or component can touch when local Z windows are disjoint.
            for (int i = 0; i < sorted.Count; i++)
            {
                Line lineI = sorted[i];
                for (int j = i + 1; j < sorted.Count && sorted[j].MinZ <= lineI.MaxZ + Eps; j++)
                {
                    Line lineJ = sorted[j];
                    // Pairs whose XY bounding boxes are apart by more than Eps cannot touch.
                    if (Math.Max(lineI.A.X, lineI.B.X) < Math.Min(lineJ.A.X, lineJ.B.X) - Eps ||
                        Math.Max(lineJ.A.X, lineJ.B.X) < Math.Min(lineI.A.X, lineI.B.X) - Eps ||
                        Math.Max(lineI.A.Y, lineI.B.Y) < Math.Min(lineJ.A.Y, lineJ.B.Y) - Eps ||
                        Math.Max(lineJ.A.Y, lineJ.B.Y) < Math.Min(lineI.A.Y, lineI.B.Y) - Eps)
                        continue;
                    double t;
                    // An end of one line lying inside the other cuts the other line there; a
                    // marker contributes only its A, which equals its B.
                    if (!lineI.PointOnly)
                    {
                        if (OnSegment(lineI.A, lineI.B, lineJ.A, out t)) lineI.Splits.Add(t);
                        if (!lineJ.PointOnly && OnSegment(lineI.A, lineI.B, lineJ.B, out t)) lineI.Splits.Add(t);
                    }
                    if (!lineJ.PointOnly)
                    {
                        if (OnSegment(lineJ.A, lineJ.B, lineI.A, out t)) lineJ.Splits.Add(t);
                        if (!lineI.PointOnly && OnSegment(lineJ.A, lineJ.B, lineI.B, out t)) lineJ.Splits.Add(t);
                    }
                    // True crossings cut both lines; parameters at the ends are already 0 or 1, so
                    // they are not added again.
                    if (!lineI.PointOnly && !lineJ.PointOnly && Cross(lineI, lineJ, out double a, out double c))
                    {
                        if (a > Eps && a < 1 - Eps) lineI.Splits.Add(a);
                        if (c > Eps && c < 1 - Eps) lineJ.Splits.Add(c);
                    }
                }
            }
            TowerGeometry geo = new TowerGeometry();
            // index is a spatial hash from grid cell key to node indices; merged collects existing
            // nodes that absorbed a point not at their exact position.
            Dictionary<long, List<int>> index = new Dictionary<long, List<int>>();
            HashSet<int> merged = new HashSet<int>();
            // Returns the node for point q. Cells are MergeTolerance wide, and the 27 cells around
            // q's cell are searched for a node within the tolerance on every axis; the first one
            // found wins, and a match farther than 1e-5 counts as a merge. Otherwise a node is
            // created at q rounded by Clean and filed under q's own cell.
            Func<Point3, int> weld = q =>
            {
                long bx = (long)Math.Floor(q.X / TowerGeometry.MergeTolerance), by = (long)Math.Floor(q.Y / TowerGeometry.MergeTolerance), bz = (long)Math.Floor(q.Z / TowerGeometry.MergeTolerance);
                for (long dx = bx - 1; dx <= bx + 1; dx++)
                    for (long dy = by - 1; dy <= by + 1; dy++)
                        for (long dz = bz - 1; dz <= bz + 1; dz++)
                        {
                            List<int> cell;
                            if (!index.TryGetValue(Key(dx, dy, dz), out cell)) continue;
                            foreach (int ix in cell)
                            {
                                TowerNode existing = geo.Nodes[ix];
                                double ex = existing.X - q.X, ey = existing.Y - q.Y, ez = existing.Z - q.Z, d = ex * ex + ey * ey + ez * ez;
                                if (Math.Abs(ex) <= TowerGeometry.MergeTolerance && Math.Abs(ey) <= TowerGeometry.MergeTolerance && Math.Abs(ez) <= TowerGeometry.MergeTolerance)
                                {
                                    if (d > 1e-10) merged.Add(ix);
                                    return ix;
                                }
                            }
                        }
                int created = geo.AddNode(Clean(q.X), Clean(q.Y), Clean(q.Z));
                long okey = Key(bx, by, bz);
                List<int> list;
                if (!index.TryGetValue(okey, out list)) index[okey] = list = new List<int>();
                list.Add(created);
                return created;
            };
            // frames maps an unordered node pair to its member index, so coincident lines become
            // one member.
            Dictionary<long, int> frames = new Dictionary<long, int>();
            foreach (Line l in lines)
            {
                if (l.PointOnly) { weld(l.A); continue; }
                // Cuts are deduplicated and sorted, then each cut point is welded. Consecutive
                // cuts that weld to the same node are collapsed, so no zero-length member is made.
                List<double> cuts = l.Splits.Distinct().OrderBy(x => x).ToList();
                List<int> chain = new List<int>();
                foreach (double t in cuts)
                {
                    int q = weld(Point3.Lerp(l.A, l.B, t));
                    if (chain.Count == 0 || chain[chain.Count - 1] != q) chain.Add(q);
                }
                for (int c = 0; c + 1 < chain.Count; c++)
                {
                    int p1 = chain[c], p2 = chain[c + 1];
                    // The smaller node index goes into the high 32 bits, so (3, 7) and (7, 3) give
                    // the same key.
                    long fk = p1 < p2 ? ((long)p1 << 32) | (uint)p2 : ((long)p2 << 32) | (uint)p1;
                    int existing;
                    // A piece that already exists keeps the first staged line's kind and section.
                    // Only an overriding line of the same kind replaces a different section, and
                    // each replacement is counted.
                    if (frames.TryGetValue(fk, out existing))
                    {
                        if (l.Override && geo.Members[existing].Kind == l.Kind && geo.Members[existing].Section != l.Section)
                        { geo.SetSection(existing, l.Section); geo.CoincidentSectionOverrides++; }
                        continue;
                    }
                    frames[fk] = geo.Members.Count;
                    geo.AddMember(p1, p2, l.Section, LegacyAngle(l.Kind), l.Kind, l.Arm);
                }
            }
            // The member limit is checked only after the full assembly.
            if (geo.Members.Count > TowerEngine.MaxMembers)
                throw new InvalidOperationException("The tower exceeds the limit of " + TowerEngine.MaxMembers + " members.");
            geo.LegCount = n;
            geo.MergedJoints = merged.Count;
            geo.CoincidentSkipped += coincidentOnLeg;
            geo.TriangleLines = triangleLines;
            // Named points are welded after all members, so they snap to a member node within the
            // tolerance when one exists and otherwise create a free node.
            foreach (KeyValuePair<string, Point3> na in named)
                geo.NamedNodes.Add(new KeyValuePair<string, int>(na.Key, weld(na.Value)));
            geo.LegNodes = new List<List<int>>();
            // A node belongs to leg k when its XY lies within 1e-5 of the leg line at its own
            // height. This includes nodes on leg extensions below z[0], since WidthAt
            // extrapolates. Each leg's list is ordered by height.
            for (int k = 0; k < n; k++)
            {
                List<int> leg = new List<int>();
                for (int i = 0; i < geo.Nodes.Count; i++)
                {
                    TowerNode tn = geo.Nodes[i];
                    Point3 lp = Leg(k, tn.Z);
                    if (Math.Abs(lp.X - tn.X) < 1e-5 && Math.Abs(lp.Y - tn.Y) < 1e-5) leg.Add(i);
                }
                geo.LegNodes.Add(leg.OrderBy(i => geo.Nodes[i].Z).ToList());
            }
            return geo;
        }

        /// <summary>
        /// Rounds to 9 decimals and returns positive zero for any result equal to zero, so -0.0
        /// never reaches the nodes.
        /// </summary>
        private static double Clean(double v)
        {
            double r = Math.Round(v, 9);
            return r == 0 ? 0 : r;
        }
        /// <summary>
        /// Mixes the three cell indices into one hash key. Different cells can collide, but weld
        /// still tests actual distances, so a collision only adds candidates.
        /// </summary>
        private static long Key(long a, long b, long c) { return a * 73856093L ^ b * 19349663L ^ c * 83492791L; }

        /// <summary>Legacy angle codes that give the classic leg colours to leg chords.</summary>
        private static double LegacyAngle(MemberKind k)
        {
            // Main chords and leg extensions get code 255, every other kind 0.
            switch (k)
            {
                case MemberKind.MainChord:
                case MemberKind.LegExtension: return 255;
                default: return 0;
            }
        }
    }
}
