/*
 * Holds the settings and result rows for the wind and wind-with-ice load package.
 * TowerWindIceParams carries the general power-law wind and ice model, editable coefficient
 * tables, direction factors and the settings used when Code is SP20. It offers height functions
 * for pressure and ice thickness, a Clone that copies both tables, and Validate, which returns
 * short codes naming each bad setting. WindIcePanelRow holds one panel's computed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Draderex;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// One table row: a Phi value between 0 and 1 with its coefficient, as required by Validate for
    /// FlatCf and Eta.
    /// </summary>
    public sealed class WindIceRow { public double Phi, Value; public WindIceRow() { }
        public WindIceRow(double phi, double value) { Phi = phi; Value = value; } }

    /// <summary>Ширина элемента, признак круглого сечения и признак известной ширины.</summary>
    public struct WindIceWidth
    {
        /// <summary>
        /// Known marks whether Width holds a real value.
        /// </summary>
        public double Width; public bool Round; public bool Known;
        public WindIceWidth(double width, bool round, bool known)
        { Width = width; Round = round; Known = known; }
    }

    /// <summary>
    /// Параметры ветра и гололёда с ветром для решётчатой башни:
    /// общий режим и пакет СП 20.
    /// </summary>
    public sealed class TowerWindIceParams
    {
        public bool Enabled;
        public double IceExponent;

        // --- ветер ---------------------------------------------------------
        public bool UseVelocity = true; public double V = 25.0, AirDensity = 1.25;
        public double Q0 = 390.625;             // Па; = 0.5·1.25·25²
        public double Alpha = 0.16, ZRef = 10, KRef = 1, ZMin = 5, Gust = 1.0;
        /// <summary>
        /// Each field starts with its own fresh list, so separate instances never share table rows.
        /// </summary>
        public List<WindIceRow> FlatCf = DefaultFlatCf();
        public double RoundFactor = 0.857;
        public List<WindIceRow> Eta = DefaultEta();
        public double K0 = 1.0, K45 = 1.2, K90 = 1.0;

        // --- гололёд -------------------------------------------------------
        public double DefaultWidth = 0.1;
        public double IceThickness = 0.01, IceDensity = 900, WindIceFactor = 0.5;
        public bool   Ice = true, WindWithIce = true;

        // --- пакет СП 20 ---------------------------------------------------
        public string Code="Generic", Sp20Zone="III", Sp20Terrain="B", Sp20IceRegion="III";
        public double F1=1.0;
        public double Delta=0.15, Xi=2.5;                 // Δ: от 0.15 до 0.3
        public double K1_0=1.2, K1_45=1.2, K1_90=1.2;
        public double CxPipe=1.4;
        public double IceKhExp=0.007;
        public double W0Unit=1000.0;                      // единица w0: 1 или 1000
        public double PsiWindIce=0.6, Mu2=0.6;
        public double GammaWind=1.4, GammaIce=1.8, GammaDead=1.05, GammaEquip=1.2,
                      GammaDeadMin=0.9;
        public bool   Pulsation=true, Sp20Combos=true;

        /// <summary>
        /// Code is compared case-insensitively; any value other than "SP20" leaves the SP20 checks
        /// in Validate off.
        /// </summary>
        public bool IsSp20() { return string.Equals(Code, "SP20", StringComparison.OrdinalIgnoreCase); }

        // --- коэффициенты по направлению ------------------------------------
        public double K1Dir(double a)
        { return Math.Abs(a - 45) < 1e-6 ? K1_45 : Math.Abs(a - 90) < 1e-6 ? K1_90 : K1_0; }

        public double KDir(double a) { return Math.Abs(a - 45) < 1e-6 ? K45 : Math.Abs(a - 90) < 1e-6 ? K90 : K0; }

        /// <summary>Давление ветра на высоте z, Па.</summary>
        public double Q(double z)
        { return BaseQ * KRef * Math.Pow(Math.Max(z, Math.Max(ZMin, 1e-6)) / ZRef, 2 * Alpha); }

        public static readonly double[] EtaBh = { 0.5, 1, 2, 4, 6 };
        /// <summary>
        /// Six rows, each with one value per EtaBh column; the second column equals the DefaultEta
        /// values.
        /// </summary>
        public static readonly double[,] EtaTable = { { 0.93, 0.99, 1.0, 1.0, 1.0 },
            { 0.75, 0.81, 0.87, 0.9, 0.93 }, { 0.56, 0.65, 0.73, 0.78, 0.83 },
            { 0.38, 0.48, 0.59, 0.65, 0.72 }, { 0.19, 0.32, 0.44, 0.52, 0.61 },
            { 0.0, 0.15, 0.3, 0.4, 0.5 } };

        public static List<WindIceRow> DefaultFlatCf()
        { return new[] { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6 }.Select(p => new WindIceRow(p, 1.4)).ToList(); }
        public static List<WindIceRow> DefaultEta()
        { return new List<WindIceRow> { new WindIceRow(0.1, .99), new WindIceRow(0.2, .81),
            new WindIceRow(0.3, .65), new WindIceRow(0.4, .48), new WindIceRow(0.5, .32),
            new WindIceRow(0.6, .15) }; }

        public double BaseQ
        { get { if (UseVelocity) return 0.5 * AirDensity * V * V; return Q0; } }
        /// <summary>
        /// MemberwiseClone copies the fields, and both tables are rebuilt row by row, so edits to
        /// the clone's rows leave this instance unchanged.
        /// </summary>
        public TowerWindIceParams Clone()
        {
            TowerWindIceParams c = (TowerWindIceParams)MemberwiseClone();
            c.FlatCf = FlatCf.Select(r => new WindIceRow(r.Phi, r.Value)).ToList();
            c.Eta = Eta.Select(r => new WindIceRow(r.Phi, r.Value)).ToList();
            return c;
        }

        /// <summary>
        /// Ice thickness at height z: constant when IceExponent is 0, otherwise a power law with
        /// the same height floor as Q; exponent 0.5 at z=40 gives twice IceThickness.
        /// </summary>
        public double T(double z)
        {
            if (IceExponent != 0)
                return IceThickness * Math.Pow(
                    Math.Max(z, Math.Max(ZMin, 1e-6)) / ZRef, IceExponent);
            return IceThickness;
        }

        public List<string> Validate()
        {
            // An empty list means every checked setting is valid; each code names one failed
            // setting.
            var e = new List<string>();
            Func<double, bool> pos = v => v > 0 && !double.IsNaN(v) && !double.IsInfinity(v);
            Func<double, bool> nn = v => v >= 0 && !double.IsNaN(v) && !double.IsInfinity(v);
            if (UseVelocity ? (!pos(V) || !pos(AirDensity)) : !pos(Q0)) e.Add("q0");
            if (!nn(Alpha) || Alpha > 1) e.Add("alpha");
            if (!pos(ZRef)) e.Add("zref");
            if (!pos(KRef)) e.Add("kref");
            if (!nn(ZMin)) e.Add("zmin");
            if (!pos(Gust)) e.Add("gust");
            if (!pos(RoundFactor)) e.Add("round");
            if (!pos(K0) || !pos(K45) || !pos(K90)) e.Add("ktheta");
            if (!pos(DefaultWidth)) e.Add("width");
            if (!nn(IceThickness) || IceThickness > .5) e.Add("t");
            if (!pos(IceDensity)) e.Add("iceDensity");
            if (double.IsNaN(IceExponent) || Math.Abs(IceExponent) > 2) e.Add("iceExp");
            if (!nn(WindIceFactor)) e.Add("windIce");
            if (FlatCf == null || FlatCf.Count == 0 ||
                FlatCf.Any(r => r == null || !nn(r.Phi) || r.Phi > 1 || !pos(r.Value))) e.Add("cf");
            if (Eta == null || Eta.Count == 0
                || Eta.Any(r => r == null || !nn(r.Phi) || r.Phi > 1 || !nn(r.Value) || r.Value > 1))
                e.Add("eta");
            if (IsSp20())
            {
                if (double.IsNaN(Sp20.W0(Sp20Zone))) e.Add("zone");
                if (Sp20.TerrainIndex(Sp20Terrain) < 0) e.Add("terrain");
                if (double.IsNaN(Sp20.IceB(Sp20IceRegion))) e.Add("iceRegion");
                if (!pos(F1)) e.Add("f1");
                // The negated comparisons also reject NaN, which fails every comparison.
                if (!(Delta >= .15) || !(Delta <= .3)) e.Add("delta");
                if (!(Xi >= 1) || double.IsInfinity(Xi)) e.Add("xi");
                if (!pos(K1_0) || !pos(K1_45) || !pos(K1_90)) e.Add("k1");
                if (!pos(CxPipe)) e.Add("cxPipe");
                if (!nn(IceKhExp) || IceKhExp > .05) e.Add("iceKh");
                // Only the exact values 1 and 1000 pass.
                if (W0Unit != 1.0 && W0Unit != 1000.0) e.Add("w0Unit");
                if (!nn(PsiWindIce) || PsiWindIce > 1) e.Add("psi");
                if (!pos(Mu2) || Mu2 > 1) e.Add("mu2");
                if (!pos(GammaWind) || !pos(GammaIce) || !pos(GammaDead)
                    || !pos(GammaEquip) || !pos(GammaDeadMin)) e.Add("gamma");
            }
            return e;
        }
    }

    /// <summary>Строка расчёта по панели.</summary>
    public sealed class WindIcePanelRow
    {
        public int Panel; public double Z0, Z1, Zm, Ak, SumAi;
        public double Phi, Cf, Eta, K, Q;
        public double T, F, Kz, Zeta, Nu, Wm, Wg;
        public bool Sp20; public int Nodes;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Case = "";
    }
}
