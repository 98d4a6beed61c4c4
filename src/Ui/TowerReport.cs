/*
 * Builds a standalone HTML report from one TowerReportInput in a chosen language: a header table,
 * then numbered sections for generated loads, axial forces, per-member checks, the unverified list
 * and the cable check. Labels come from Strings by key, numbers are formatted with the invariant
 * culture, and text taken from the input is HTML-encoded before output. A list of whole-model
 * caveats is built once and printed twice, as a warning box near the top and again in section 4,
 * where it sits next to the rows UnverifiedKey rejects. A null input, no design, no loads or no
 * cables lead to notes or empty tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;

namespace DRADEREX.AddIns.Tower.Ui
{
    // Отчёт расчёта одной кнопкой: автонагрузка -> усилия -> проверки по элементам ->
    // непроверенное -> кабель. Цифры через точку (инвариантная культура).
    public static class TowerReport
    {
        /// <summary>
        /// Maps the report language to the html lang attribute; any language other than Arabic or
        /// Russian falls back to English.
        /// </summary>
        public static string LangCode(AmsLanguage l)
        {
            switch (l)
            {
                case AmsLanguage.Arabic:  return "ar";
                case AmsLanguage.Russian: return "ru";
                default:                  return "en";
            }
        }

        /// <summary>
        /// Returns a string key naming why a design row counts as unverified, or null when it is
        /// verified. Checks run in order and the first hit wins, so an insufficient row reports
        /// Rep_UvInsufficient even if it also lacks a clause; a null row counts as not designed.
        /// </summary>
        public static string UnverifiedKey(TowerDesignRow r, string codeId)
        {
            if (r == null) return "Rep_UvNotDesigned";
            if (TowerOneClick.IsInsufficient(r)) return "Rep_UvInsufficient";
            if (!TowerDesign.IsDesigned(r)) return "Rep_UvNotDesigned";
            if (r.Status == "Unsupported" || r.Status == "NoDemands") return "Rep_UvUnsupported";
            // A designed, supported row still counts as unverified under any code other than SP16.
            if (!TowerDesignCode.IsSp16(codeId)) return "Rep_UvNotSp16";
            if (string.IsNullOrWhiteSpace(r.Clause)) return "Rep_UvNoClause";
            return null;    // проверено по приемлемому пункту НПА
        }

        /// <summary>
        /// Null becomes an empty string, so absent values render as blank cells.
        /// </summary>
        static string Encode(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// NaN and infinities print as a dash; finite values use the invariant culture, e.g.
        /// 1234.5678 with "0.###" gives "1234.568" whatever the user's decimal separator is.
        /// </summary>
        static string FormatNumber(double v, string f)
        {
            return (!double.IsNaN(v) && !double.IsInfinity(v)) ? v.ToString(f, Inv) : "-";
        }

        /// <summary>
        /// Writes the whole document into one StringBuilder in section order. inp may be null:
        /// every access to it is null-guarded, and the sections fall back to notes or empty tables.
        /// </summary>
        public static string Html(TowerReportInput inp, AmsLanguage lang)
        {
            // T looks a key up in the report language, independent of the current UI language.
            Func<string,string> T = k => Strings.GetFor(lang, k);
            // tf fills a localized template with invariant-formatted arguments; if the template
            // asks for more arguments than given (for example a {5} placeholder with five
            // arguments), string.Format throws and the unfilled template is printed instead.
            Func<string,object[],string> tf = (k, a) =>
            {
                try { return string.Format(Inv, T(k), a); }
                catch (FormatException) { return T(k); }
            };
            var d = inp?.Design;
            // An empty code id when there is no design makes sp16 false and makes the header show
            // a dash.
            string codeId = d?.CodeId ?? "";
            bool sp16 = TowerDesignCode.IsSp16(codeId);
            // Arabic flips page direction and cell alignment to right-to-left; the .num class
            // keeps numbers left-to-right inside such cells.
            bool ar = lang == AmsLanguage.Arabic;
            var sb = new StringBuilder();

            // The uv class marks unverified rows, ng failed rows, and warn frames the caveat box.
            sb.Append("<!DOCTYPE html>\n<html lang=\"").Append(LangCode(lang))
              .Append("\" dir=\"").Append(ar ? "rtl" : "ltr").Append("\">\n<head>\n")
              .Append("<meta charset=\"utf-8\">\n<title>").Append(Encode(T("Rep_Title"))).Append("</title>\n<style>\n")
              .Append("body{font-family:Segoe UI,Tahoma,Arial,sans-serif;font-size:13px;margin:24px}\n")
              .Append("table{border-collapse:collapse;margin:8px 0 16px}th,td{border:1px solid #999;padding:3px 6px;text-align:").Append(ar?"right":"left").Append("}\n")
              .Append("th{background:#e8e8e8}.num{direction:ltr;unicode-bidi:embed}.uv{background:#fff3cd}.ng{background:#f8d7da}.warn{border:2px solid #c90;background:#fff8e1;padding:8px;margin:8px 0}\n")
              .Append("</style>\n</head>\n<body>\n");

            // ---- шапка ----
            sb.Append("<h1>").Append(Encode(T("Rep_Title"))).Append("</h1>\n<table>\n");
            Row2(sb, T("Rep_Tower"), inp?.TowerId);
            // With a null input the date, like the other null-guarded values here, becomes null
            // and Encode prints an empty cell.
            Row2(sb, T("Rep_Date"), inp?.When.ToString("yyyy-MM-dd HH:mm", Inv));
            Row2(sb, T("Rep_Version"), inp?.Version);
            Row2(sb, T("Rep_Code"), string.IsNullOrEmpty(codeId) ? "-" : codeId);
            // The end state picks the key One_End followed by its value; the parenthesised number
            // is the loop's step count, 0 when no loop was recorded.
            if (inp?.OneClick != null)
                Row2(sb, T("Rep_OneClick"), T("One_End" + inp.OneClick.End)
                                            + " (" + (inp.OneClick.Loop == null ? 0 : inp.OneClick.Loop.Steps.Count).ToString(Inv) + ")");
            // Each flipped member prints as frame, old name, arrow, new name, e.g. "12 A->B".
            if (inp?.OneClick != null && inp.OneClick.Flipped.Count > 0)
                Row2(sb, T("Rep_Flipped"), string.Join(", ", inp.OneClick.Flipped.Select(x =>
                    x.Frame.ToString(Inv) + " " + x.FromName + "->" + x.ToName)));
            if (inp?.OneClick != null) Row2(sb, T("Rep_Weight"), WeightCell(inp.OneClick.Weight, T, tf));
            sb.Append("</table>\n<p>").Append(Encode(T("Rep_AmsOnly"))).Append("</p>\n");

            // ---- перечень непроверенного ----
            var unverifiedItems = new List<string>();
            // This list feeds both the warning box below and section 4, so it must be complete
            // before either is written. A missing design run takes precedence; the non-SP16 caveat
            // is added only when a design did run.
            if (d == null || !d.Ran)                        unverifiedItems.Add(T("Rep_NoDesign"));
            else if (!sp16)                                 unverifiedItems.Add(tf("Rep_WarnNotSp16", new object[] { string.IsNullOrEmpty(codeId) ? "?" : codeId }));
            if (inp?.OneClick?.Code != null && inp.OneClick.Code.Fallback) unverifiedItems.Add(T("Rep_WarnFallback"));
            if (d != null && d.TcStale)                     unverifiedItems.Add(T("Forces_TcStale"));
            // An available weight is still listed as an unverified figure; an unavailable weight
            // is already flagged in the header cell.
            if (inp?.OneClick != null && inp.OneClick.Weight != null && inp.OneClick.Weight.Available)
                                                            unverifiedItems.Add(T("Rep_UvWeight"));
            // Missing loads are reported; otherwise any wind-ice rows add a caveat.
            if (inp == null || inp.Loads == null)           unverifiedItems.Add(T("Rep_NoLoads"));
            else if (inp.Loads.WindIceRows.Count > 0)       unverifiedItems.Add(T("Rep_UvWindIce"));
            // The top box appears only when whole-model items exist; per-row reasons appear only
            // in section 4.
            if (unverifiedItems.Count > 0)
            {
                sb.Append("<div class=\"warn\"><b>").Append(Encode(T("Rep_Unverified"))).Append("</b><ul>");
                foreach (var s in unverifiedItems) sb.Append("<li>").Append(Encode(s)).Append("</li>");
                sb.Append("</ul></div>\n");
            }

            // ================= 1. Автонагрузка =================
            sb.Append("<h2>1. ").Append(Encode(T("Rep_Loads"))).Append("</h2>\n");
            if (inp != null && inp.Loads != null)
            {
                var ld = inp.Loads;
                sb.Append("<table><tr>");
                foreach (var k in new[] { "Rep_ColCase", "Rep_ColType", "Rep_ColFx", "Rep_ColFy", "Rep_ColFz", "Rep_ColMember" })
                    Th(sb, T(k));
                sb.Append("</tr>\n");
                // Case names carry the load prefix, and each case shows its force sums with up to
                // three decimals.
                foreach (var c in ld.Cases)
                    sb.Append("<tr><td>").Append(Encode(ld.Prefix + c.Key)).Append("</td>")
                      .Append("<td>").Append(Encode(c.Type)).Append("</td>")
                      .Append(NumCell(FormatNumber(c.SumFx, "0.###"))).Append(NumCell(FormatNumber(c.SumFy, "0.###"))).Append(NumCell(FormatNumber(c.SumFz, "0.###"))).Append(NumCell(FormatNumber(c.SumMember, "0.###")))
                      .Append("</tr>\n");
                sb.Append("</table>\n");
                // The combination table is written only when there is at least one combination;
                // the factors text is encoded but laid out as a number.
                if (ld.Combos.Count > 0)
                {
                    sb.Append("<table><tr>"); Th(sb, T("Rep_ColCombo")); Th(sb, T("Rep_ColFactors")); sb.Append("</tr>\n");
                    foreach (var c in ld.Combos)
                        sb.Append("<tr><td>").Append(Encode(ld.Prefix + c.Name)).Append("</td><td class=\"num\">").Append(Encode(c.Factors)).Append("</td></tr>\n");
                    sb.Append("</table>\n");
                }
                if (ld.Warnings.Count > 0)
                {
                    sb.Append("<ul>");
                    // The warnings are codes; they are worded as the loads preview words them, in
                    // the report's language.
                    AmsLanguage ui = Strings.Language;
                    // Strings.Language is global, so it is swapped only around the WarningText
                    // calls and restored in finally, even when a call throws.
                    Strings.Language = lang;
                    try { foreach (var w in ld.Warnings) sb.Append("<li class=\"uv\">").Append(Encode(TowerForm.WarningText(w))).Append("</li>"); }
                    finally { Strings.Language = ui; }
                    sb.Append("</ul>\n");
                }
            }
            else sb.Append("<p class=\"uv\">").Append(Encode(T("Rep_NoLoads"))).Append("</p>\n");

            // ================= 2. Усилия =================
            var rows = d?.Rows ?? new List<TowerDesignRow>();
            // The forces table lists every design row, verified or not; it is empty when there is
            // no design.
            sb.Append("<h2>2. ").Append(Encode(T("Rep_Forces"))).Append("</h2>\n<table><tr>");
            foreach (var k in new[] { "Des_ColFrame", "Col_Group", "Des_ColSection", "Rep_ColN", "Rep_ColTC", "Des_ColCombo" })
                Th(sb, T(k));
            sb.Append("</tr>\n");
            foreach (var r in rows)
            {
                // Positive axial force reads as tension and negative as compression; exactly zero
                // prints 0 and NaN a dash.
                string role = double.IsNaN(r.AxialKN) ? "-" :
                    r.AxialKN > 0 ? T("Rep_Tension") : r.AxialKN < 0 ? T("Rep_Compression") : "0";
                // The combo column prefers the governing combination and falls back to Combo when
                // that is empty; section 3 uses the same rule.
                sb.Append("<tr><td>").Append(Encode(Name(r))).Append("</td>")
                  .Append("<td>").Append(Encode(r.Group)).Append("</td>")
                  .Append("<td>").Append(Encode(r.Section)).Append("</td>")
                  .Append(NumCell(FormatNumber(r.AxialKN, "0.##")))
                  .Append("<td>").Append(Encode(role)).Append("</td>")
                  .Append("<td>").Append(Encode(string.IsNullOrEmpty(r.GovCombo) ? r.Combo : r.GovCombo)).Append("</td></tr>\n");
            }
            sb.Append("</table>\n<p>").Append(Encode(T("Rep_ForcesNote"))).Append("</p>\n");

            // ================= 3. Проверки =================
            sb.Append("<h2>3. ").Append(Encode(T("Rep_Checks"))).Append("</h2>\n<table><tr>");
            // The clause column header switches to the SP-specific wording under SP16.
            foreach (var k in new[] { "Des_ColFrame", "Col_Group", "Des_ColSection", "Des_ColRatio", "Des_ColStatus", "Des_ColCheck", sp16 ? "Rep_ColClauseSp" : "Rep_ColClause", "Des_ColCombo", "Rep_ColVerified" })
                Th(sb, T(k));
            sb.Append("</tr>\n");
            // Rows rejected by UnverifiedKey are gathered here in table order for the summary
            // count and for section 4.
            var unv = new List<KeyValuePair<TowerDesignRow,string>>();
            foreach (var r in rows)
            {
                string why = UnverifiedKey(r, codeId);
                if (why != null) unv.Add(new KeyValuePair<TowerDesignRow,string>(r, why));
                // Unverified styling wins over failure: a row is red only when it is verified and
                // not passed.
                string cls = why != null ? " class=\"uv\"" : (TowerDesign.IsDesigned(r) && !r.Passed ? " class=\"ng\"" : "");
                sb.Append("<tr").Append(cls).Append("><td>").Append(Encode(Name(r))).Append("</td>")
                  .Append("<td>").Append(Encode(r.Group)).Append("</td>")
                  .Append("<td>").Append(Encode(r.Section)).Append("</td>")
                  .Append(NumCell(FormatNumber(r.Ratio, "0.000")))
                  .Append("<td>").Append(Encode(r.Status)).Append("</td>")
                  .Append("<td>").Append(Encode(r.Check)).Append("</td>")
                  .Append("<td class=\"num\">").Append(Encode(r.Clause)).Append("</td>")
                  .Append("<td>").Append(Encode(string.IsNullOrEmpty(r.GovCombo) ? r.Combo : r.GovCombo)).Append("</td>")
                  .Append("<td>").Append(Encode(why == null ? T("Rep_Yes") : ("[!] " + T(why)))).Append("</td></tr>\n");
            }
            sb.Append("</table>\n");
            // The summary appears only after a design run; its template receives checked, passed,
            // failed, the maximum ratio text and the unverified-row count, in that order.
            if (d != null && d.Ran)
                sb.Append("<p>").Append(Encode(tf("Rep_Summary", new object[] { d.Checked, d.Passed, d.Failed, FormatNumber(d.MaxRatio, "0.000"), unv.Count }))).Append("</p>\n");

            // ================= 4. Непроверенное =================
            sb.Append("<h2>4. ").Append(Encode(T("Rep_Unverified"))).Append("</h2>\n");
            // Section 4 reports that nothing is unverified only when both the whole-model list and
            // the per-row list are empty.
            if (unv.Count == 0 && unverifiedItems.Count == 0)
                sb.Append("<p>").Append(Encode(T("Rep_NoneUnverified"))).Append("</p>\n");
            else
            {
                sb.Append("<ul>");
                foreach (var s in unverifiedItems) sb.Append("<li>").Append(Encode(s)).Append("</li>");
                // Insufficiency reasons are keyed by frame; ToDictionary needs each frame at most
                // once in OneClick.Insufficient.
                var reasons = (inp != null && inp.OneClick != null)
                    ? inp.OneClick.Insufficient.ToDictionary(x => x.Frame, x => x.Reason)
                    : new Dictionary<int, string>();
                foreach (var u in unv)
                {
                    string reasonCode;
                    // A reason code appends its localized text, e.g. code X looks up One_ReasonX;
                    // rows without a reason get no suffix.
                    string reasonText = reasons.TryGetValue(u.Key.Frame, out reasonCode) ? " - " + T("One_Reason" + reasonCode) : "";
                    // Row notes follow in parentheses when present; the assembled line is encoded
                    // once.
                    sb.Append("<li>").Append(Encode(Name(u.Key) + ": " + T(u.Value) + reasonText
                        + (string.IsNullOrEmpty(u.Key.Notes) ? "" : " (" + u.Key.Notes + ")")))
                      .Append("</li>");
                }
                sb.Append("</ul>\n");
            }

            // ================= 5. Кабель =================
            Cables(sb, inp?.Cables, T, tf);

            sb.Append("<hr><p>").Append(Encode(T("Rep_Footer"))).Append("</p>\n</body>\n</html>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Writes section 5 from the cable check result; F is the same template formatter as tf.
        /// </summary>
        static void Cables(StringBuilder sb, TowerCableCheckResult c, Func<string,string> T, Func<string,object[],string> F)
        {
            sb.Append("<h2>5. ").Append(Encode(T("Rep_Cables"))).Append("</h2>\n");
            // A missing or not-run check prints a note and returns before any table.
            if (c == null || !c.Ran)
            {
                sb.Append("<p>").Append(Encode(T("Rep_NoCables"))).Append("</p>\n");
                return;
            }
            // The template receives the total row count, the counts of Ok, Overstressed, Slack and
            // NotChecked rows, the maximum ratio and the time of the check.
            sb.Append("<p>").Append(Encode(F("Rep_CablesSummary",
                new object[] { c.Rows.Count, c.Count("Ok"), c.Count("Overstressed"), c.Count("Slack"),
                               c.Count("NotChecked"), FormatNumber(c.MaxRatio, "0.000"), c.When.ToString("yyyy-MM-dd HH:mm", Inv) })))
              .Append("</p>\n");
            sb.Append("<p>").Append(Encode(T("Cab_Formula"))).Append("</p>\n");
            if (c.SharedDefinition)
                sb.Append("<div class=\"warn\">").Append(Encode(T("Cab_SharedWarn"))).Append("</div>\n");

            sb.Append("<table><tr>");
            foreach (var k in new[] { "Cab_ColCable", "Cab_ColDef", "Cab_ColTmax", "Cab_ColCase", "Cab_ColEnd", "Cab_ColB", "Cab_ColSF", "Cab_ColAllow", "Cab_ColRatio", "Cab_ColStatus", "Cab_ColSlack", "Cab_ColWarn" })
                Th(sb, T(k));
            sb.Append("</tr>\n");
            foreach (var x in c.Rows)
            {
                // Overstressed rows are red; any other status except Ok, such as Slack or
                // NotChecked, is highlighted as unverified.
                string cls = x.Status == "Overstressed" ? " class=\"ng\"" : (x.Status != "Ok" ? " class=\"uv\"" : "");
                // An empty governing case prints a dash; a combination gets the localized mark
                // appended.
                string gov = x.Governing.Length == 0 ? "-" : x.Governing + (x.GoverningIsCombination ? " " + T("Cab_ComboMark") : "");
                sb.Append("<tr").Append(cls).Append(">")
                  .Append(NumCell(x.Cable.ToString(Inv)))
                  .Append(NumCell(x.Definition.ToString(Inv)))
                  .Append(NumCell(FormatNumber(x.TmaxKN, "0.##")))
                  .Append("<td>").Append(Encode(gov)).Append("</td>")
                  .Append("<td>").Append(x.End == 1 ? "J" : (x.End == 0 ? "I" : "-")).Append("</td>")
                  .Append(NumCell(FormatNumber(x.BreakingKN, "0.##")))
                  .Append(NumCell(FormatNumber(x.SafetyFactor, "0.##")))
                  .Append(NumCell(FormatNumber(x.AllowableKN, "0.##")))
                  .Append(NumCell(FormatNumber(x.Ratio, "0.000")))
                  .Append("<td>").Append(Encode(T(TowerMastCables.StatusKey(x.Status)))).Append("</td>")
                  .Append("<td>").Append(Encode(string.Join("; ", x.SlackCases))).Append("</td>")
                  .Append("<td>").Append(Encode(string.Join("; ", x.Warnings))).Append("</td></tr>\n");
            }
            sb.Append("</table>\n");

            // Load cases the cable check did not evaluate are listed with their reasons after the
            // table.
            var skipped = c.Cases.Where(x => !x.Checked).ToList();
            if (skipped.Count > 0)
            {
                sb.Append("<p>").Append(Encode(T("Rep_CablesSkipped"))).Append("</p><ul>");
                foreach (var k in skipped) sb.Append("<li>").Append(Encode(k.Name + ": " + k.Reason)).Append("</li>");
                sb.Append("</ul>\n");
            }
        }

        /// <summary>
        /// Gives the frame number alone, or the name with the frame in parentheses, e.g. name D1
        /// and frame 42 give "D1 (42)".
        /// </summary>
        static string Name(TowerDesignRow r)
        {
            return string.IsNullOrEmpty(r.Name) ? r.Frame.ToString(Inv)
                                                : (r.Name + " (" + r.Frame.ToString(Inv) + ")");
        }

        static void Th(StringBuilder sb, string s) { sb.Append("<th>").Append(Encode(s)).Append("</th>"); }
        /// <summary>
        /// Cell text is encoded here, so callers pass raw formatted strings.
        /// </summary>
        static string NumCell(string s) { return "<td class=\"num\">" + Encode(s) + "</td>"; }

        /// <summary>
        /// Builds the weight text shown in the header, checking the fallbacks in order.
        /// </summary>
        static string WeightCell(TowerWeightResult w, Func<string,string> T, Func<string,object[],string> F)
        {
            if (w == null || !w.Available) return T("One_WeightNoApi");
            // Any member without an area replaces the total with an incomplete notice giving the
            // missing count and the member count.
            if (w.MissingArea > 0)
                return F("One_WeightIncomplete", new object[] { w.MissingArea, w.Members });
            // The total prints in kilograms and tonnes, e.g. TotalKg 12345.67 gives "12345.7" and
            // "12.346".
            string s = F("One_Weight", new object[] { w.TotalKg.ToString("0.0", Inv), (w.TotalKg / 1000d).ToString("0.000", Inv), w.Members });
            // A positive fallback density appends a note; zero or negative adds nothing.
            return w.FallbackDensity <= 0 ? s : s + " " + F("One_WeightFallback", new object[] { w.FallbackDensity });
        }

        /// <summary>
        /// Header table row: the key in a th, the value in a td, both encoded.
        /// </summary>
        static void Row2(StringBuilder sb, string k, string v)
        {
            sb.Append("<tr><th>").Append(Encode(k)).Append("</th><td>").Append(Encode(v)).Append("</td></tr>\n");
        }

        /// <summary>
        /// Invariant culture shared by all number and date formatting, so the report uses the same
        /// separators in every UI language.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
