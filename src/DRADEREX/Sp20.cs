/*
 * Looks up zone, terrain and ice-region values by name and interpolates the tables to give wind
 * pressure, height factors, a correlation factor, a frequency limit and member ice loads. Every
 * curve goes through Lin, which clamps outside the table. Heights below 10 blend the two
 * low-height rows, and heights from 10 up follow power laws.
 */
using System;

namespace DRADEREX.AddIns.Tower.Draderex
{
    // Wind and ice tables of SP 20.13330.2016.
    public static class Sp20
    {
        public const double IceRho = 0.9;

        /// <summary>
        /// Zones, Terrains and IceRegions are matched by position to W0kPa, the terrain arrays and
        /// IceBmm, so entries must stay in the same order.
        /// </summary>
        public static readonly string[] Zones = { "Ia", "I", "II", "III", "IV", "V", "VI", "VII" };
        static readonly double[] W0kPa = { 0.17, 0.23, 0.3, 0.38, 0.48, 0.6, 0.73, 0.85 };
        public static readonly string[] Terrains = { "A", "B", "C" };
        public static readonly double[] Alpha = { 0.15, 0.2, 0.25 };
        public static readonly double[] K10 = { 1.0, 0.65, 0.4 };
        public static readonly double[] Zeta10 = { 0.76, 1.06, 1.78 };
        /// <summary>
        /// KLow and ZetaLow hold one row per terrain, with values at the two Zt heights 5 and 10;
        /// Row reads them for heights below 10.
        /// </summary>
        static readonly double[] Zt = { 5.0, 10.0 };
        static readonly double[,] KLow = { { 0.75, 1.0 }, { 0.5, 0.65 }, { 0.4, 0.4 } };
        static readonly double[,] ZetaLow = { { 0.85, 0.76 }, { 1.22, 1.06 }, { 1.78, 1.78 } };
        public static readonly string[] IceRegions = { "I", "II", "III", "IV", "V" };
        static readonly double[] IceBmm = { 3.0, 5.0, 10.0, 15.0, 20.0 };
        static readonly double[] IceH = { 5.0, 10.0, 20.0, 30.0, 50.0, 70.0, 100.0 };
        static readonly double[] IceKt = { 0.8, 1.0, 1.2, 1.4, 1.6, 1.8, 2.0 };
        static readonly double[] Mu1D = { 5.0, 10.0, 20.0, 30.0, 50.0, 70.0 };
        static readonly double[] Mu1V = { 1.1, 1.0, 0.9, 0.8, 0.7, 0.6 };
        static readonly double[] NuRho = { 0.1, 5.0, 10.0, 20.0, 40.0, 80.0, 160.0 };
        static readonly double[] NuChi = { 5.0, 10.0, 20.0, 40.0, 80.0, 160.0, 350.0 };
        static readonly double[,] NuT =
        {
            { 0.95, 0.92, 0.88, 0.83, 0.76, 0.67, 0.56 },
            { 0.89, 0.87, 0.84, 0.8, 0.73, 0.65, 0.54 },
            { 0.85, 0.84, 0.81, 0.77, 0.71, 0.64, 0.53 },
            { 0.8, 0.78, 0.76, 0.73, 0.68, 0.61, 0.51 },
            { 0.72, 0.72, 0.7, 0.67, 0.63, 0.57, 0.48 },
            { 0.63, 0.63, 0.61, 0.59, 0.56, 0.51, 0.44 },
            { 0.53, 0.53, 0.52, 0.5, 0.47, 0.44, 0.38 }
        };
        static readonly double[] TgDelta = { 0.15, 0.22, 0.3 };
        static readonly double[] TgV = { 0.0077, 0.014, 0.023 };

