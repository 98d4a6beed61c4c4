using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>One shape property assignment, keyed by the prefix-independent group key
    /// (see <see cref="TowerGroups.KeyOf"/>).</summary>
    public sealed class GroupSection
    {
        /// <summary>
        /// Matched against TowerGroup.Key case-insensitively in ApplySections, so "leg-s1" and
        /// "LEG-S1" address the same group.
        /// </summary>
        public string Key { get; set; }
        /// <summary>Shape-property index.</summary>
        public int Section { get; set; }

        /// <summary>
        /// A shallow copy is enough because the only fields are a string and an int.
        /// </summary>
        public GroupSection Clone() { return (GroupSection)MemberwiseClone(); }
    }

    /// <summary>Group of tower members that share one shape property family.</summary>
    public sealed class TowerGroup
    {
        /// <summary>Name suffix: “LEG”, “DIAG-S1”, “MAST”, … The prefix is prepended by <see cref="NameWith"/>.</summary>
        public string Key;
        public GroupRole Role;
        /// <summary>Shape-property index chosen by the generator. <c>Section</c> overrides it.</summary>
        public int GeneratedSection;
        /// <summary>Shape-property index assigned in the Groups tab. ≤0 = use GeneratedSection.</summary>
        public int Section;
        /// <summary>
        /// Any value of zero or below, including the default 0, falls back to the generator's
        /// choice, so an assignment cannot force section 0.
        /// </summary>
        public int EffectiveSection { get { return Section > 0 ? Section : GeneratedSection; } }

        /// <summary>Full DRADEREX group name for the given prefix.</summary>
        public string NameWith(string prefix) { return TowerGroups.NameOf(prefix, Key); }
        /// <summary>Main segment index (0-based from the bottom), or -1.</summary>
        public int Segment = -1;
        /// <summary>Sub-panel index inside a segment (0-based from the bottom), or -1.</summary>
        public int Panel = -1;
        /// <summary>Cross-arm index (<see cref="TowerGeometry.ArmLevelOf"/>) or guy level, else -1.</summary>
        public int Arm = -1;
        /// <summary>Total length of the members in the group (excludes 0-length members).</summary>
        public double Length;
        /// <summary>
        /// Indices into TowerGeometry.Members, in generation order.
        /// </summary>
        public readonly List<int> Members = new List<int>();
    }

    /// <summary>Builds DRADEREX group definitions from the generated member list.</summary>
    public static class TowerGroups
    {
        public const string DefaultPrefix = "Tower";
        /// <summary>Longest accepted group-name prefix.</summary>
        public const int MaxPrefixLength = 24;

        /// <summary>
        /// Any kind not listed here falls into PlanHip.
        /// </summary>
        public static GroupRole RoleOf(MemberKind k)
        {
            switch (k)
            {
                case MemberKind.MainChord: return GroupRole.Legs;
                case MemberKind.AdditionalChord: return GroupRole.Legs; // same shape family as legs
                case MemberKind.Bracing: return GroupRole.FaceDiagonals;
                case MemberKind.RingBeam: return GroupRole.Horizontals;
                case MemberKind.Redundant: return GroupRole.Redundants;
                case MemberKind.Mast:
                case MemberKind.EarthPeak:
                    return GroupRole.Mast;
                case MemberKind.ArmTopChord: return GroupRole.ArmTopChord;
                case MemberKind.ArmBottomChord: return GroupRole.ArmBottomChord;
                case MemberKind.ArmBracing: return GroupRole.ArmBracing;
                case MemberKind.LegExtension:
                case MemberKind.ExtensionBracing: return GroupRole.Extensions;
                case MemberKind.MonoPole: return GroupRole.MonoPole;
                case MemberKind.MonoPlatformArm:
                case MemberKind.MonoPlatformRing: return GroupRole.MonoPlatform;
                case MemberKind.Guy: return GroupRole.Guy;
                case MemberKind.OpenLeg: return GroupRole.OpenLegs;
                case MemberKind.OpenLegBracing: return GroupRole.OpenLegBracing;
                case MemberKind.OpenLegDiaphragm: return GroupRole.OpenLegDiaphragm;
                default: return GroupRole.PlanHip;
            }
        }

        /// <summary>
        /// Extensions and any role not listed here share the "EXT" token.
        /// </summary>
        public static string Token(GroupRole r)
        {
            switch (r)
            {
                case GroupRole.Legs: return "LEG";
                case GroupRole.FaceDiagonals: return "DIAG";
                case GroupRole.Horizontals: return "HORIZ";
                case GroupRole.Redundants: return "RED";
                case GroupRole.PlanHip: return "PLAN";
                case GroupRole.Mast: return "MAST";
                case GroupRole.ArmTopChord: return "ARMTC";
                case GroupRole.ArmBottomChord: return "ARMBC";
                case GroupRole.ArmBracing: return "ARMBR";
                case GroupRole.MonoPole: return "MONO";
                case GroupRole.MonoPlatform: return "MONO-PLAT";
                case GroupRole.Guy: return "GUY";
                case GroupRole.OpenLegs: return "LEGOPEN";
                case GroupRole.OpenLegBracing: return "LEGOPENBR";
                case GroupRole.OpenLegDiaphragm: return "LEGOPENDIA";
                default: return "EXT";
            }
        }

        /// <summary>Stable key independent of the assigned prefix, so the user's shape-property
        /// assignments survive a prefix change and file round-trips.</summary>
        public static string KeyOf(GroupRole r, int segment, int panel)
        {
            // Segment and panel are written 1-based; a panel is only added when a segment exists.
            // Example: Legs, segment 2, panel 0 gives "LEG-S3-P1".
            string key = Token(r);
            if (segment >= 0) key += "-S" + (segment + 1).ToString(CultureInfo.InvariantCulture);
            if (segment >= 0 && panel >= 0) key += "-P" + (panel + 1).ToString(CultureInfo.InvariantCulture);
            return key;
        }

        /// <summary>Cross-arm group key, e.g. “ARMTC-L3”. <paramref name="arm"/> is the 0-based arm
        /// index (same one reported by <see cref="TowerGeometry.ArmLevelOf"/>).</summary>
        public static string ArmKey(GroupRole r, int arm) { return Token(r) + "-L" + (Math.Max(0, arm) + 1).ToString(CultureInfo.InvariantCulture); }

        /// <summary>Full DRADEREX group name for a key and prefix.</summary>
        public static string NameOf(string prefix, string key)
        {
            // The prefix is trimmed, and null or blank becomes "Tower". Example: "  T1 " with key
            // "LEG" gives "T1-LEG".
            prefix = string.IsNullOrWhiteSpace(prefix) ? DefaultPrefix : prefix.Trim();
            return prefix + "-" + key;
        }

        /// <summary>An empty prefix is valid (the default is used); control chars, quotes and '|' are not.</summary>
        public static bool IsValidPrefix(string prefix)
        {
            // A blank prefix passes because NameOf substitutes DefaultPrefix.
            if (string.IsNullOrWhiteSpace(prefix)) return true;
            string p = prefix.Trim();
            // The length limit applies after trimming.
            if (p.Length > MaxPrefixLength) return false;
            return p.All(c => !char.IsControl(c) && c != '"' && c != '|');
        }

        public static List<TowerGroup> Build(TowerGeometry g, TowerParameters p)
        {
            var map = new Dictionary<string, TowerGroup>();
            // For each KEY (e.g. "EXT-S3"): member count per shape property; majority at the end.
            var sectionVotes = new Dictionary<string, Dictionary<int, int>>();
            // Without parameters there are no main levels, so nSeg is 0 and no member is bucketed
            // by segment.
            GroupGranularity gran = p == null ? GroupGranularity.RoleSegment : p.GroupGranularity;
            double[] tops = p == null || p.MainLevels == null ? new double[0] : p.MainLevels.Select(m => m.Height).ToArray();
            // N main-level heights give N-1 segments; fewer than two heights give none.
            int nSeg = Math.Max(0, tops.Length - 1);
            int[] memberGroup = new int[g.Members.Count];

            for (int i = 0; i < g.Members.Count; i++)
            {
                TowerMember m = g.Members[i];
                GroupRole role = RoleOf(m.Kind);
                // The segment test below relies on GroupRole declaration order: every role
                // declared from ArmTopChord on is left unsegmented.
                int seg = -1, pan = -1;
                // Mast, cross-arm and extension members are never bucketed by segment or sub-panel.
                if (gran != GroupGranularity.Role && role != GroupRole.Mast && role < GroupRole.ArmTopChord &&
                    role != GroupRole.Extensions && nSeg > 0)
                {
                    // The member's midpoint height decides its segment, so a leg spanning a level
                    // boundary goes to the side holding its centre.
                    double z = 0.5 * (g.Nodes[m.NodeI].Z + g.Nodes[m.NodeJ].Z);
                    // The result is the last k whose bottom is at or below z. Below tops[0] gives
                    // 0; above the top gives nSeg-1. Example: tops {0,1000,2000}, z=1500 gives seg
                    // 1.
                    seg = 0;
                    for (int k = 0; k < nSeg; k++)
                        if (z >= tops[k] - 1e-6) seg = k; // segments are [tops[k], tops[k+1])
                    if (gran == GroupGranularity.RolePanel)
                    {
                        // p is non-null here because RolePanel only comes from parameters. A
                        // missing or non-positive entry means one panel.
                        int div = p.SubDivisionsPerSection != null && seg < p.SubDivisionsPerSection.Count
                            ? Math.Max(1, p.SubDivisionsPerSection[seg]) : 1;
                        double span = tops[seg + 1] - tops[seg];
                        // A zero or negative span puts everything in panel 0.
                        double fr = span > 0 ? (z - tops[seg]) / span : 0;
                        // Example: span 1000, div 4, z-tops[seg]=600 gives fr=0.6, floor(2.4)=2,
                        // panel 2. The clamp keeps members above the segment top in the last
                        // panel.
                        pan = Math.Max(0, Math.Min(div - 1, (int)Math.Floor(fr * div + 1e-6)));
                    }
                }
                // Cross-arm members are grouped per arm, not per segment.
                int arm = g.ArmLevelOf(i);
                bool armRole = role == GroupRole.ArmTopChord || role == GroupRole.ArmBottomChord || role == GroupRole.ArmBracing;
                if (armRole) { seg = -1; pan = -1; }
                string key = armRole ? ArmKey(role, arm) : KeyOf(role, seg, pan);
                // MONOPOLE: pole sections are per SEGMENT; all other members share one group per role.
                if (g.IsMonopole)
                {
                    // MonoSegments is indexed by member. Members past its end, and all non-pole
                    // members, get -1 and share one group per role.
                    seg = role == GroupRole.MonoPole && i < g.MonoSegments.Count ? g.MonoSegments[i] : -1;
                    pan = -1;
                    key = KeyOf(role, seg, -1);
                }
                // GUYED: each GUY LEVEL is its own group — keys GUY-L<level>; everything else is MAST.
                if (g.IsGuyed)
                {
                    int gl = i < g.GuyLevels.Count ? g.GuyLevels[i] : -1;
                    // On a guyed tower every non-guy member gets role PlanHip but the key "MAST".
                    // Guy level 0 becomes "GUY-L1" because ArmKey is 1-based.
                    role = m.Kind == MemberKind.Guy ? GroupRole.Guy : GroupRole.PlanHip;
                    seg = -1; pan = -1; armRole = false; // guys are not cross-arms
                    arm = role == GroupRole.Guy ? gl : -1;
                    key = role == GroupRole.Guy ? ArmKey(GroupRole.Guy, gl) : KeyOf(GroupRole.Mast, -1, -1);
                }

                TowerGroup grp;
                if (!map.TryGetValue(key, out grp))
                {
                    // The first member seen for a key fixes the group's role, segment, panel and
                    // arm; later members only add to Members and Length.
                    grp = new TowerGroup { Key = key, Role = role, Segment = seg, Panel = pan,
                        Arm = (armRole || g.IsGuyed) ? arm : -1 };
                    map[key] = grp;
                    sectionVotes[key] = new Dictionary<int, int>();
                }
                grp.Members.Add(i);
                double ml = g.LengthOf(m);
                // Members no longer than MergeTolerance count toward membership and votes but not
                // toward Length.
                if (ml > TowerGeometry.MergeTolerance) grp.Length += ml; // not 0-length ties
                Dictionary<int, int> votes = sectionVotes[key];
                // TryGetValue leaves c at 0 for a section seen for the first time.
                int c; votes.TryGetValue(m.Section, out c);
                votes[m.Section] = c + 1;
            }

            foreach (TowerGroup grp in map.Values)
            {
                Dictionary<int, int> votes = sectionVotes[grp.Key];
                // The most frequent section wins, and ties go to the lowest index. Example: votes
                // {7:3, 5:3, 2:1} give 5.
                grp.GeneratedSection = votes.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
            }

            // The position in this sorted list is the number GroupOf stores per member, so any
            // reordering of the list must also rebuild GroupOf.
            List<TowerGroup> list = map.Values.OrderBy(x => x.Role).ThenBy(x => x.Arm).ThenBy(x => x.Segment).ThenBy(x => x.Panel).ToList();
            for (int i = 0; i < list.Count; i++)
                foreach (int m in list[i].Members) memberGroup[m] = i;
            g.GroupOf = memberGroup;
            return list;
        }

        /// <summary>Apply Groups-tab shape-property assignments onto the geometry
        /// (<see cref="TowerMember.Section"/>).
        /// Returns the keys that did not match any group, in user order.</summary>
        public static List<string> ApplySections(TowerGeometry g, List<TowerGroup> groups,
            IEnumerable<GroupSection> sections)
        {
            var unused = new List<string>();
            if (sections == null) return unused;
            // Lookup ignores case, matching how keys are typed in the Groups tab.
            var lookup = groups.ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);
            foreach (GroupSection s in sections)
            {
                // Entries with a non-positive section are skipped silently, neither applied nor
                // reported as unused.
                if (s == null || string.IsNullOrEmpty(s.Key) || s.Section <= 0) continue;
                TowerGroup grp;
                // If the same key appears twice, the later entry overwrites the earlier one.
                if (!lookup.TryGetValue(s.Key, out grp)) { unused.Add(s.Key); continue; }
                grp.Section = s.Section;
                foreach (int m in grp.Members) g.SetSection(m, s.Section);
            }
            return unused;
        }
    }
}
