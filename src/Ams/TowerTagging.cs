using System;
using System.Collections.Generic;
using System.Linq;
using DRADEREX.AddIns.Tower.Draderex;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>Tag values per geometry member, as <see cref="TowerAms215.WriteTags"/> writes them.</summary>
    public sealed class TowerTagSet
    {
        public string TowerId;
        public string[] Group, Role, TowerRole;
    }

    /// <summary>
    /// Tag values derived from the generated geometry: tower id (from the group prefix), group name,
    /// generic role (column / brace / chord / web / guy), member kind as tower role, and the member
    /// and buckling-length ranges per group for the confirmation dialog.
    /// </summary>
    public static class TowerTagging
    {
        public static string TowerIdOf(string groupPrefix)
        {
            return string.IsNullOrWhiteSpace(groupPrefix) ? TowerGroups.DefaultPrefix : groupPrefix.Trim();
        }

        /// <summary>The member's group name, as written into AMS.Group and matched by the loads and the design.</summary>
        public static string GroupOf(TowerGeometry g, int member, string groupPrefix)
        {
            return g.Groups[g.GroupOf[member]].NameWith(groupPrefix);
        }

        /// <summary>Generic role of a member kind, read back by TowerDesignRules.CategoryOf.</summary>
        public static string RoleOf(MemberKind k)
        {
            if (k == MemberKind.Guy) return "guy";
            switch (TowerDesignRules.CategoryOf(k))
            {
                case TowerDesignCategory.Legs: return "column";
                case TowerDesignCategory.Arms:
                    return k == MemberKind.ArmTopChord || k == MemberKind.ArmBottomChord || k == MemberKind.MonoPlatformRing ? "chord" : "web";
                default: return "brace";
            }
        }

        public static TowerTagSet Compute(TowerGeometry g, string groupPrefix)
        {
            int n = g.Members.Count;
            var set = new TowerTagSet { TowerId = TowerIdOf(groupPrefix), Group = new string[n], Role = new string[n], TowerRole = new string[n] };
            for (int i = 0; i < n; i++)
            {
                set.Group[i] = GroupOf(g, i, groupPrefix);
                set.Role[i] = RoleOf(g.Members[i].Kind);
                set.TowerRole[i] = g.Members[i].Kind.ToString();
            }
            return set;
        }

        /// <summary>One row per group: role, member count, member length and buckling-length ranges (m).</summary>
        public static List<LcrGroupRow> Summary(TowerGeometry g, string groupPrefix)
        {
            double[] lcrY, lcrZ;
            BucklingLengths(g, out lcrY, out lcrZ);
            var rows = new List<LcrGroupRow>();
            var byName = new Dictionary<string, LcrGroupRow>(StringComparer.Ordinal);
            for (int i = 0; i < g.Members.Count; i++)
            {
                double len = g.LengthOf(g.Members[i]);
                if (len <= TowerGeometry.MergeTolerance) continue;
                string name = GroupOf(g, i, groupPrefix);
                LcrGroupRow r;
                if (!byName.TryGetValue(name, out r))
                {
                    r = new LcrGroupRow { Group = name, Role = RoleOf(g.Members[i].Kind),
                        LMin = len, LMax = len, LcrYMin = lcrY[i], LcrYMax = lcrY[i], LcrZMin = lcrZ[i], LcrZMax = lcrZ[i] };
                    byName[name] = r;
                    rows.Add(r);
                }
                r.Count++;
                r.LMin = Math.Min(r.LMin, len); r.LMax = Math.Max(r.LMax, len);
                r.LcrYMin = Math.Min(r.LcrYMin, lcrY[i]); r.LcrYMax = Math.Max(r.LcrYMax, lcrY[i]);
                r.LcrZMin = Math.Min(r.LcrZMin, lcrZ[i]); r.LcrZMax = Math.Max(r.LcrZMax, lcrZ[i]);
            }
            return rows;
        }

        /// <summary>
        /// Buckling lengths of each member along its straight chain of collinear members. In the plane
        /// (Y) the chain stops at any node where another member joins; out of the plane (Z) it runs on
        /// through nodes whose other members all lie in one plane with the chain, as at the crossing of
        /// X bracing.
        /// </summary>
        private static void BucklingLengths(TowerGeometry g, out double[] lcrY, out double[] lcrZ)
        {
            int n = g.Members.Count;
            var at = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
                foreach (int node in new[] { g.Members[i].NodeI, g.Members[i].NodeJ })
                {
                    List<int> list;
                    if (!at.TryGetValue(node, out list)) at[node] = list = new List<int>();
                    list.Add(i);
                }
            lcrY = new double[n];
            lcrZ = new double[n];
            for (int i = 0; i < n; i++)
            {
                lcrY[i] = Chain(g, at, i, false);
                lcrZ[i] = Chain(g, at, i, true);
            }
        }

        private static double Chain(TowerGeometry g, Dictionary<int, List<int>> at, int member, bool outOfPlane)
        {
            var m = g.Members[member];
            double total = g.LengthOf(m);
            foreach (int start in new[] { m.NodeI, m.NodeJ })
            {
                int node = start, from = member;
                for (int guard = 0; guard < 64; guard++)
                {
                    int next = Continuation(g, at[node], from, node, outOfPlane);
                    if (next < 0) break;
                    total += g.LengthOf(g.Members[next]);
                    var nm = g.Members[next];
                    node = nm.NodeI == node ? nm.NodeJ : nm.NodeI;
                    from = next;
                }
            }
            return total;
        }

        /// <summary>The collinear member that continues the chain through the node, or -1 where the node restrains it.</summary>
        private static int Continuation(TowerGeometry g, List<int> members, int from, int node, bool outOfPlane)
        {
            double[] d = Dir(g, from, node);
            int next = -1;
            var others = new List<double[]>();
            foreach (int k in members)
            {
                if (k == from || g.LengthOf(g.Members[k]) <= TowerGeometry.MergeTolerance) continue;
                double[] e = Dir(g, k, node);
                // A member leaving the node straight ahead continues the chain.
                if (next < 0 && Dot(d, e) < -0.9999) next = k;
                else others.Add(e);
            }
            if (next < 0) return -1;
            if (others.Count == 0) return next;
            if (!outOfPlane) return -1;
            // Out of the plane: all other members must lie in one plane through the chain.
            double[] normal = null;
            foreach (double[] e in others)
            {
                double[] c = Cross(d, e);
                double len = Math.Sqrt(Dot(c, c));
                if (len < 1e-6) return -1;
                c = new[] { c[0] / len, c[1] / len, c[2] / len };
                if (normal == null) normal = c;
                else if (Math.Abs(Dot(normal, c)) < 0.9999) return -1;
            }
            return next;
        }

        /// <summary>Unit direction of a member pointing away from the node.</summary>
        private static double[] Dir(TowerGeometry g, int member, int node)
        {
            var m = g.Members[member];
            TowerNode a = g.Nodes[node], b = g.Nodes[m.NodeI == node ? m.NodeJ : m.NodeI];
            double x = b.X - a.X, y = b.Y - a.Y, z = b.Z - a.Z, l = Math.Sqrt(x * x + y * y + z * z);
            return l > 0 ? new[] { x / l, y / l, z / l } : new double[3];
        }

        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
    }
}

namespace DRADEREX.AddIns.Tower.Draderex
{
    /// <summary>One group of the tag confirmation: role, member count and the ranges of member length and buckling lengths (m).</summary>
    public sealed class LcrGroupRow
    {
        public string Group, Role;
        public int Count;
        public double LMin, LMax, LcrYMin, LcrYMax, LcrZMin, LcrZMax;
    }
}
