/*
 * Turns wind and ice parameters into load cases on a lattice tower: leg-node heights define
 * panels, face members are assigned to panels, and each panel's solidity picks the drag and
 * shielding factors. AddTo runs either the SP 20 path built on Sp20 or a generic path driven by
 * the parameter object. It adds one wind case per angle, an ice case with per-member loads and
 * optional wind-on-ice cases, and returns one diagnostic row per panel and case. Csv writes those
 * rows, and Sp20CombosText writes combination lines whose case keys must match the ones AddTo
 * created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Draderex
{
    // SP 20.13330.2016. Every value here is UNVERIFIED - the PDF was not available.
    public static class TowerWindIce
    {
        public const string Ice = "ICE";
        public const double G = 9.81; // kN per t of mass

        /// <summary>
        /// Rounds the angle to a whole number in invariant culture, so 45 gives WIND_ICE_45, the
        /// same key addWind builds for wind-on-ice cases.
        /// </summary>
        public static string WindIceKey(double angle)
        {
            return "WIND_ICE_" + angle.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null rows are dropped and the rest sorted by Phi; results clamp at both ends and
        /// interpolate linearly between, e.g. rows (0.1, 2.0) and (0.3, 1.6) at phi 0.2 give 1.8.
        /// An empty table gives 0.
        /// </summary>
        public static double Interp(IList<WindIceRow> table, double phi)
        {
            List<WindIceRow> rows = table.Where(r => r != null).OrderBy(r => r.Phi).ToList();
            if (rows.Count == 0) return 0;
            if (phi <= rows[0].Phi) return rows[0].Value;
            for (int i = 1; i < rows.Count; i++)
            {
                if (phi <= rows[i].Phi)
                {
                    double f = (phi - rows[i - 1].Phi) / (rows[i].Phi - rows[i - 1].Phi);
                    return rows[i - 1].Value + f * (rows[i].Value - rows[i - 1].Value);
                }
            }
            return rows[rows.Count - 1].Value;
        }

        public static double IceWeight(double d, double t, double rho)
        {
            // Ring of thickness t around diameter d, times density and G; zero or negative
            // thickness gives no load.
            return t <= 0 ? 0 : rho * G * Math.PI * t * (d + t);
        }

        /// <summary>
        /// Only these kinds count toward panel area, and IsLeg marks the chord kinds that get a
        /// double share.
        /// </summary>
        static bool IsFace(MemberKind k)
        {
            return k == MemberKind.MainChord || k == MemberKind.AdditionalChord ||
                k == MemberKind.Bracing || k == MemberKind.Redundant || k == MemberKind.RingBeam;
        }
        static bool IsLeg(MemberKind k) { return k == MemberKind.MainChord || k == MemberKind.AdditionalChord; }

        /// <summary>
        /// Sorts leg-node heights and keeps one whenever it lies more than 0.05 above the last kept
        /// one, so 0, 0.04, 0.08 give levels 0 and 0.08.
        /// </summary>
        public static List<double> Levels(TowerGeometry g, HashSet<int> legs)
        {
            List<double> z = new List<double>();
            foreach (double h in legs.Select(n => g.Nodes[n].Z).OrderBy(v => v))
                if (z.Count == 0 || h - z[z.Count - 1] > 0.05) z.Add(h);
            return z;
        }

        /// <summary>
        /// Orders the nodes by angle around their centroid, sums the closed polygon's sides and
        /// divides by the node count, giving the mean side: a square of side 2 gives 8/4 = 2. With
        /// two nodes the single segment is counted twice, hence the halving.
        /// </summary>
        public static double FaceWidth(TowerGeometry g, List<int> nodes)
        {
            if (nodes.Count < 2) return 0;
            double cx = nodes.Average(n => g.Nodes[n].X), cy = nodes.Average(n => g.Nodes[n].Y);
            List<int> loop = nodes.OrderBy(n => Math.Atan2(g.Nodes[n].Y - cy, g.Nodes[n].X - cx)).ToList();
            double sum = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                TowerNode a = g.Nodes[loop[i]], b = g.Nodes[loop[(i + 1) % loop.Count]];
                sum += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            }
            return loop.Count == 2 ? sum / 2 : sum / loop.Count;
        }

        public static List<WindIcePanelRow> AddTo(TowerLoadPlan plan, TowerGeometry g, TowerWindIceParams p,
            Func<int, WindIceWidth> width)
        {
            List<WindIcePanelRow> rows = new List<WindIcePanelRow>();
            // Disabled or missing input yields no cases and an empty row list.
            if (p == null || !p.Enabled || g == null) return rows;
            List<string> bad = p.Validate();
            if (bad.Count > 0)
            {
                plan.Warnings.Add("WiBad:" + string.Join(",", bad));
                // Invalid parameters mark the plan as failed and add nothing.
                plan.HasErrors = true;
                return rows;
            }
            if (g.IsMonopole)
            {
                plan.Warnings.Add("WiNoLattice");
                return rows;
            }
            HashSet<int> legs = TowerLoads.LegNodes(g);
            List<double> levels = Levels(g, legs);
            if (levels.Count < 2)
            {
                plan.Warnings.Add("WiNoLattice");
                return rows;
            }
            // The leg count is taken at the lowest level and never drops below 3; it sets how much
            // of each member faces the wind.
            int nLegs = Math.Max(3, TowerLoads.LegNodesAt(g, legs, levels[0]).Count);
            double[] w = new double[g.Members.Count];
            bool[] round = new bool[g.Members.Count];
            int defaulted = 0, skipped = 0;
            for (int i = 0; i < g.Members.Count; i++)
            {
                WindIceWidth v = width == null ? new WindIceWidth() : width(i);
                // Missing or non-positive widths fall back to DefaultWidth as a non-round section
                // and are counted for a warning.
                if (!v.Known || !(v.Width > 0)) { v = new WindIceWidth(p.DefaultWidth, false, false); defaulted++; }
                w[i] = v.Width; round[i] = v.Round;
            }
            if (defaulted > 0) plan.Warnings.Add("WiDefaultWidth:" + defaulted);
            int[] panelOf = new int[g.Members.Count];
            for (int i = 0; i < g.Members.Count; i++)
            {
                panelOf[i] = -1;
                TowerMember m = g.Members[i];
                if (!IsFace(m.Kind))
                {
                    // The listed bracing kinds are left out of panel area without a warning; any
                    // other non-face kind is counted as skipped.
                    if (m.Kind != MemberKind.CrossBracing && m.Kind != MemberKind.DiamondBracing &&
                        m.Kind != MemberKind.PlusBracing && m.Kind != MemberKind.HipBracing &&
                        m.Kind != MemberKind.TriangleStiffening) skipped++;
                    continue;
                }
                double zm = (g.Nodes[m.NodeI].Z + g.Nodes[m.NodeJ].Z) / 2;
                // A member belongs to panel j when its midpoint lies from 0.05 below level j up to
                // 0.05 below level j+1, and the top panel also takes anything higher. With levels
                // 0, 5, 10, a midpoint at 4.97 falls in panel 1.
                for (int j = 0; j < levels.Count - 1; j++)
                    if (zm >= levels[j] - 0.05 && (zm < levels[j + 1] - 0.05 || j == levels.Count - 2)) { panelOf[i] = j; break; }
            }
            if (skipped > 0) plan.Warnings.Add("WiSkippedMembers:" + skipped);
            bool sp = p.IsSp20();
            double spW0 = 0, spNu = 0, spMult = 0, spB = 0;
            int spT = 0;
            if (sp)
            {
                spT = Sp20.TerrainIndex(p.Sp20Terrain);
                // The table value is scaled by 1000 here and divided back before Flim, which takes
                // it times W0Unit.
                spW0 = Sp20.W0(p.Sp20Zone) * 1000.0;
                double szt = levels[levels.Count - 1];
                double spRho = FaceWidth(g, TowerLoads.LegNodesAt(g, legs, levels[0]));
                // The correlation factor uses the base face width and the top level height.
                spNu = Sp20.Nu(spRho, szt);
                double flim = Sp20.Flim(spW0 / 1000.0 * p.W0Unit, Sp20.K(0.8 * szt, spT), p.GammaWind, Sp20.TgLim(p.Delta));
                // A natural frequency above the limit selects multiplier 1, otherwise Xi; without
                // pulsation the pulsating part is zero.
                bool simple = p.F1 > flim;
                spMult = !p.Pulsation ? 0 : (simple ? 1.0 : p.Xi);
                plan.Warnings.Add("Sp20Unverified");
                plan.Warnings.Add((simple ? "Sp20Simple:" : "Sp20Dyn:") + p.F1.ToString("0.###", CultureInfo.InvariantCulture)
                    + ";" + flim.ToString("0.###", CultureInfo.InvariantCulture));
                if (!p.Pulsation) plan.Warnings.Add("Sp20NoPulsation");
                spB = Sp20.IceB(p.Sp20IceRegion);
                if (p.Ice && szt > 100) plan.Warnings.Add("Sp20IceHigh");
                if (p.Ice && Sp20.IceRegionIndex(p.Sp20IceRegion) == 4) plan.Warnings.Add("Sp20IceV");
                if (szt > 300) plan.Warnings.Add("Sp20High");
            }

            // Builds one case per wind angle, keyed by the given prefix plus the rounded angle.
            // qFactor scales the pressure, and a positive iceOn widens every member by twice the
            // ice thickness.
            Action<string, double, double> addWind = delegate (string key, double qFactor, double iceOn)
            {
                foreach (double angle in TowerLoads.WindAngles)
                {
                    string ck = key + angle.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                    TowerLoadCase wc = new TowerLoadCase { Key = ck, Name = plan.Prefix + ck, Type = "Other" };
                    // Rounding to 12 places makes directions such as 90 degrees give an exact zero
                    // component.
                    double cx = Math.Round(Math.Cos(angle * Math.PI / 180), 12), cy = Math.Round(Math.Sin(angle * Math.PI / 180), 12);
                    for (int j = 0; j < levels.Count - 1; j++)
                    {
                        double zb = levels[j], zt = levels[j + 1], zm = (zb + zt) / 2;
                        // The SP 20 thickness is divided by 1000 to match member widths, which
                        // MemberIce treats as metres.
                        double tIce = iceOn > 0 ? (sp ? spB * Sp20.IceK(zm, p.IceKhExp) / 1000.0 : p.T(zm)) : 0;
                        List<int> bot = TowerLoads.LegNodesAt(g, legs, zb), top = TowerLoads.LegNodesAt(g, legs, zt);
                        // Panels without leg nodes at either boundary get no load.
                        if (bot.Count == 0 || top.Count == 0) continue;
                        // Outline area: the mean of the two face widths times the panel height.
                        double ak = (FaceWidth(g, bot) + FaceWidth(g, top)) / 2 * (zt - zb);
                        double sumAi = 0, sumRound = 0;
                        for (int i = 0; i < g.Members.Count; i++)
                        {
                            if (panelOf[i] != j) continue;
                            // With four legs, a chord counts 0.5 of its area and any other face
                            // member 0.25.
                            double share = IsLeg(g.Members[i].Kind) ? 2.0 / nLegs : 1.0 / nLegs;
                            double ai = (w[i] + 2 * tIce) * g.LengthOf(g.Members[i]) * share;
                            sumAi += ai;
                            if (round[i]) sumRound += ai;
                        }
                        if (ak <= 0 || sumAi <= 0) continue;
                        // Solidity is capped at 1 before the drag and shielding tables are read.
                        double phi = Math.Min(1, sumAi / ak);
                        double cf = Interp(p.FlatCf, phi), eta = Interp(p.Eta, phi);
                        double kz = 0, zeta = 0, wm = 0, wg = 0;
                        double kAng, q, gust, shape;
                        if (sp)
                        {
                            kz = Sp20.K(zm, spT);
                            zeta = Sp20.Zeta(zm, spT);
                            wm = spW0 * kz;
                            wg = wm * zeta * spNu * spMult;
                            kAng = p.K1Dir(angle);
                            q = (wm + wg) * qFactor;
                            gust = 1.0;
                            // Round members use CxPipe in place of the flat-section drag.
                            shape = cf * (sumAi - sumRound) + p.CxPipe * sumRound;
                        }
                        else
                        {
                            kAng = p.KDir(angle);
                            q = p.Q(zm) * qFactor;
                            gust = p.Gust;
                            // On this path, round members keep the flat drag scaled by
                            // RoundFactor.
                            shape = cf * (sumAi - sumRound) + cf * p.RoundFactor * sumRound;
                        }
                        // Panel force; the row's Cf is shape/sumAi, the area-weighted drag
                        // actually used.
                        double f = q * gust * kAng * (1 + eta) * shape;
                        rows.Add(new WindIcePanelRow
                        {
                            Case = wc.Key, Panel = j + 1, Z0 = zb, Z1 = zt, Zm = zm, Ak = ak, SumAi = sumAi, Phi = phi,
                            Cf = shape / sumAi, Eta = eta, K = kAng, Q = q, T = tIce, F = f, Nodes = bot.Count + top.Count,
                            Sp20 = sp, Kz = kz, Zeta = zeta, Nu = sp ? spNu : 0, Wm = wm * qFactor, Wg = wg * qFactor
                        });
                        // Half the force goes to each boundary level, shared equally among its leg
                        // nodes: f = 1000 at angle 0 with four bottom nodes puts 125 in x on each.
                        foreach (List<int> set in new[] { bot, top })
                            foreach (int n in set)
                                wc.AddNode(n, f / 2 * cx / set.Count, f / 2 * cy / set.Count, 0);
                        // Case totals are kept divided by 1000.
                        wc.SumFx += f * cx / 1000.0;
                        wc.SumFy += f * cy / 1000.0;
                    }
                    // A case is added only when it carries force. It replaces any earlier case
                    // with the same key, so repeated runs don't duplicate it.
                    if (wc.NodeForces.Count > 0)
                    {
                        plan.Cases.RemoveAll(x => x.Key == ck);
                        plan.Cases.Add(wc);
                    }
                }
            };
            // Plain wind always runs first, at full pressure and without ice.
            addWind("WIND_", 1, 0);
            if (sp)
            {
                if (p.Ice && spB > 0)
                {
                    TowerLoadCase ic = new TowerLoadCase { Key = Ice, Name = plan.Prefix + Ice, Type = "Other" };
                    for (int i = 0; i < g.Members.Count; i++)
                    {
                        TowerMember m = g.Members[i];
                        if (m.Kind == MemberKind.Guy) continue;
                        double zm = (g.Nodes[m.NodeI].Z + g.Nodes[m.NodeJ].Z) / 2;
                        double L = g.LengthOf(m);
                        // A member counts as horizontal when its end heights differ by less than
                        // 1e-6 times its length, or 1e-6 when the length is under 1.
                        bool horiz = L > 0 && Math.Abs(g.Nodes[m.NodeI].Z - g.Nodes[m.NodeJ].Z) < 1e-6 * Math.Max(1, L);
                        double qi = Sp20.MemberIce(w[i], round[i], horiz, spB, Sp20.IceK(zm, p.IceKhExp), p.Mu2);
                        if (qi <= 0) continue;
                        // Ice is stored per member index as a distributed load, and SumMember
                        // totals load times length divided by 1000.
                        ic.FrameMemberLoads[i] = qi;
                        ic.SumMember += qi * L / 1000.0;
                    }
                    if (ic.FrameMemberLoads.Count > 0) plan.Cases.Add(ic);
                    // Under SP 20, wind-on-ice runs at full pressure; the reduction is applied as
                    // PsiWindIce in Sp20CombosText.
                    if (p.WindWithIce) addWind("WIND_ICE_", 1, 1);
                }
            }
            else if (p.Ice && p.IceThickness > 0)
            {
                // Generic ice uses the thickness profile T and IceDensity through IceWeight.
                TowerLoadCase ic = new TowerLoadCase { Key = Ice, Name = plan.Prefix + Ice, Type = "Other" };
                for (int i = 0; i < g.Members.Count; i++)
                {
                    TowerMember m = g.Members[i];
                    if (m.Kind == MemberKind.Guy) continue;
                    double zm = (g.Nodes[m.NodeI].Z + g.Nodes[m.NodeJ].Z) / 2;
                    double qi = IceWeight(w[i], p.T(zm), p.IceDensity);
                    if (qi <= 0) continue;
                    ic.FrameMemberLoads[i] = qi;
                    ic.SumMember += qi * g.LengthOf(m) / 1000.0;
                }
                if (ic.FrameMemberLoads.Count > 0) plan.Cases.Add(ic);
                // Here the wind-on-ice pressure is reduced directly by WindIceFactor, and the
                // cases are skipped when it is zero.
                if (p.WindWithIce && p.WindIceFactor > 0) addWind("WIND_ICE_", p.WindIceFactor, 1);
            }
            return rows;
        }

        public static string Csv(IEnumerable<WindIcePanelRow> rows)
        {
            // The SP columns appear when any row is SP 20; non-SP rows then print their zero
            // values there.
            List<WindIcePanelRow> all = rows.ToList();
            bool hasSp = all.Any(r => r.Sp20);
            StringBuilder sb = new StringBuilder("case;panel;z0_m;z1_m;zm_m;Ak_m2;SumAi_m2;phi;Cf;eta;Ktheta;q_Pa;t_m;F_N;nodes" + (hasSp ? ";kz;zeta;nu;wm_Pa;wg_Pa" : "") + "\r\n");
            CultureInfo ci = CultureInfo.InvariantCulture;
            foreach (WindIcePanelRow r in all)
            {
                // Invariant culture keeps decimal points the same on every machine, since
                // semicolons separate the fields.
                sb.Append(string.Join(";", new[] { r.Case, r.Panel.ToString(ci), r.Z0.ToString("0.###", ci), r.Z1.ToString("0.###", ci), r.Zm.ToString("0.###", ci), r.Ak.ToString("0.####", ci), r.SumAi.ToString("0.####", ci), r.Phi.ToString("0.####", ci), r.Cf.ToString("0.###", ci), r.Eta.ToString("0.###", ci), r.K.ToString("0.###", ci), r.Q.ToString("0.##", ci), r.T.ToString("0.####", ci), r.F.ToString("0.#", ci), r.Nodes.ToString(ci) }));
                if (hasSp) sb.Append(";" + string.Join(";", new[] { r.Kz.ToString("0.####", ci), r.Zeta.ToString("0.####", ci), r.Nu.ToString("0.####", ci), r.Wm.ToString("0.##", ci), r.Wg.ToString("0.##", ci) }));
                sb.Append("\r\n");
            }
            if (hasSp) sb.Append("# SP 20.13330.2016: k1 (B.9), xi (fig. 11.1), cx pipes (fig. B.17), ice k above 100 m, w0 unit in 11.9a are UNVERIFIED pending SP 20 PDF (editable; conservative defaults)\r\n");
            return sb.ToString();
        }

        public static string Sp20CombosText(TowerWindIceParams p, TowerLoadPlan plan)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Factors are rounded to six decimals and printed round-trip, e.g. 1.1 as 1.1.
            Func<double, string> n = v => Math.Round(v, 6).ToString("R", ci);
            bool hasDead = plan.Case("DEAD") != null, hasEq = plan.Case("EQUIP") != null, hasI = plan.Case(Ice) != null;
            // DEAD and EQUIP terms appear only for cases the plan contains.
            Func<double, double, string> prefix = (gd, ge) =>
                (hasDead ? "DEAD=" + n(gd) + "; " : "") + (hasEq ? "EQUIP=" + n(ge) + "; " : "");
            StringBuilder sb = new StringBuilder();
            foreach (double a in TowerLoads.WindAngles)
            {
                string acase = a.ToString("0", ci);
                if (plan.Case(TowerLoads.WindKey(a)) != null)
                {
                    sb.AppendLine("SP20_W" + acase + ": " + prefix(p.GammaDead, p.GammaEquip)
                        + TowerLoads.WindKey(a) + "=" + n(p.GammaWind));
                    // The minimum line applies GammaDeadMin to both DEAD and EQUIP.
                    sb.AppendLine("SP20_WMIN" + acase + ": " + prefix(p.GammaDeadMin, p.GammaDeadMin)
                        + TowerLoads.WindKey(a) + "=" + n(p.GammaWind));
                }
                // Wind-on-ice lines need both the ice case and the matching angle case, and scale
                // the wind by PsiWindIce·GammaWind.
                if (hasI && plan.Case(WindIceKey(a)) != null)
                    sb.AppendLine("SP20_I" + acase + ": " + prefix(p.GammaDead, p.GammaEquip)
                        + "ICE=" + n(p.GammaIce) + "; " + WindIceKey(a) + "=" + n(p.PsiWindIce * p.GammaWind));
            }
            // Ice alone gets one line after all angles.
            if (hasI) sb.AppendLine("SP20_ICE: " + prefix(p.GammaDead, p.GammaEquip) + "ICE=" + n(p.GammaIce));
            return sb.ToString();
        }
    }
}
