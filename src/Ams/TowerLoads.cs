/*
 * Turns a tower geometry and a TowerLoadInput into a TowerLoadPlan of named load cases and
 * combinations. Leg nodes are the end nodes of chord members. Equipment and manual wind forces
 * given per height are split evenly over the leg nodes found at that height, and member line loads
 * are checked against per-group member lengths. When the wind-and-ice package is enabled, it
 * replaces the manual wind table and adds its own cases through TowerWindIce. Combination text is
 * parsed last, so each combination can be checked against the cases actually built; problems
 * become short warning codes, and some of them also set HasErrors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Draderex;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Сборка групп загружений: собственный вес, оборудование по уровням,
    /// ветры WIND_0..WIND_90, пакет ветра и гололёда, комбинации.
    /// Ноги — узлы пояса: узлы primary-пояса и AdditionalChord.
    /// </summary>
    public static class TowerLoads
    {
        public const string Dead = "DEAD";
        public const string Equip = "EQUIP";
        /// <summary>
        /// Case order, key names and the 0/45/90 split in Build all come from this array; cos and
        /// sin of each angle set the X/Y share of a wind force.
        /// </summary>
        public static readonly double[] WindAngles = { 0, 45, 90 };

        /// <summary>
        /// The angle is formatted with no decimals and invariant culture, so 45 gives "WIND_45" and
        /// 22.5 would round to "WIND_23".
        /// </summary>
        public static string WindKey(double angle)
        {
            return "WIND_" + angle.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>Все загружения проекта: постоянные, 3 ветра, ICE и 3 ветра с гололёдом.</summary>
        public static string[] Keys
        {
            // The array is rebuilt on every read; it holds 9 keys: DEAD, EQUIP, three WIND_ keys,
            // ICE, then the three wind-with-ice keys from TowerWindIce.WindIceKey.
            get
            {
                return new[] { Dead, Equip }
                    .Concat(WindAngles.Select(WindKey))
                    .Concat(new[] { "ICE" })
                    .Concat(WindAngles.Select(TowerWindIce.WindIceKey)).ToArray();
            }
        }

        public static readonly string DefaultCombosText =
            "S1: DEAD=1; EQUIP=1" + Environment.NewLine +
            "SW0: DEAD=1; EQUIP=1; WIND_0=1" + Environment.NewLine +
            "SW45: DEAD=1; EQUIP=1; WIND_45=1" + Environment.NewLine +
            "SW90: DEAD=1; EQUIP=1; WIND_90=1";

        // ---- множители ---------------------------------------------------

        public static bool TryParseFactors(string text, out List<KeyValuePair<string, double>> factors)
        {
            // Parses "KEY=factor" pairs into an ordered list; the whole text fails on the first
            // bad pair, and factors may then be left partly filled.
            factors = new List<KeyValuePair<string, double>>();
            if (string.IsNullOrWhiteSpace(text)) return false;
            var keys = Keys;
            // Both ';' and ',' separate pairs, so a decimal comma cannot be used; "dead=1.2,
            // wind_0=1" gives [(DEAD,1.2),(WIND_0,1)].
            foreach (var part in text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                int eq = p.IndexOf('=');
                // A position of 0 or -1 means an empty key or no '=' at all.
                if (eq <= 0) return false;
                // Keys are upper-cased before lookup, so "wind_0" matches WIND_0.
                string key = p.Substring(0, eq).Trim().ToUpperInvariant();
                if (Array.IndexOf(keys, key) < 0) return false;
                if (factors.Any(x => x.Key == key)) return false; // дубликат в строке
                double f;
                // Any finite number is accepted, negative and zero included; NaN and infinity are
                // rejected.
                if (!double.TryParse(p.Substring(eq + 1).Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out f) || double.IsNaN(f) || double.IsInfinity(f))
                    return false;
                factors.Add(new KeyValuePair<string, double>(key, f));
            }
            // Text made only of separators parses to nothing and counts as failure.
            return factors.Count > 0;
        }

        /// <summary>Пакет комбинаций; имена без учёта регистра должны быть уникальны.</summary>
        public static List<TowerCombo> ParseCombos(string text, List<string> errors)
        {
            // Reads one combination per line as "NAME: factors"; blank lines and lines starting
            // with '#' are skipped.
            var list = new List<TowerCombo>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            var lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int colon = line.IndexOf(':');
                // A missing colon or a colon in first position leaves the name empty, so the line
                // is reported as an error.
                string name = colon > 0 ? line.Substring(0, colon).Trim() : "";
                string body = colon > 0 ? line.Substring(colon + 1) : "";
                List<KeyValuePair<string, double>> f;
                if (name.Length == 0 || !name.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')
                    || !TryParseFactors(body, out f)
                    || list.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    // The reported number counts every line, blank and comment lines included.
                    if (errors != null) errors.Add((i + 1).ToString(CultureInfo.InvariantCulture)); // 1-based
                    continue;
                }
                // Factors are written back in a normal form ("sw0: dead=1, wind_0=1.0" becomes
                // "DEAD=1; WIND_0=1"), with round-trip "R" formatting, so Build can run
                // TryParseFactors on it again without loss.
                list.Add(new TowerCombo
                {
                    Name = name,
                    Factors = string.Join("; ", f.Select(x => x.Key + "=" +
                        x.Value.ToString("R", CultureInfo.InvariantCulture)))
                });
            }
            return list;
        }

        // ---- ноги --------------------------------------------------------

        /// <summary>Узлы пояса: primary и AdditionalChord (ноги башни).</summary>
        public static HashSet<int> LegNodes(TowerGeometry g)
        {
            // Collects node indices from both ends of every main or additional chord member;
            // duplicates fold in the set.
            var set = new HashSet<int>();
            foreach (var m in g.Members)
                if (m.Kind == MemberKind.MainChord || m.Kind == MemberKind.AdditionalChord)
                {
                    set.Add(m.NodeI);
                    set.Add(m.NodeJ);
                }
            return set;
        }

        /// <summary>
        /// Absolute tolerance in the units of node Z, used to match a load height to leg nodes.
        /// </summary>
        public const double LevelTolerance = 0.05;

        /// <summary>
        /// Returns the leg nodes within LevelTolerance of z in ascending index order, so loads are
        /// applied in a stable order; a height between panels can return none.
        /// </summary>
        public static List<int> LegNodesAt(TowerGeometry g, HashSet<int> legs, double z)
        {
            return legs.Where(n => Math.Abs(g.Nodes[n].Z - z) <= LevelTolerance)
                       .OrderBy(n => n).ToList();
        }

        // ---- сборка ------------------------------------------------------

        public static TowerLoadPlan Build(TowerGeometry g, TowerLoadInput input, string groupPrefix)
        {
            // Same as the full overload with no width callback, which is passed on unchanged to
            // TowerWindIce.AddTo.
            return Build(g, input, groupPrefix, null);
        }

        public static TowerLoadPlan Build(TowerGeometry g, TowerLoadInput input, string groupPrefix,
            Func<int, WindIceWidth> width)
        {
            // A blank prefix falls back to "TW_"; every case name is this prefix plus its key.
            var plan = new TowerLoadPlan { Prefix = string.IsNullOrWhiteSpace(input.Prefix)
                ? "TW_" : input.Prefix.Trim() };
            // With no geometry the plan holds only the prefix, the NoGeometry warning and the
            // error flag.
            if (g == null)
            {
                plan.HasErrors = true;
                plan.Warnings.Add("NoGeometry");
                return plan;
            }
            var legs = LegNodes(g);

            // dead: только собственный вес
            if (input.SelfWeight)
                plan.Cases.Add(new TowerLoadCase { Key = Dead, Name = plan.Prefix + Dead,
                    Type = "Dead", SelfWeight = 1.0 });

            // equipment: сосредоточенные силы по уровням на ноги
            var eq = new TowerLoadCase { Key = Equip, Name = plan.Prefix + Equip, Type = "Dead" };
            // A level load is split evenly over its leg nodes and scaled by 1000, while the Sum
            // fields keep the unscaled input totals; Fz is negated, so Fz=4 on four legs puts
            // -1000 on each node.
            foreach (TowerLevelLoad lv in (input.Equipment ?? new List<TowerLevelLoad>()))
            {
                if (lv == null) continue;
                bool any = lv.Fx != 0 || lv.Fy != 0 || lv.Fz != 0;
                if (!any) continue;
                var nodes = LegNodesAt(g, legs, lv.Z);
                // One warning and the error flag per unmatched level; the rest of the equipment is
                // still applied.
                if (nodes.Count == 0) // уровень вне геометрии башни — ошибка
                {
                    plan.Warnings.Add("NoLevel:" + lv.Z.ToString("0.###", CultureInfo.InvariantCulture));
                    plan.HasErrors = true;
                    continue;
                }
                foreach (int n in nodes)
                    eq.AddNode(n, lv.Fx * 1000.0 / nodes.Count, lv.Fy * 1000.0 / nodes.Count,
                        -lv.Fz * 1000.0 / nodes.Count);
                eq.SumFx += lv.Fx; eq.SumFy += lv.Fy; eq.SumFz += lv.Fz;
            }

            // погонные нагрузки на элементы по именованным группам
            var groupLen = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Total member length per group name, case-insensitive; it is used only to check that
            // a load's group exists and to total its load.
            for (int i = 0; i < g.Members.Count; i++)
            {
                string grp = TowerTagging.GroupOf(g, i, groupPrefix);
                var a = g.Nodes[g.Members[i].NodeI]; var b = g.Nodes[g.Members[i].NodeJ];
                double len = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)
                    + (a.Z - b.Z) * (a.Z - b.Z));
                double cur; groupLen.TryGetValue(grp, out cur);
                groupLen[grp] = cur + len;
            }
            foreach (TowerMemberLoad ml in (input.MemberLoads ?? new List<TowerMemberLoad>()))
            {
                if (ml == null || string.IsNullOrWhiteSpace(ml.Group) || ml.W == 0) continue;
                double len;
                if (!groupLen.TryGetValue(ml.Group.Trim(), out len))
                {
                    plan.Warnings.Add("NoGroup:" + ml.Group.Trim()); plan.HasErrors = true; continue;
                }
                // The stored intensity is scaled by 1000, while SumMember keeps intensity × group
                // length in input units.
                eq.MemberLoads.Add(new TowerMemberLoad { Group = ml.Group.Trim(), W = ml.W * 1000.0 });
                eq.SumMember += ml.W * len;
            }
            // EQUIP is added only when it carries at least one node force or member load, so
            // combinations naming it are otherwise skipped.
            if (eq.NodeForces.Count > 0 || eq.MemberLoads.Count > 0)
                plan.Cases.Add(eq);

            // ветер: силы уровня поровну по узлам ног, X = F·cosα, Y = F·sinα
            var wind = (input.Wind ?? new List<TowerLevelLoad>()).Where(r => r != null && r.Fx != 0).ToList();
            var wi = input.WindIce;
            bool sp20 = wi != null && wi.Enabled;
            // при включённом пакете ветра и гололёда ручная таблица ветра не используется
            if (sp20 && wind.Count > 0) { plan.Warnings.Add("WiManualIgnored"); wind.Clear(); }
            if (wind.Count > 0)
            {
                foreach (double a in WindAngles)
                {
                    var c = new TowerLoadCase { Key = WindKey(a), Name = plan.Prefix + WindKey(a),
                        Type = "Other" };
                    // Rounding to 12 decimals makes cos 90° exactly 0, so no tiny X force appears;
                    // at 45° a force of 2 over four legs gives about 353.55 in both X and Y per
                    // node.
                    double cos = Math.Round(Math.Cos(a * Math.PI / 180.0), 12);
                    double sin = Math.Round(Math.Sin(a * Math.PI / 180.0), 12);
                    foreach (TowerLevelLoad lv in wind)
                    {
                        var nodes = LegNodesAt(g, legs, lv.Z);
                        // A missing level is reported only on the first angle, so each bad height
                        // gives one warning, not three.
                        if (nodes.Count == 0) { if (a == WindAngles[0])
                        { plan.Warnings.Add("NoLevel:" + lv.Z.ToString("0.###",
                              CultureInfo.InvariantCulture));
                          plan.HasErrors = true; } continue; }
                        foreach (int n in nodes)
                            c.AddNode(n, lv.Fx * cos * 1000.0 / nodes.Count,
                                      lv.Fx * sin * 1000.0 / nodes.Count, 0);
                        c.SumFx += lv.Fx * cos; c.SumFy += lv.Fx * sin;
                    }
                    if (c.NodeForces.Count > 0) plan.Cases.Add(c);
                }
            }

            // пакет ветра и гололёда с ветром
            if (sp20) plan.WindIceRows.AddRange(TowerWindIce.AddTo(plan, g, wi, width));

            // комбинации пользователя; с отсутствующими загружениями пропускаются
            var parseErrors = new List<string>();
            // User combinations are checked after all cases exist; a combination naming an absent
            // case is skipped with a warning and does not set HasErrors.
            foreach (TowerCombo c in ParseCombos(input.CombosText, parseErrors))
            {
                List<KeyValuePair<string, double>> fs; TryParseFactors(c.Factors, out fs);
                var missing = fs.Where(x => plan.Case(x.Key) == null).Select(x => x.Key).ToList();
                if (missing.Count > 0) plan.Warnings.Add("ComboSkipped:" + c.Name + ":"
                    + string.Join(",", missing));
                else plan.Combos.Add(c);
            }
            // Line errors are flagged only after the combinations are processed; this flag also
            // stops the package combinations below.
            foreach (string e in parseErrors) { plan.Warnings.Add("ComboLine:" + e); plan.HasErrors = true; }

            // СП 20: комбинации пакета, имена которых ещё не заняты
            if (sp20 && wi.IsSp20() && wi.Sp20Combos && !plan.HasErrors)
                foreach (TowerCombo c in ParseCombos(TowerWindIce.Sp20CombosText(wi, plan), null))
                    if (!plan.Combos.Any(x => string.Equals(x.Name, c.Name,
                            StringComparison.OrdinalIgnoreCase)))
                        plan.Combos.Add(c);

            return plan;
        }

        /// <summary>Все заданные связи граней — X (без связи не учитывается).</summary>
        public static bool AllFaceBracingIsX(TowerParameters p)
        {
            // Returns true only when at least one face has bracing and every face that has bracing
            // uses XHorizontal; a null or all-None list gives false.
            if (p == null) return false;
            var types = (p.BracingTypesPerSection ?? new List<BracingType>())
                .Where(t => t != BracingType.None).ToList();
            return types.Count > 0 && types.All(t => t == BracingType.None || t == BracingType.XHorizontal);
        }
    }
}
