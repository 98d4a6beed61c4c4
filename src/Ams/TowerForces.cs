using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DRADEREX.AddIns.Tower.Draderex;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Subgroup internal forces + CSV export.
    /// One row per (tower subgroup × role) with the max (tension) and min (compression)
    /// axial force and the governing combination — what you read off to size K-braces.
    /// </summary>
    public static class TowerForces
    {
        /// <summary>
        /// Axial forces from the host are multiplied by this to get kN, so 12500 becomes 12.5.
        /// </summary>
        public const double ForceToKN = 0.001; // N → kN

        /// <summary>
        /// Roll per-frame envelopes up to (group, role) rows. groupOf/roleOf come from the
        /// frame's AMS.Group / AMS.Role tag; frame index → group.
        /// Pure and engine-free so it's testable without AMS.
        /// </summary>
        public static List<TowerForceRow> Group(
            IDictionary<int, TowerMemberEnvelope> env,
            Func<int, string> groupOf, Func<int, string> roleOf)
        {
            var map = new Dictionary<string, TowerForceRow>(StringComparer.Ordinal);
            // Frames are visited by ascending index and the comparisons below are strict, so on
            // equal forces the lowest frame index stays governing.
            foreach (var kv in env.OrderBy(x => x.Key))
            {
                // Envelopes with no values add nothing, so a group whose frames have no results
                // gets no row.
                if (kv.Value == null || !kv.Value.Has) continue;
                string g = groupOf(kv.Key) ?? "";
                string r = roleOf(kv.Key) ?? "";
                TowerForceRow row;
                // The separator keeps group/role pairs apart. Without it, "a"+"bc" and "ab"+"c"
                // would both become "abc" and merge into one row.
                string key = g + "\u0001" + r;
                if (!map.TryGetValue(key, out row)) map[key] = row = new TowerForceRow { Group = g, Role = r };
                row.Count++;
                if (kv.Value.Nmax > row.Nmax) { row.Nmax = kv.Value.Nmax; row.CaseMax = kv.Value.CaseMax; row.FrameMax = kv.Key; }
                if (kv.Value.Nmin < row.Nmin) { row.Nmin = kv.Value.Nmin; row.CaseMin = kv.Value.CaseMin; row.FrameMin = kv.Key; }
            }
            return map.Values.OrderBy(x => x.Group, StringComparer.Ordinal).ThenBy(x => x.Role, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// A field containing a comma, quote or line break is wrapped in quotes with inner quotes
        /// doubled, so a"b becomes "a""b". Null is written as an empty field.
        /// </summary>
        private static string Csv(string s) { s = s ?? ""; return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\""; }

        /// <summary>CSV of the report's force rows.</summary>
        public static string ToCsv(TowerForcesReport r)
        {
            var sb = new StringBuilder();
            // All numbers use invariant culture so the decimal mark is always '.' and never
            // clashes with the comma separator.
            sb.AppendLine("Group,Role,Count,Nmax_kN,CaseMax,FrameMax,Nmin_kN,CaseMin,FrameMin");
            foreach (var row in r.Rows)
                sb.AppendLine(string.Join(",", new[] {
                    Csv(row.Group), Csv(row.Role), row.Count.ToString(CultureInfo.InvariantCulture),
                    row.Nmax.ToString("0.###", CultureInfo.InvariantCulture), Csv(row.CaseMax), row.FrameMax.ToString(CultureInfo.InvariantCulture),
                    row.Nmin.ToString("0.###", CultureInfo.InvariantCulture), Csv(row.CaseMin), row.FrameMin.ToString(CultureInfo.InvariantCulture) }));
            return sb.ToString();
        }
    }
}