        /// <summary>
        /// Returns the position of v, trimmed and compared case-insensitively, or -1 when v is null
        /// or absent; e.g. " ii " gives 2 in Zones.
        /// </summary>
        static int Idx(string[] a, string v)
        {
            if (v == null) return -1;
            return Array.FindIndex(a, x => string.Equals(x, v.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static int TerrainIndex(string t) { return Idx(Terrains, t); }
        public static int IceRegionIndex(string r) { return Idx(IceRegions, r); }

        public static double W0(string zone)
        {
            int i = Idx(Zones, zone);
            // Unknown zones give NaN rather than throwing, so a bad name carries NaN into every
            // product that uses it.
            return i >= 0 ? W0kPa[i] : double.NaN;
        }

        public static double IceB(string region)
        {
            int i = IceRegionIndex(region);
            return i >= 0 ? IceBmm[i] : double.NaN;
        }

        /// <summary>
        /// Piecewise linear interpolation over ascending x, clamped to the first and last y outside
        /// the range; e.g. x={5,10}, y={0.75,1.0}, v=7.5 gives 0.875.
        /// </summary>
        public static double Lin(double[] x, double[] y, double v)
        {
            if (v <= x[0]) return y[0];
            for (int i = 1; i < x.Length; i++)
                if (v <= x[i]) return y[i - 1] + (v - x[i - 1]) / (x[i] - x[i - 1]) * (y[i] - y[i - 1]);
            return y[y.Length - 1];
        }

        static double Row(double[,] t, int r, double z)
        {
            return Lin(Zt, new[] { t[r, 0], t[r, 1] }, z);
        }

        public static double K(double z, int t)
        {
            // Below 10 it interpolates KLow; otherwise it is K10 times (z/10)^(2·alpha), so
            // terrain 0 at z=20 gives 1.0·2^0.3 ≈ 1.231.
            return z < 10 ? Row(KLow, t, z) : K10[t] * Math.Pow(z / 10, 2 * Alpha[t]);
        }

        public static double Zeta(double z, int t)
        {
            // Same split as K with exponent -alpha, so zeta falls with height: terrain 0 at z=20
            // gives 0.76·2^-0.15 ≈ 0.685.
            return z < 10 ? Row(ZetaLow, t, z) : Zeta10[t] * Math.Pow(z / 10, -Alpha[t]);
        }

        /// <summary>
        /// Interpolates each rho row along chi first, then interpolates those results along rho,
        /// giving bilinear interpolation clamped at the table edges.
        /// </summary>
        public static double Nu(double rho, double chi)
        {
            double[] byRho = new double[NuRho.Length];
            for (int i = 0; i < NuRho.Length; i++)
            {
                double[] row = new double[NuChi.Length];
                for (int j = 0; j < row.Length; j++) row[j] = NuT[i, j];
                byRho[i] = Lin(NuChi, row, chi);
            }
            return Lin(NuRho, byRho, rho);
        }

        public static double TgLim(double delta) { return Lin(TgDelta, TgV, delta); }

        public static double Flim(double w0, double kz, double gammaF, double tgLim)
        {
            return Math.Sqrt(w0 * kz * gammaF) / (940 * tgLim);
        }

        /// <summary>
        /// Up to 100 the factor comes from the height table; above 100 it is exp(c·h), but never
        /// below 2.
        /// </summary>
        public static double IceK(double h, double c)
        {
            return h <= 100 ? Lin(IceH, IceKt, h) : Math.Max(2, Math.Exp(c * h));
        }

        public static double Mu1(double dMm) { return Lin(Mu1D, Mu1V, dMm); }

        /// <summary>
        /// Ice thickness b is bMm scaled by k and mu1, and the load is the ring area π·b·(d+b)
        /// times density, G and 0.001; e.g. d=50, bMm=10, k=1, mu1=0.7 gives b=7 and
        /// π·7·57·0.9·9.81·0.001 ≈ 11.07.
        /// </summary>
        public static double RoundIce(double dMm, double bMm, double k, double mu1)
        {
            double b = bMm * k * mu1;
            return Math.PI * b * (dMm + b) * IceRho * TowerWindIce.G * 0.001;
        }

        public static double FlatIce(double bMm, double k, double mu2)
        {
            return bMm * k * mu2 * IceRho * TowerWindIce.G;
        }

        public static double MemberIce(double widthM, bool round, bool horizontal, double bMm, double k, double mu2)
        {
            // Non-positive or NaN ice thickness or width gives no load.
            if (!(bMm > 0) || !(widthM > 0)) return 0;
            double dMm = widthM * 1000;
            // Round members up to 70 mm use the ring formula, and horizontal ones take their ice
            // thickness reduced by IceRho. Wider round members and all other sections use the flat
            // formula times the perimeter, π·width or 4·width.
            if (round && dMm <= 70) return RoundIce(dMm, horizontal ? IceRho * bMm : bMm, k, Mu1(dMm));
            return FlatIce(bMm, k, mu2) * (round ? Math.PI * widthM : 4 * widthM);
        }
    }
}
