using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using DRADEREX.AddIns.Tower.Shared;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>One guy level: height on the mast, number of guy directions, anchor
    /// radius, orientation and guy section.</summary>
    public sealed class GuyLevel
    {
        public double Height { get; set; }
        /// <summary>3 or 4 anchors, evenly spaced.</summary>
        public int Directions { get; set; } = 3;
        public double AnchorRadius { get; set; } = 30;
        public double Orientation { get; set; } = 90;
        public int Section { get; set; }
        public GuyLevel Clone() { return (GuyLevel)MemberwiseClone(); }
    }

    /// <summary>Guyed mast parameters: a lattice mast of the given legs and width,
    /// split into panels and guyed at the given levels.</summary>
    public sealed class GuyedParameters
    {
        public double Height { get; set; } = 60;
        /// <summary>Number of mast legs.</summary>
        public int Legs { get; set; } = 3;
        /// <summary>Mast width.</summary>
        public double Width { get; set; } = 0.80;
        /// <summary>Target panel height.</summary>
        public double PanelHeight { get; set; } = 1.00;
        public bool ReleaseGuys { get; set; } = true;
        public List<GuyLevel> Levels { get; set; } = new List<GuyLevel>();
        public BracingType Bracing { get; set; }

        /// <summary>
        /// Newtonsoft.Json writes ReleaseGuys only when false; when it is absent, the default true
        /// applies.
        /// </summary>
        public bool ShouldSerializeReleaseGuys() { return !ReleaseGuys; }

        public GuyedParameters Clone()
        {
            var c = (GuyedParameters)MemberwiseClone();
            // Levels are copied one by one so that editing the clone leaves the original's levels
            // untouched; null entries stay null.
            c.Levels = (Levels ?? new List<GuyLevel>()).Select(x => x != null ? x.Clone() : null).ToList();
            return c;
        }
    }

    /// <summary>Builds a guyed mast over a TowerParameters whose TowerType = Lattice:
    /// MainLevels = guy level boundaries at the mast width, AttachmentHeights = boundaries
    /// above the base, BracingTypesPerSection = the configured bracing everywhere.</summary>
    public static class GuyedBuilder
    {
        public const int MaxLevels = 30;
        public const double MaxHeight = 600, MaxWidth = 10, MaxAnchorRadius = 2000;
        public const double MinPanel = 0.1;
        public const int MaxPanels = 2000;
        public const double MinAngle = 30, MaxAngle = 60;

        public static string GuyName(int level, int dir)
            => "GUY_L" + (level + 1).ToString(CultureInfo.InvariantCulture) + "_" + Letter(dir);

        public static string AnchorName(int k) => "ANCHOR_" + Letter(k);

        /// <summary>
        /// Bijective base 26: 0 gives A, 25 gives Z, 26 gives AA and 27 gives AB.
        /// </summary>
        private static string Letter(int k)
        {
            string s = "";
            k++;
            while (k > 0)
            {
                k--;
                s = ((char)('A' + k % 26)) + s;
                k /= 26;
            }
            return s;
        }

        /// <summary>Azimuth in radians of guy direction dir at a level.</summary>
        public static double DirectionOf(GuyLevel l, int dir)
            => (l.Orientation + 360.0 * dir / l.Directions) * Math.PI / 180;

        /// <summary>Sorted, distinct guy level heights, 0 and Height included.</summary>
        public static List<double> Boundaries(GuyedParameters g)
        {
            var all = new List<double> { 0, g.Height };
            foreach (var l in g.Levels ?? new List<GuyLevel>())
                if (l != null && l.Height > 1e-9 && l.Height < g.Height - 1e-9)
                    all.Add(Math.Round(l.Height, 9));
            all.Sort();
            var d = new List<double>();
            foreach (double h in all)
                if (d.Count == 0 || h - d[d.Count - 1] > 1e-6) d.Add(h);
            return d;
        }

        /// <summary>Panels per boundary span: span over panel height, rounded, at least one.</summary>
        public static List<int> Panels(GuyedParameters g)
        {
            var b = Boundaries(g);
            var d = new List<int>();
            for (int i = 0; i + 1 < b.Count; i++)
                d.Add(Math.Max(1, (int)Math.Round((b[i + 1] - b[i]) / g.PanelHeight)));
            return d;
        }

        /// <summary>The lattice mast configuration carried by the guyed mast.</summary>
        public static TowerParameters MastParameters(TowerParameters p)
        {
            var g = p.Guyed ?? throw new ArgumentException("Guyed mast inputs are missing.");
            TowerParameters c = p.Clone();
            c.TowerType = TowerType.Lattice;
            c.Monopole = null; c.Guyed = null;
            c.LegCount = g.Legs;
            // Floors split into an integer number of panels each (boundary list).
            c.MainLevels = Boundaries(g).Select(z => new MainLevel { Height = z, Width = g.Width }).ToList();
            int n = c.MainLevels.Count - 1;
            c.SubDivisionsPerSection = Panels(g);
            c.BracingTypesPerSection = Enumerable.Repeat(g.Bracing, n).ToList();
            // Additional levels are per boundary (n + 1); the other per-section lists have n
            // entries.
            c.AdditionalLevels = Enumerable.Range(0, n + 1).Select(i => new List<AdditionalLevel>()).ToList();
            c.RedundantLevelsPerSection = new List<int>();
            c.RedundantDiagonalsPerSection = new List<bool>();
            c.LegExtensions = new List<double>();
            c.MastHeight = 0; c.MastSegments = 1; c.PeakHeight = 0;
            c.CrossArms = new List<CrossArm>();
            c.OpenLegEnabled = false;
            c.GroupSections = new List<GroupSection>();
            // Every boundary above the base, the top included.
            c.AttachmentHeights = c.MainLevels.Skip(1).Select(m => m.Height).ToList();
            return c;
        }

        /// <summary>Adds the guys of each level, from the leg node furthest out along the
        /// guy direction to its ground anchor; anchors at the same position are shared.</summary>
        internal static void AddGuys(TowerGeometry geo, TowerParameters p)
        {
            var g = p.Guyed;
            // Starts with -1 for each existing member so it stays aligned with Members as guys are
            // appended.
            var levelOf = Enumerable.Repeat(-1, geo.Members.Count).ToList();
            var anchors = new List<int>();
            var anchorByDir = new Dictionary<string, int>();
            // Guy angle above the horizontal, in degrees, from the anchor to the leg node.
            var angles = new List<double>();
            var levels = g.Levels ?? new List<GuyLevel>();
            for (int level = 0; level < levels.Count; level++)
            {
                var l = levels[level];
                // Levels are skipped when outside (0, Height], when they have other than 3 or 4
                // directions, or when the anchor radius is not positive.
                if (l == null || !(l.Height > 1e-9) || l.Height > g.Height + 1e-9
                    || !(l.Directions == 3 || l.Directions == 4) || !(l.AnchorRadius > 0)) continue;
                double h = Math.Min(g.Height, l.Height);
                var legAt = (geo.LegNodes ?? new List<List<int>>())
                    .Select(leg => leg.FirstOrDefault(i => Math.Abs(geo.Nodes[i].Z - h) <= 1e-6))
                    .ToList();
                // The level is skipped unless every leg has a node at its height.
                if (legAt.Count == 0 || legAt.Any(i => Math.Abs(geo.Nodes[i].Z - h) > 1e-6)) continue;
                int sec = l.Section > 0 ? l.Section : p.SectionAdditional;
                for (int dir = 0; dir < l.Directions; dir++)
                {
                    double theta = DirectionOf(l, dir);
                    double ca = Math.Cos(theta), sa = Math.Sin(theta);
                    // The leg node furthest out along the guy direction; ties go to the lowest index.
                    int n = legAt.OrderByDescending(i => geo.Nodes[i].X * ca + geo.Nodes[i].Y * sa)
                                 .ThenBy(i => i).First();
                    double ex = Math.Round(l.AnchorRadius * ca, 9), ey = Math.Round(l.AnchorRadius * sa, 9);
                    // Anchors are keyed on a centimetre grid, so levels with the same direction
                    // and radius share one anchor node and one name.
                    string key = Math.Round(ex / 0.01) + "|" + Math.Round(ey / 0.01);
                    int a;
                    if (!anchorByDir.TryGetValue(key, out a))
                    {
                        a = geo.AddNode(ex, ey, 0);
                        anchorByDir[key] = a;
                        anchors.Add(a);
                        // Anchors are named in creation order: ANCHOR_A, ANCHOR_B and so on.
                        geo.NamedNodes.Add(new KeyValuePair<string, int>(AnchorName(anchors.Count - 1), a));
                    }
                    // The guy name marks the leg node at the top of the guy, not the anchor.
                    geo.NamedNodes.Add(new KeyValuePair<string, int>(GuyName(level, dir), n));
                    geo.AddMember(n, a, sec, 0, MemberKind.Guy, -1);
                    levelOf.Add(level);
                    var node = geo.Nodes[n];
                    // Anchors sit at Z = 0. A leg node 30 m up and 30 m away horizontally gives
                    // 45°. This list holds only guys, in creation order, and is not aligned with
                    // Members.
                    angles.Add(Math.Atan2(node.Z, Math.Sqrt(
                        (node.X - ex) * (node.X - ex) + (node.Y - ey) * (node.Y - ey))) * 180 / Math.PI);
                }
            }
            geo.GuyLevels = levelOf;
            geo.AnchorNodes = anchors;
            geo.GuyAngles = angles;
            geo.ReleaseGuys = g.ReleaseGuys;
        }

        /// <summary>Approximate guy angle above the horizontal, in degrees, over the anchor
        /// radius less half the mast width.</summary>
        public static double ApproxAngle(GuyedParameters g, GuyLevel l)
        {
            // The Max keeps the run positive. A 40 m height with radius 40.4 and width 0.8 gives L
            // = 40 and 45°.
            double L = Math.Max(1e-9, l.AnchorRadius - g.Width / 2);
            return Math.Atan2(l.Height, L) * 180 / Math.PI;
        }
    }
}
