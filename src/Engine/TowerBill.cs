/*
 * Summarises tower members by section. Build groups members longer than MergeTolerance by kind and
 * section, totals count and length, and sorts by kind then section. Diff merges existing members,
 * given as section and length pairs, with Build's rows per section. When clearFirst is set,
 * existing members count only on the old side. BaseNodes finds support nodes from chord-like
 * members, falling back to the lowest chord nodes.
 */
using System.Collections.Generic;
using System.Linq;

using DRADEREX.AddIns.Tower.Shared;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>One bill-of-materials row: every tower member grouped by kind and section.</summary>
    public sealed class BillRow
    {
        public MemberKind Kind;
        public int Section;
        public int Count;
        public double TotalLength;
    }

    public sealed class SectionDiffRow
    {
        public int Section;
        public string Name;
        public int OldCount;
        public int NewCount;
        public double OldLength;
        public double NewLength;
        /// <summary>
        /// A positive delta means the new state has more members or more length in that section.
        /// </summary>
        public int DeltaCount { get { return NewCount - OldCount; } }
        public double DeltaLength { get { return NewLength - OldLength; } }
    }

    /// <summary>Bill of materials of a generated tower and its per-section difference
    /// against the existing members: existing + new (clear off) or new only (clear on).</summary>
    public static class TowerBill
    {
        public static List<BillRow> Build(TowerGeometry g)
        {
            // The tuple key gives one row per distinct kind and section pair.
            var rows = new Dictionary<System.Tuple<MemberKind, int>, BillRow>();
            foreach (var m in g.Members)
            {
                double length = g.LengthOf(m);
                // Members at or below MergeTolerance add neither count nor length.
                if (length <= TowerGeometry.MergeTolerance) continue;
                var key = System.Tuple.Create(m.Kind, m.Section);
                BillRow r;
                if (!rows.TryGetValue(key, out r))
                {
                    r = new BillRow { Kind = m.Kind, Section = m.Section };
                    rows[key] = r;
                }
                r.Count++;
                r.TotalLength += length;
            }
            return rows.Values.OrderBy(r => r.Kind).ThenBy(r => r.Section).ToList();
        }

        /// <summary>
        /// Example: existing section 5 members of 3 and 4, and new members totalling one of length
        /// 2. With clearFirst off this gives old 2/7, new 3/9, delta +1/+2. With it on, new is 1/2
        /// and delta is -1/-5.
        /// </summary>
        public static List<SectionDiffRow> Diff(IEnumerable<KeyValuePair<int, double>> existing,
            TowerGeometry g, bool clearFirst)
        {
            var map = new SortedDictionary<int, SectionDiffRow>();
            // Rows are created on first use; the SortedDictionary returns them in section order.
            // Name is left unset here.
            System.Func<int, SectionDiffRow> row = s =>
            {
                SectionDiffRow r;
                if (!map.TryGetValue(s, out r)) { r = new SectionDiffRow { Section = s }; map[s] = r; }
                return r;
            };
            foreach (var e in existing ?? Enumerable.Empty<KeyValuePair<int, double>>())
            {
                var r = row(e.Key);
                r.OldCount++; r.OldLength += e.Value;
                if (!clearFirst) { r.NewCount++; r.NewLength += e.Value; }
            }
            // Rows of different kinds that share a section add into one diff row.
            foreach (var b in Build(g))
            {
                var r = row(b.Section);
                r.NewCount += b.Count; r.NewLength += b.TotalLength;
            }
            return map.Values.ToList();
        }

        /// <summary>Base nodes of a tower: lower ends of chord, leg and pole members that
        /// are not the upper end of any such member; falls back to the lowest chord nodes;
        /// empty if none.</summary>
        public static List<int> BaseNodes(TowerGeometry g)
        {
            var chordKinds = new HashSet<MemberKind>
                { MemberKind.MainChord, MemberKind.OpenLeg, MemberKind.LegExtension,
                  MemberKind.AdditionalChord, MemberKind.MonoPole };
            // Round to centimetres: coordinates that should be identical differ in the
            // last bits otherwise.
            System.Func<TowerNode, string> key = q =>
                System.Math.Round(q.X / 0.01) + "|" + System.Math.Round(q.Y / 0.01) + "|" + System.Math.Round(q.Z / 0.01);
            var lowerEnds = new HashSet<string>();
            var cand = new List<int>();
            foreach (var m in g.Members)
            {
                if (!chordKinds.Contains(m.Kind) || g.LengthOf(m) <= TowerGeometry.MergeTolerance) continue;
                var a = g.Nodes[m.NodeI]; var b = g.Nodes[m.NodeJ];
                bool iLow = a.Z <= b.Z;
                lowerEnds.Add(key(iLow ? b : a));
                cand.Add(iLow ? m.NodeI : m.NodeJ);
            }
            var picked = new List<int>();
            var used = new HashSet<string>();
            foreach (int c in cand)
                if (!lowerEnds.Contains(key(g.Nodes[c])) && used.Add(key(g.Nodes[c]))) picked.Add(c);
            if (picked.Count > 0) return picked;
            // Used when every candidate is the top of another chord-like member.
            return LowestChordNodes(g);
        }

        private static List<int> LowestChordNodes(TowerGeometry g)
        {
            var r = new List<int>();
            if (g.Nodes.Count == 0) return r;
            // zMin spans members of every kind. With no members it stays MaxValue and no node
            // matches.
            double zMin = double.MaxValue;
            foreach (var m in g.Members)
                if (g.LengthOf(m) > TowerGeometry.MergeTolerance)
                    zMin = System.Math.Min(zMin, System.Math.Min(g.Nodes[m.NodeI].Z, g.Nodes[m.NodeJ].Z));
            var seen = new HashSet<int>();
            foreach (var m in g.Members)
                if ((m.Kind == MemberKind.MainChord || m.Kind == MemberKind.OpenLeg) && g.LengthOf(m) > TowerGeometry.MergeTolerance)
                    foreach (int n in new[] { m.NodeI, m.NodeJ })
                        if (System.Math.Abs(g.Nodes[n].Z - zMin) <= 0.01 && seen.Add(n)) r.Add(n);
            return r;
        }
    }
}
