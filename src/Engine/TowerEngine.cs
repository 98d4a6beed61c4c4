/*
 * Turns a set of tower parameters into a TowerGeometry of nodes and members, then groups the
 * members, applies the group sections and, in Derived rotation mode, sets member angles. Generate
 * dispatches on tower type: monopoles and guyed masts go to their own builders, and lattice towers
 * go either to TowerExtendedBuilder or, when IsExtended finds no advanced feature, to the nested
 * four-leg Builder. Every path canonicalises the members before TowerGroups.Build runs. Builder
 * works in a fixed order: it first lays down all corner joints so that their indices follow a
 * formula, then appends chords, level plans, panel bracing and additional-level boxes, each of
 * which refers to those joints by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRADEREX.AddIns.Tower.Shared;

namespace DRADEREX.AddIns.Tower.Engine
{
/// <summary>
/// Holds no state between calls; each Generate call creates new builders and returns a new geometry
/// built only from its arguments.
/// </summary>
public static class TowerEngine
{
    /// <summary>
    /// Safety cap on model size. A MainLevels list given through the parameter
    /// file can be arbitrarily long, which would otherwise allow creating an
    /// enormous member array. Legitimate towers are far below this.
    /// </summary>
    public const int MaxMembers = 200000;

    /// <summary>
    /// Rejects null, then delegates with a null shapeOf, which the two-argument overload passes on
    /// to TowerAngles.Apply when the rotation mode is Derived.
    /// </summary>
    public static TowerGeometry Generate(TowerParameters parameters)
    {
        if (parameters == null)
            throw new ArgumentNullException("parameters");
        return Generate(parameters, null);
    }

    /// <summary>
    /// True when the tower needs more than the classic four rectangular lattice legs:
    /// triangle stiffening, more than three bracing types, multiple redundant bracing
    /// levels, leg extensions, a mast, cross arms or user-defined additional levels.
    /// </summary>
    public static bool IsExtended(TowerParameters p)
    {
        // A type-driven rule, independent of the rotation mode: any leg count ≠ 4
        // must run through TowerExtendedBuilder.
        if (p == null) return false;
        // The checks are independent and each returns true on a hit, so their order does not
        // change the result; only a tower passing every test stays on the base Builder.
        if (p.LegCount != 4) return true;
        // Compared by enum value: any per-section bracing type whose value is greater than X
        // selects the extended builder.
        if (p.BracingTypesPerSection != null && p.BracingTypesPerSection.Any(b => b > BracingType.X)) return true;
        if (p.RedundantLevelsPerSection != null && p.RedundantLevelsPerSection.Any(r => r > 0)) return true;
        if (p.LegExtensions != null && p.LegExtensions.Any(e => e > 0)) return true;
        if (p.MastHeight > 0) return true;
        if (p.AttachmentHeights != null && p.AttachmentHeights.Count > 0) return true;
        if (p.MainLevels != null && p.MainLevels.Any(m => m != null && m.AddHipBracing)) return true;
        if (HasConnectedTriangles(p)) return true;
        // && binds tighter than ||, so this is true when the cross-arm list is non-empty or when
        // PeakHeight is positive, even if CrossArms is null.
        if (p.CrossArms != null && p.CrossArms.Count > 0 || p.PeakHeight > 0) return true;
        if (p.OpenLegEnabled) return true;
        return false;
    }

    /// <summary>
    /// True when at least one level contributes a valid (0,1) interior triangle
    /// connection — the advanced feature that is realised by the extended
    /// builder rather than the base one.
    /// </summary>
    public static bool HasConnectedTriangles(TowerParameters p)
    {
        // A null parameter set or level list counts as having no connected triangles instead of
        // throwing, matching the null tolerance of IsExtended.
        if (p == null || p.MainLevels == null) return false;
        // The top level is skipped (s + 1 < Count) because a triangle needs a level above it to
        // span; with fewer than two levels the loop does not run.
        for (int s = 0; s + 1 < p.MainLevels.Count; s++)
        {
            MainLevel m = p.MainLevels[s];
            // Levels without the flag or without a height list contribute nothing; each listed
            // height k is tested on its own and the first valid connection ends the search.
            if (m == null || !m.AddTriangleStiffening || m.TriangleStiffeningHeights == null) continue;
            for (int k = 0; k < m.TriangleStiffeningHeights.Count; k++)
                if (ConnectionOf(m, k) != null) return true;
        }
        return false;
    }

    /// <summary>
    /// Outward peak point for the interior tie of stiffening triangle k, or null
    /// when the feature does not apply and the classic self-contained V is used.
    /// </summary>
    internal static double? ConnectionOf(MainLevel m, int k)
    {
        // The connection comes from the level itself; only a finite value proceeds. k must be a
        // valid index into TriangleStiffeningHeights, which is read below.
        double? c = m.TriangleConnection(k);
        if (c == null || double.IsNaN(c.Value) || double.IsInfinity(c.Value)) return null;
        // Compared as drawn: a value equal to the chord height builds a
        // zero-length margin strut, so it stays on the classic V.
        double tri = Math.Max(0.0, Math.Min(1.0, m.TriangleStiffeningHeights[k]));
        // Both values are clamped to [0, 1] before comparing, e.g. a triangle at 1.2 and a
        // connection at 1.5 both become 1.0 and yield null, while a connection of 0.7 against a
        // triangle at 0.4 returns 0.7.
        double outer = Math.Max(0.0, Math.Min(1.0, c.Value));
        return Math.Abs(outer - tri) < 1e-9 ? null : (double?)outer;
    }

    /// <summary>
    /// Main dispatcher. shapeOf is only used when angles are derived, so it may be null for
    /// Reference Y rotation.
    /// </summary>
    public static TowerGeometry Generate(TowerParameters parameters, Func<int, SectionShape> shapeOf)
    {
        if (parameters == null)
            throw new ArgumentNullException("parameters");

        // Monopole and guyed types return before IsExtended is consulted, so their parameters
        // never reach the four-leg Builder.
        if (parameters.TowerType == TowerType.Monopole)
            return GenerateMonopole(parameters);

        if (parameters.TowerType == TowerType.Guyed)
            return GenerateGuyed(parameters, shapeOf);

        // Both builders return a geometry that is not yet canonical; the canonicalisation step
        // that follows applies equally to either one.
        TowerGeometry g = IsExtended(parameters)
            ? new TowerExtendedBuilder(parameters).Build() : new Builder(parameters).Build();
        // Synchronise the node list with the final element set before building the
        // groups.
        g.CanonicalizeMembers();

        // ApplySections is given the freshly built group list, so it must run after
        // TowerGroups.Build; its return value is kept on the geometry as UnusedGroupKeys.
        g.Groups = TowerGroups.Build(g, parameters);
        g.UnusedGroupKeys = TowerGroups.ApplySections(g, g.Groups, parameters.GroupSections);

        // When the Reference Y rotation mode is off all angles are set here, inside
        // the Backend, so nothing downstream (script, PRO viewport) can override
        // them. With Reference Y the angles were already set inside the loops.
        if (parameters.RotationMode == RotationMode.Derived)
            g.Angles = TowerAngles.Apply(g, shapeOf, new RotationOptions { TrueMirrorAvailable = true, SectionEditAvailable = true });
        // Under Reference Y the Angles property is left as the builder produced it.
        return g;
    }

    private static TowerGeometry GenerateMonopole(TowerParameters p)
    {
        TowerGeometry g = MonopoleBuilder.Build(p);
        // The returned mask is passed straight to KeepPlatformLook, which is why this path, unlike
        // the other two, keeps the result of CanonicalizeMembers.
        bool[] originalMask = g.CanonicalizeMembers();
        // The styled level-4/5 face is installed only after canonicalisation, and
        // the reduction keeps it on the nodes it collapses — otherwise the slider
        // would collapse the very member it is meant to form.
        MonopoleBuilder.KeepPlatformLook(g, originalMask);
        // Grouping and sections follow the same order as for lattice towers, but no TowerAngles
        // pass follows for monopoles.
        g.Groups = TowerGroups.Build(g, p);
        g.UnusedGroupKeys = TowerGroups.ApplySections(g, g.Groups, p.GroupSections);
        // A MonoPole group with a positive section marks its pole segment as explicitly sectioned;
        // the bounds test skips a negative Segment or one past the end of MonoSections, so such a
        // group cannot throw here.
        foreach (TowerGroup gr in g.Groups)
            if (gr.Section > 0 && gr.Role == GroupRole.MonoPole && gr.Segment >= 0
                && gr.Segment < g.MonoSections.Count)
                g.MonoSections[gr.Segment].Explicit = true;
        return g;
    }

    private static TowerGeometry GenerateGuyed(TowerParameters p, Func<int, SectionShape> shapeOf)
    {
        // The mast body always comes from TowerExtendedBuilder, fed with parameters derived by
        // GuyedBuilder.MastParameters, regardless of what IsExtended would say about them.
        TowerGeometry g = new TowerExtendedBuilder(GuyedBuilder.MastParameters(p)).Build();
        // Guys are added before canonicalisation, so the guy members and their nodes take part in
        // node synchronisation and in grouping.
        GuyedBuilder.AddGuys(g, p);
        g.CanonicalizeMembers();
        // Grouping and sections use the original parameters p, not the derived mast parameters.
        g.Groups = TowerGroups.Build(g, p);
        g.UnusedGroupKeys = TowerGroups.ApplySections(g, g.Groups, p.GroupSections);
        if (p.RotationMode == RotationMode.Derived)
            g.Angles = TowerAngles.Apply(g, shapeOf, new RotationOptions { TrueMirrorAvailable = true, SectionEditAvailable = true });
        return g;
    }

    /// <summary>
    /// Four-leg lattice builder. Joint layout: sub-level s, corner c sits at index 4s + c;
    /// additional-level boxes follow in blocks of four; nodes made later by plans, triangles and K
    /// bracing come after all of these.
    /// </summary>
    private sealed class Builder
    {
        /// <summary>
        /// Fixed at four; JointIndex, the corner arrays and every modulo step assume a square plan.
        /// </summary>
        private const int Corners = 4;
        /// <summary>
        /// Tolerance for matching an interpolated sub-level height to a main-level height.
        /// </summary>
        private const double HeightMatchTolerance = 0.001;
        /// <summary>
        /// Tolerance for treating two plan levels as coincident and for matching a box corner to an
        /// earlier joint in plan.
        /// </summary>
        private const double CoincideTolerance = 0.001;

        private readonly TowerParameters param;
        private readonly TowerGeometry geo = new TowerGeometry();

        // Cumulative start of each section's sub-division block.
        private readonly int[] subStart;

        // Plan elements created so far, recorded by creator run, level Z and kind so
        // that a later alias of the same plan can be detected.
        private readonly List<KeyValuePair<double, KeyValuePair<MemberKind, List<int>>>> planSets =
            new List<KeyValuePair<double, KeyValuePair<MemberKind, List<int>>>>();

        /// <summary>
        /// n main levels give n − 1 sections, each needing one sub-division count of at least 1 and
        /// one bracing type; AdditionalLevels, when given, needs one list per main level, and any
        /// of those lists may be null.
        /// </summary>
        public Builder(TowerParameters p)
        {
            param = p;

            if (p.MainLevels == null || p.MainLevels.Count < 2)
                throw new ArgumentException("At least two main levels are required.");

            int sections = p.MainLevels.Count - 1;

            if (p.SubDivisionsPerSection == null || p.SubDivisionsPerSection.Count != sections)
                throw new ArgumentException("Exactly " + sections + " sub-division values are required.");

            if (p.BracingTypesPerSection == null || p.BracingTypesPerSection.Count != sections)
                throw new ArgumentException("Exactly " + sections + " bracing types are required.");

            if (p.AdditionalLevels != null && p.AdditionalLevels.Count != p.MainLevels.Count)
                throw new ArgumentException("An additional-level list is required for each of the " + p.MainLevels.Count + " main levels.");

            foreach (int count in p.SubDivisionsPerSection)
            {
                if (count < 1)
                    throw new ArgumentException("Sub-divisions must be at least 1.");
            }

            // subStart[m] is the sub-level index of main level m, the running sum of earlier
            // sections' sub-divisions; e.g. sub-divisions {2, 3} give subStart {0, 2, 5}.
            subStart = new int[p.MainLevels.Count];
            for (int m = 1; m < subStart.Length; m++)
                subStart[m] = subStart[m - 1] + p.SubDivisionsPerSection[m - 1];
        }

        public TowerGeometry Build()
        {
            // Stored on the geometry before any joint exists; it counts only sub-levels, not
            // additional-level boxes.
            geo.SubLevelCount = GetTotalSubLevels();

            // CreateAllJoints must run first so that every sub-level and box joint sits at the
            // index JointIndex and CreateAdditionalLevelElements compute; each later step only
            // appends nodes after them.
            CreateAllJoints();
            CreateChordsWithSubLevels();
            // Main-level plans are recorded through TrackPlan before the additional-level pass,
            // which is what lets ReusePlan find them there.
            CreateMainLevelElements();
            CreateBracingPerSection();
            CreateAdditionalLevelElements();

            return geo;
        }

        // ------------------------------------------------------------------
        // Per-level parameter access. A level-specific override of 0
        // (or an out-of-range level) falls back to the general value.
        // ------------------------------------------------------------------

        private int Pick(int overrideValue, int general)
        {
            // Negative overrides fall back too, since only a strictly positive value is taken.
            return overrideValue > 0 ? overrideValue : general;
        }

        private bool InRange(int mainLevelIndex)
        {
            // Guards the override lookups; any level outside the list uses the general section
            // directly.
            return mainLevelIndex >= 0 && mainLevelIndex < param.MainLevels.Count;
        }

        /// <summary>
        /// Each helper takes a main-level index; callers working per section pass the section
        /// index, which selects the overrides of that section's bottom main level.
        /// </summary>
        private int SectionMainChord(int m) { return InRange(m) ? Pick(param.MainLevels[m].SectionMainChordOverride, param.SectionMainChord) : param.SectionMainChord; }
        private int SectionBracing(int m) { return InRange(m) ? Pick(param.MainLevels[m].SectionBracingOverride, param.SectionBracing) : param.SectionBracing; }
        private int SectionRingBeam(int m) { return InRange(m) ? Pick(param.MainLevels[m].SectionRingBeamOverride, param.SectionHorizontal) : param.SectionHorizontal; }
        private int SectionCross(int m) { return InRange(m) ? Pick(param.MainLevels[m].SectionCrossBracingOverride, param.SectionAdditional) : param.SectionAdditional; }
        private int SectionDiamond(int m) { return InRange(m) ? Pick(param.MainLevels[m].SectionDiamondBracingOverride, param.SectionAdditional) : param.SectionAdditional; }
        private int SectionPlus(int m) { return InRange(m) ? Pick(param.MainLevels[m].SectionPlusBracingOverride, param.SectionAdditional) : param.SectionAdditional; }
        private int SectionTriangle(int m) { return InRange(m) ? Pick(param.MainLevels[m].SectionTriangleStiffeningOverride, param.SectionAdditional) : param.SectionAdditional; }

        private int GetTotalSubLevels()
        {
            // One sub-level per sub-division plus the top level; e.g. {2, 3} give 6 sub-levels,
            // indices 0 to 5.
            int total = 0;
            for (int i = 0; i < param.MainLevels.Count - 1; i++)
                total += param.SubDivisionsPerSection[i];
            return total + 1;
        }

        private int GetSectionIndex(int subLevelIndex)
        {
            // With {2, 3}, sub-levels 0 and 1 map to section 0 and 2 to 4 to section 1; the top
            // sub-level 5 lies in no block and reaches the last section through the return after
            // the loop.
            int cumulative = 0;
            for (int i = 0; i < param.MainLevels.Count - 1; i++)
            {
                int subs = param.SubDivisionsPerSection[i];
                if (subLevelIndex < cumulative + subs)
                    return i;
                cumulative += subs;
            }
            return param.MainLevels.Count - 2;
        }

        private double GetWidthAtSubLevel(int subLevelIndex)
        {
            int sectionIdx = GetSectionIndex(subLevelIndex);

            int cumulative = 0;
            for (int i = 0; i < sectionIdx; i++)
                cumulative += param.SubDivisionsPerSection[i];

            double w1 = param.MainLevels[sectionIdx].Width;
            double w2 = param.MainLevels[sectionIdx + 1].Width;
            // The top sub-level gets frac exactly 1, e.g. sub-level 5 with {2, 3}: (5 − 2) / 3 =
            // 1, so it takes the top width w2.
            double frac = (double)(subLevelIndex - cumulative) / param.SubDivisionsPerSection[sectionIdx];

            return w1 + frac * (w2 - w1);
        }

        private double GetHeightAtSubLevel(int subLevelIndex)
        {
            int sectionIdx = GetSectionIndex(subLevelIndex);

            int cumulative = 0;
            for (int i = 0; i < sectionIdx; i++)
                cumulative += param.SubDivisionsPerSection[i];

            double h1 = param.MainLevels[sectionIdx].Height;
            double h2 = param.MainLevels[sectionIdx + 1].Height;
            // Same lookup as the width, so a sub-level on a section boundary lands exactly on the
            // main-level height; heights 0 and 10 with two sub-divisions give 0, 5 and 10.
            double frac = (double)(subLevelIndex - cumulative) / param.SubDivisionsPerSection[sectionIdx];

            return h1 + frac * (h2 - h1);
        }

        private double GetWidthAtHeight(double height)
        {
            for (int i = 0; i < param.MainLevels.Count - 1; i++)
            {
                double h1 = param.MainLevels[i].Height;
                double h2 = param.MainLevels[i + 1].Height;
                double w1 = param.MainLevels[i].Width;
                double w2 = param.MainLevels[i + 1].Width;

                // Bounds are inclusive, so a boundary height matches the lower section first; both
                // sections give the same width there.
                if (height >= h1 && height <= h2)
                {
                    double frac = (height - h1) / (h2 - h1);
                    return w1 + frac * (w2 - w1);
                }
            }
            // Any height not inside a section's range returns the top level's width.
            return param.MainLevels[param.MainLevels.Count - 1].Width;
        }

        private int GetMainLevelIndex(int subLevelIndex)
        {
            double height = GetHeightAtSubLevel(subLevelIndex);
            for (int m = 0; m < param.MainLevels.Count; m++)
            {
                // The first level within tolerance wins; an intermediate sub-level matches none
                // and gives -1.
                if (Math.Abs(height - param.MainLevels[m].Height) < HeightMatchTolerance)
                    return m;
            }

            return -1;
        }

        private bool IsMainLevel(int subLevelIndex)
        {
            // Same height test as GetMainLevelIndex, answering only whether any level matches.
            double height = GetHeightAtSubLevel(subLevelIndex);

            foreach (var ml in param.MainLevels)
            {
                if (Math.Abs(height - ml.Height) < HeightMatchTolerance)
                    return true;
            }

            return false;
        }

        private static int JointIndex(int subLevelIndex, int pointIndex)
        {
            // Valid for sub-levels and, with the block number past the sub-levels, for boxes,
            // since CreateAllJoints places both first, four per level in corner order.
            return subLevelIndex * Corners + pointIndex;
        }

        // The builder always works on the canonical (copying) Nodes surface.
        private TowerNode NodeAt(int index) { return geo.NodeAt(index); }

        // ------------------------------------------------------------------
        // Child-element plane identity.
        // ------------------------------------------------------------------

        /// <summary>Records the members created in the current add pass together with
        /// the level plane and the element kind.</summary>
        private void TrackPlan(double z, MemberKind kind, int firstMember)
        {
            // Takes every member from firstMember to the end, so it must be called right after the
            // creator and before any other member is added.
            var set = new List<int>();
            for (int a = firstMember; a < geo.Members.Count; a++)
                set.Add(a);
            planSets.Add(new KeyValuePair<double, KeyValuePair<MemberKind, List<int>>>(z, new KeyValuePair<MemberKind, List<int>>(kind, set)));
        }

        /// <summary>
        /// True when the member's plan already exists at the same level and kind, in
        /// which case the caller reuses the existing set instead of creating coincident
        /// material a second time.
        /// </summary>
        private bool ReusePlan(double z, MemberKind kind, int sectionOverride)
        {
            // Only the additional-level pass calls this; main-level plans are tracked but never
            // checked, so members at a main level are always created and a later box at the same
            // height defers to them.
            foreach (var rec in planSets)
            {
                if (rec.Value.Key != kind)
                    continue;
                if (Math.Abs(rec.Key - z) > CoincideTolerance)
                    continue;

                // Counts each skipped pass, whether or not any section changes.
                geo.CoincidentSkipped++;

                // Callers pass the box's raw override, not the Pick result, so a box without its
                // own override leaves the surviving members' sections untouched.
                if (sectionOverride > 0)
                {
                    // The next run writes its selected section onto the
                    // surviving member and records the override so the counts are visible.
                    foreach (int a in rec.Value.Value)
                    {
                        if (geo.Members[a].Section != sectionOverride)
                        {
                            geo.SetSection(a, sectionOverride);
                            geo.CoincidentSectionOverrides++;
                        }
                    }
                }
                // Only the first matching record is used, even if several plans share the height
                // and kind.
                return true;
            }
            return false;
        }

        /// <summary>True when a member already joins these two nodes (in either direction).</summary>
        private bool SegmentExists(int i, int j)
        {
            TowerNode a = NodeAt(i);
            TowerNode b = NodeAt(j);

            // Coincident endpoints count as existing, so this check never lets a zero-length
            // member through.
            if (Close(a, b))
                return true;

            // Compared by coordinates, not node index, so members on duplicate nodes at the same
            // position are still found; the scan is linear in the member count.
            foreach (TowerMember m in geo.Members)
            {
                TowerNode x = NodeAt(m.NodeI);
                TowerNode y = NodeAt(m.NodeJ);

                if ((Close(x, a) && Close(y, b)) || (Close(x, b) && Close(y, a)))
                    return true;
            }

            return false;
        }

        private static bool Close(TowerNode a, TowerNode b)
        {
            // Per-axis box test rather than a Euclidean distance; 0.01 is ten times coarser than
            // the builder's 0.001 tolerances.
            return Math.Abs(a.X - b.X) <= 0.01
                && Math.Abs(a.Y - b.Y) <= 0.01
                && Math.Abs(a.Z - b.Z) <= 0.01;
        }

        private void Add(int i, int j, int section, double angle, MemberKind kind)
        {
            // Checked before every add, so the count never passes MaxMembers; the exception aborts
            // the whole build.
            if (geo.Members.Count >= MaxMembers)
                throw new InvalidOperationException(
                    "The tower exceeds the limit of " + MaxMembers + " members.");

            geo.AddMember(i, j, section, angle, kind, -1);
        }

        private void CreateFourJoints(double width, double z)
        {
            // width is the full side length of the square plan.
            double half = width / 2;

            // Corners run counter-clockwise seen from above, starting in the +X +Y quadrant; width
            // 4 gives (2, 2), (−2, 2), (−2, −2), (2, −2). Index-based creators rely on this, e.g.
            // corners 0 and 2 are diagonal.
            double[] nx = { half, -half, -half, half };
            double[] ny = { half, half, -half, -half };

            for (int i = 0; i < Corners; i++)
                geo.AddNode(nx[i], ny[i], z);
        }

        private void CreateAllJoints()
        {
            int totalSubLevels = GetTotalSubLevels();

            for (int sub = 0; sub < totalSubLevels; sub++)
            {
                double height = GetHeightAtSubLevel(sub);
                double width = GetWidthAtSubLevel(sub);

                CreateFourJoints(width, height);
            }

            // Boxes are appended after all sub-levels, by main level and then list order, the same
            // order CreateAdditionalLevelElements uses to derive each box's base index.
            if (param.AdditionalLevels != null)
            {
                for (int i = 0; i < param.MainLevels.Count; i++)
                {
                    List<AdditionalLevel> addLevels = param.AdditionalLevels[i];

                    if (addLevels != null)
                    {
                        double h1 = param.MainLevels[i].Height;
                        // For the top main level h2 equals h1, so any RelativeHeight places the
                        // box at that level's height.
                        double h2 = i < param.MainLevels.Count - 1 ? param.MainLevels[i + 1].Height : h1;

                        foreach (AdditionalLevel addLev in addLevels)
                        {
                            double addHeight = h1 + addLev.RelativeHeight * (h2 - h1);
                            // Width follows the leg taper at that height, so within a section the
                            // box corners lie on the leg lines.
                            double addWidth = GetWidthAtHeight(addHeight);

                            CreateFourJoints(addWidth, addHeight);
                        }
                    }
                }
            }
        }

        private void CreateChordsWithSubLevels()
        {
            int totalSubLevels = GetTotalSubLevels();

            // Chords join each sub-level to the next, so n sub-levels give 4(n − 1) chords, each
            // sectioned by the section of its lower sub-level.
            for (int sub = 0; sub < totalSubLevels - 1; sub++)
            {
                int sectionIdx = GetSectionIndex(sub);
                // Per-section main chord for this leg.
                int chordSec = SectionMainChord(sectionIdx);

                for (int i = 0; i < Corners; i++)
                {
                    int bottomIdx = JointIndex(sub, i);
                    int topIdx = JointIndex(sub + 1, i);

                    TowerNode bottom = NodeAt(bottomIdx);
                    TowerNode top = NodeAt(topIdx);

                    // A leg counts as vertical when its plan position is unchanged within 0.01,
                    // i.e. when both sub-levels have the same width.
                    bool vertical = Math.Abs(bottom.X - top.X) <= 0.01
                                 && Math.Abs(bottom.Y - top.Y) <= 0.01;

                    double angle = vertical ? TowerRotation.VerticalChord(i) : TowerRotation.InclinedChord;
                    Add(bottomIdx, topIdx, chordSec, angle, MemberKind.MainChord);
                }
            }
        }

        /// <summary>
        /// Builds one horizontal stiffening triangle at each corner at height triangleZ, inside the
        /// sub-level panel that contains that height.
        /// </summary>
        private void CreateTriangleStiffeningAtLevel(int section, double triangleZ, double connectionZ, int mainLevelIndex)
        {
            int bottomSubIdx = subStart[mainLevelIndex];
            int topSubIdx = subStart[mainLevelIndex + 1];

            // Takes the first sub-panel of the section whose top reaches triangleZ; e.g. sub-level
            // heights 0, 5, 10 and triangleZ 7 select the panel 5 to 10 and give t = (7 − 5) / 5 =
            // 0.4. If none matches, the preset span covers the whole section.
            for (int sub = subStart[mainLevelIndex]; sub < subStart[mainLevelIndex + 1]; sub++)
            {
                if (triangleZ <= GetHeightAtSubLevel(sub + 1) + 1e-9)
                {
                    bottomSubIdx = sub;
                    topSubIdx = sub + 1;
                    break;
                }
            }

            int bottomBase = JointIndex(bottomSubIdx, 0);
            int topBase = JointIndex(topSubIdx, 0);

            double bottomZ = GetHeightAtSubLevel(bottomSubIdx);
            double topZ = GetHeightAtSubLevel(topSubIdx);

            double t = (triangleZ - bottomZ) / (topZ - bottomZ);

            int[] interpNodes = new int[Corners];

            for (int i = 0; i < Corners; i++)
            {
                double x1 = NodeAt(bottomBase + i).X;
                double y1 = NodeAt(bottomBase + i).Y;
                double x2 = NodeAt(topBase + i).X;
                double y2 = NodeAt(topBase + i).Y;

                // Point on leg i at triangleZ, by the same fraction t along that leg.
                double ix = (1 - t) * x1 + t * x2;
                double iy = (1 - t) * y1 + t * y2;

                interpNodes[i] = geo.AddNode(ix, iy, triangleZ);
            }

            // Interpolated face points halfway to the opposite bottom leg. Which
            // half point is used is a leg property.
            int[,] faceMid = new int[Corners, Corners];

            // For each face (i, i + 1) both face diagonals of the panel are cut at fraction t,
            // giving two points at triangleZ; each of the two corners independently takes the
            // point nearer its bottom joint in plan, so faceMid[i, a1] serves corner i and
            // faceMid[a1, i] serves corner a1, with a tie going to the first diagonal. Only these
            // adjacent entries are filled.
            for (int i = 0; i < Corners; i++)
            {
                int a1 = (i + 1) % Corners;

                double x1 = NodeAt(bottomBase + i).X;
                double y1 = NodeAt(bottomBase + i).Y;
                double x2 = NodeAt(topBase + a1).X;
                double y2 = NodeAt(topBase + a1).Y;

                double bIx = (1 - t) * x1 + t * x2;
                double bIy = (1 - t) * y1 + t * y2;

                double cx1 = NodeAt(bottomBase + a1).X;
                double cy1 = NodeAt(bottomBase + a1).Y;
                double cx2 = NodeAt(topBase + i).X;
                double cy2 = NodeAt(topBase + i).Y;

                double cIx = (1 - t) * cx1 + t * cx2;
                double cIy = (1 - t) * cy1 + t * cy2;

                // Node-to-node distance; the perpendicular foot distance
                // could assign opposite-corner members.
                int pair1 = geo.AddNode(bIx, bIy, triangleZ);
                int pair2 = geo.AddNode(cIx, cIy, triangleZ);

                double a1Dist1 = Math.Sqrt(Math.Pow(bIx - NodeAt(bottomBase + i).X, 2) + Math.Pow(bIy - NodeAt(bottomBase + i).Y, 2));
                double a1Dist2 = Math.Sqrt(Math.Pow(cIx - NodeAt(bottomBase + i).X, 2) + Math.Pow(cIy - NodeAt(bottomBase + i).Y, 2));
                faceMid[i, a1] = (a1Dist1 <= a1Dist2) ? pair1 : pair2;

                double iaDist1 = Math.Sqrt(Math.Pow(bIx - NodeAt(bottomBase + a1).X, 2) + Math.Pow(bIy - NodeAt(bottomBase + a1).Y, 2));
                double iaDist2 = Math.Sqrt(Math.Pow(cIx - NodeAt(bottomBase + a1).X, 2) + Math.Pow(cIy - NodeAt(bottomBase + a1).Y, 2));
                faceMid[a1, i] = (iaDist1 <= iaDist2) ? pair1 : pair2;
            }

            // Leg A of each leg's triangle: along the V on the "other" bottom
            // leg of the same face (j = 1 for corners 0,2 and j = 0 for 1,3)
            // and along the right ridge (k = 3 for corners 0,2, k = 2 for 1,3).
            int[] vLeg = { 1, 0, 1, 0 };
            // Each corner's two entries name its two neighbouring corners, so every faceMid entry
            // read below was filled by the loop above.
            int[] ridgeK = { 3, 2, 3, 2 };

            // Each corner gets three members, from the leg point to each adjacent-face point plus
            // one closing the two face points, with per-member angles from TriangleByCorner[i];
            // each triangle height adds 12 members and 12 nodes.
            for (int i = 0; i < Corners; i++)
            {
                int vJ = vLeg[i];
                int ridgeK0 = ridgeK[i];

                double[] rot = TowerRotation.TriangleByCorner[i];

                Add(interpNodes[i], faceMid[i, vJ], section, rot[0], MemberKind.TriangleStiffening);
                Add(interpNodes[i], faceMid[i, ridgeK0], section, rot[1], MemberKind.TriangleStiffening);
                Add(faceMid[i, vJ], faceMid[i, ridgeK0], section, rot[2], MemberKind.TriangleStiffening);
            }
        }

        private void CreateMainLevelElements()
        {
            int totalSubLevels = GetTotalSubLevels();

            for (int subIndex = 0; subIndex < totalSubLevels; subIndex++)
            {
                // IsMainLevel and GetMainLevelIndex repeat the same height test; the index check
                // below still guards the -1 result.
                if (IsMainLevel(subIndex))
                {
                    int mainLevelIndex = GetMainLevelIndex(subIndex);

                    if (mainLevelIndex >= 0)
                    {
                        MainLevel ml = param.MainLevels[mainLevelIndex];

                        int baseIndex = JointIndex(subIndex, 0);
                        // The plan height is read from the level's first joint, which is also the
                        // height later boxes are compared against in ReusePlan.
                        double levelZ = NodeAt(baseIndex).Z;

                        int ringBeamSec = SectionRingBeam(mainLevelIndex);
                        int crossSec = SectionCross(mainLevelIndex);
                        int diamondSec = SectionDiamond(mainLevelIndex);
                        int plusSec = SectionPlus(mainLevelIndex);
                        int triangleSec = SectionTriangle(mainLevelIndex);

                        // Each enabled plan records its member range so a box at the same height
                        // and kind can reuse it instead of duplicating it.
                        if (ml.AddRingBeam)
                        {
                            int start = geo.Members.Count;
                            CreateRingBeam(baseIndex, ringBeamSec);
                            TrackPlan(levelZ, MemberKind.RingBeam, start);
                        }

                        if (ml.AddCrossBracing)
                        {
                            int start = geo.Members.Count;
                            CreateCrossBracing(baseIndex, crossSec);
                            TrackPlan(levelZ, MemberKind.CrossBracing, start);
                        }

                        if (ml.AddDiamondBracing)
                        {
                            int start = geo.Members.Count;
                            CreateDiamondBracingAtLevel(baseIndex, diamondSec, levelZ);
                            TrackPlan(levelZ, MemberKind.DiamondBracing, start);
                        }

                        if (ml.AddPlusBracing)
                        {
                            int start = geo.Members.Count;
                            CreatePlusBracingAtLevel(baseIndex, plusSec, levelZ);
                            TrackPlan(levelZ, MemberKind.PlusBracing, start);
                        }

                        // The top main level has no section above it, so triangle stiffening is
                        // ignored there.
                        if (ml.AddTriangleStiffening && ml.TriangleStiffeningHeights != null && mainLevelIndex < param.MainLevels.Count - 1)
                        {
                            double h1 = param.MainLevels[mainLevelIndex].Height;
                            double h2 = param.MainLevels[mainLevelIndex + 1].Height;
                            double connectionZ = h1 + ml.ConnectionHeight * (h2 - h1);

                            foreach (double triangleHeight in ml.TriangleStiffeningHeights)
                            {
                                // Heights are clamped fractions of the section; e.g. h1 10, h2 20
                                // and 0.25 give z 12.5, while −0.3 sits on the lower level.
                                double clamped = Math.Max(0.0, Math.Min(1.0, triangleHeight));
                                double triangleZ = h1 + clamped * (h2 - h1);
                                CreateTriangleStiffeningAtLevel(triangleSec, triangleZ, connectionZ, mainLevelIndex);
                            }
                        }
                    }
                }
            }
        }

        private void CreateRingBeam(int baseIndex, int section)
        {
            for (int i = 0; i < Corners; i++)
            {
                // Side i runs from corner i to the next corner; the last side closes back to
                // corner 0.
                int next = (i + 1) % Corners;
                Add(baseIndex + i, baseIndex + next, section, TowerRotation.RingBeamBySide[i], MemberKind.RingBeam);
            }
        }

        private void CreateCrossBracing(int baseIndex, int section)
        {
            // Plan diagonals 0–2 and 1–3 without a centre node, so the two members cross without a
            // shared joint.
            Add(baseIndex, baseIndex + 2, section, TowerRotation.CrossBracing, MemberKind.CrossBracing);
            Add(baseIndex + 1, baseIndex + 3, section, TowerRotation.CrossBracing, MemberKind.CrossBracing);
        }

        private void CreateDiamondBracingAtLevel(int baseIndex, int section, double z)
        {
            // Assumes AddNode appends, so the four midpoints take the next four indices from the
            // current node count.
            int midNodeStart = geo.Nodes.Count;

            for (int i = 0; i < Corners; i++)
            {
                int next = (i + 1) % Corners;
                double x1 = NodeAt(baseIndex + i).X, y1 = NodeAt(baseIndex + i).Y;
                double x2 = NodeAt(baseIndex + next).X, y2 = NodeAt(baseIndex + next).Y;
                // The given z is used rather than the corner joints' Z, placing the midpoints
                // exactly at the plan height.
                geo.AddNode((x1 + x2) / 2.0, (y1 + y2) / 2.0, z);
            }

            for (int i = 0; i < Corners; i++)
            {
                int next = (i + 1) % Corners;
                // Consecutive side midpoints are joined into a closed loop of four members, a
                // square turned 45° inside the level square.
                Add(midNodeStart + i, midNodeStart + next, section, TowerRotation.DiamondBySide[i], MemberKind.DiamondBracing);
            }
        }

        private void CreatePlusBracingAtLevel(int baseIndex, int section, double z)
        {
            int midNodeStart = geo.Nodes.Count;

            for (int i = 0; i < Corners; i++)
            {
                int next = (i + 1) % Corners;
                double x1 = NodeAt(baseIndex + i).X, y1 = NodeAt(baseIndex + i).Y;
                double x2 = NodeAt(baseIndex + next).X, y2 = NodeAt(baseIndex + next).Y;
                geo.AddNode((x1 + x2) / 2.0, (y1 + y2) / 2.0, z);
            }

            // Midpoints 1 and 3 are (−half, 0) and (half, 0), midpoints 0 and 2 are (0, half) and
            // (0, −half), so the two members run along the X and Y axes and cross at the centre
            // without a joint.
            Add(midNodeStart + 1, midNodeStart + 3, section, TowerRotation.PlusBracing, MemberKind.PlusBracing);
            Add(midNodeStart + 0, midNodeStart + 2, section, TowerRotation.PlusBracing, MemberKind.PlusBracing);
        }

        private void CreateAdditionalLevelElements()
        {
            if (param.AdditionalLevels == null)
                return;

            // Starts at the total sub-level count because that is where CreateAllJoints put the
            // first box; it advances once per box, even when all of a box's elements are skipped,
            // to stay in step with the node layout.
            int addLevelStart = GetTotalSubLevels();

            for (int mainLevelIndex = 0; mainLevelIndex < param.MainLevels.Count; mainLevelIndex++)
            {
                List<AdditionalLevel> addLevels = param.AdditionalLevels[mainLevelIndex];

                if (addLevels == null)
                    continue;

                double h1 = param.MainLevels[mainLevelIndex].Height;
                double h2 = mainLevelIndex < param.MainLevels.Count - 1 ? param.MainLevels[mainLevelIndex + 1].Height : h1;

                int ringSec = SectionRingBeam(mainLevelIndex);
                int crossSec = SectionCross(mainLevelIndex);
                int diamondSec = SectionDiamond(mainLevelIndex);
                int plusSec = SectionPlus(mainLevelIndex);
                int chordSec = SectionMainChord(mainLevelIndex);

                foreach (AdditionalLevel addLev in addLevels)
                {
                    // Same formula as in CreateAllJoints, so addHeight equals the Z of this box's
                    // joints.
                    double addHeight = h1 + addLev.RelativeHeight * (h2 - h1);

                    int baseIndex = addLevelStart * Corners;
                    addLevelStart++;

                    // Box overrides fall back to the main level's already resolved sections.
                    int boxRingSec = Pick(addLev.SectionRingBeamOverride, ringSec);
                    int boxCrossSec = Pick(addLev.SectionCrossBracingOverride, crossSec);
                    int boxDiamondSec = Pick(addLev.SectionDiamondBracingOverride, diamondSec);
                    int boxPlusSec = Pick(addLev.SectionPlusBracingOverride, plusSec);

                    // ReusePlan is only evaluated when the flag is set; when it returns true, no
                    // members of that kind are created for this box.
                    if (addLev.AddRingBeam && !ReusePlan(addHeight, MemberKind.RingBeam, addLev.SectionRingBeamOverride))
                    {
                        int start = geo.Members.Count;
                        CreateRingBeam(baseIndex, boxRingSec);
                        TrackPlan(addHeight, MemberKind.RingBeam, start);
                    }

                    if (addLev.AddCrossBracing && !ReusePlan(addHeight, MemberKind.CrossBracing, addLev.SectionCrossBracingOverride))
                    {
                        int start = geo.Members.Count;
                        CreateCrossBracing(baseIndex, boxCrossSec);
                        TrackPlan(addHeight, MemberKind.CrossBracing, start);
                    }

                    if (addLev.AddDiamondBracing && !ReusePlan(addHeight, MemberKind.DiamondBracing, addLev.SectionDiamondBracingOverride))
                    {
                        int start = geo.Members.Count;
                        CreateDiamondBracingAtLevel(baseIndex, boxDiamondSec, addHeight);
                        TrackPlan(addHeight, MemberKind.DiamondBracing, start);
                    }

                    if (addLev.AddPlusBracing && !ReusePlan(addHeight, MemberKind.PlusBracing, addLev.SectionPlusBracingOverride))
                    {
                        int start = geo.Members.Count;
                        CreatePlusBracingAtLevel(baseIndex, boxPlusSec, addHeight);
                        TrackPlan(addHeight, MemberKind.PlusBracing, start);
                    }

                    for (int corner = 0; corner < Corners; corner++)
                    {
                        double addX = NodeAt(baseIndex + corner).X;
                        double addY = NodeAt(baseIndex + corner).Y;
                        int matchIdx = -1;

                        // Searches every earlier four-node block at this corner, sub-levels and
                        // earlier boxes alike, and keeps the lowest index whose plan position
                        // matches within 0.001; a box corner matching no earlier block gets no
                        // column.
                        for (int sub = 0; sub < baseIndex / Corners; sub++)
                        {
                            int subBaseIndex = sub * Corners + corner;
                            if (Math.Abs(NodeAt(subBaseIndex).X - addX) < CoincideTolerance && Math.Abs(NodeAt(subBaseIndex).Y - addY) < CoincideTolerance)
                            {
                                matchIdx = subBaseIndex;
                                break;
                            }
                        }

                        // Attach the column only when no member already joins these
                        // two nodes, so a coincident segment is not duplicated.
                        if (matchIdx != -1 && !SegmentExists(matchIdx, baseIndex + corner))
                            Add(matchIdx, baseIndex + corner, chordSec, TowerRotation.AdditionalChord, MemberKind.AdditionalChord);
                    }
                }
            }
        }

        private void CreateBracingPerSection()
        {
            for (int sectionIdx = 0; sectionIdx < param.MainLevels.Count - 1; sectionIdx++)
            {
                BracingType bracingType = param.BracingTypesPerSection[sectionIdx];
                int bracingSec = SectionBracing(sectionIdx);

                // sectionStart equals subStart[sectionIdx], recomputed here from the sub-division
                // list.
                int sectionStart = 0;
                for (int i = 0; i < sectionIdx; i++)
                    sectionStart += param.SubDivisionsPerSection[i];

                int sectionEnd = sectionStart + param.SubDivisionsPerSection[sectionIdx];

                for (int subIndex = sectionStart; subIndex < sectionEnd; subIndex++)
                {
                    int baseBottom = JointIndex(subIndex, 0);
                    int baseTop = JointIndex(subIndex + 1, 0);

                    // Types other than X, K and V match no case and add no panel bracing.
                    switch (bracingType)
                    {
                        case BracingType.X:
                            CreateXBracing(baseBottom, baseTop, bracingSec);
                            break;
                        case BracingType.K:
                            CreateKBracing(baseBottom, baseTop, bracingSec);
                            break;
                        case BracingType.V:
                            CreateVBracing(baseBottom, baseTop, bracingSec);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Each face gets both diagonals, bottom i to top i + 1 and bottom i + 1 to top i, so each
        /// panel gets eight members with per-face angles.
        /// </summary>
        private void CreateXBracing(int baseBottom, int baseTop, int section)
        {
            for (int i = 0; i < Corners; i++)
            {
                int next = (i + 1) % Corners;
                Add(baseBottom + i, baseTop + next, section, TowerRotation.XBracingForward[i], MemberKind.Bracing);
                Add(baseBottom + next, baseTop + i, section, TowerRotation.XBracingBackward[i], MemberKind.Bracing);
            }
        }

        private void CreateKBracing(int baseBottom, int baseTop, int section)
        {
            // The twelve nodes added below take consecutive indices: midStart to +3 are leg
            // midpoints, +4 to +7 top-side midpoints and +8 to +11 bottom-side midpoints;
            // kTopStart and kBotStart depend on that order.
            int midStart = geo.Nodes.Count;
            int kTopStart = midStart + Corners;
            int kBotStart = midStart + (Corners * 2);

            // Mid-height joint on each leg.
            for (int i = 0; i < Corners; i++)
            {
                TowerNode b = NodeAt(baseBottom + i);
                TowerNode t = NodeAt(baseTop + i);
                geo.AddNode((b.X + t.X) / 2.0, (b.Y + t.Y) / 2.0, (b.Z + t.Z) / 2.0);
            }

            // Mid-points of the top sides.
            for (int i = 0; i < Corners; i++)
            {
                TowerNode t = NodeAt(baseTop + i);
                TowerNode t1 = NodeAt(baseTop + (i + 1) % Corners);
                geo.AddNode((t.X + t1.X) / 2.0, (t.Y + t1.Y) / 2.0, (t.Z + t1.Z) / 2.0);
            }

            // Mid-points of the bottom sides.
            for (int i = 0; i < Corners; i++)
            {
                TowerNode b = NodeAt(baseBottom + i);
                TowerNode b1 = NodeAt(baseBottom + (i + 1) % Corners);
                geo.AddNode((b.X + b1.X) / 2.0, (b.Y + b1.Y) / 2.0, (b.Z + b1.Z) / 2.0);
            }

            // On face i both leg midpoints are joined to that face's top and bottom side
            // midpoints, a closed loop of four members per face and 16 per panel.
            for (int i = 0; i < Corners; i++)
            {
                int next = (i + 1) % Corners;
                int ridgeNodeIdx = midStart + i;

                int kTopIdx = kTopStart + i;
                int kBotIdx = kBotStart + i;

                Add(ridgeNodeIdx, kTopIdx, section, TowerRotation.KBracing, MemberKind.Bracing);
                Add(ridgeNodeIdx, kBotIdx, section, TowerRotation.KBracing, MemberKind.Bracing);
                Add(midStart + next, kTopIdx, section, TowerRotation.KBracing, MemberKind.Bracing);
                Add(midStart + next, kBotIdx, section, TowerRotation.KBracing, MemberKind.Bracing);
            }
        }

        private void CreateVBracing(int baseBottom, int baseTop, int section)
        {
            // One diagonal per face.
            for (int i = 0; i < Corners; i++)
            {
                int next = (i + 1) % Corners;
                // All four diagonals run from bottom i to top i + 1, the same direction around the
                // tower as the forward X diagonals, and share one angle.
                Add(baseBottom + i, baseTop + next, section, TowerRotation.VBracing, MemberKind.Bracing);
            }
        }
    }
}
}
