using System;
using System.Collections.Generic;

namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>
    /// Построение контуров сечений (локальная плоскость YZ, мм... на деле метры).
    /// </summary>
    public static class SectionProfileBuilder
    {
        /// <summary>Двутавр 2D по ширине bf и высоте h.</summary>
        public static List<Vec2> BuildI(double bf, double h, double tf, double tw)
        {
            // Defaults apply one at a time, and tf and tw are derived after bf and h are settled.
            // With h missing, h becomes 0.3 and tf becomes max(0.008, 0.3*0.06) = 0.018.
            if (bf < 1e-6) bf = 150e-3;
            if (h < 1e-6) h = 300e-3;
            if (tf < 1e-6) tf = Math.Max(8e-3, h * 0.06);
            if (tw < 1e-6) tw = Math.Max(6e-3, bf * 0.06);
            var hw = tw * 0.5;
            // Twelve vertices run anticlockwise from the bottom-left flange corner and step in to
            // the web half-width hw at the inner flange faces. The outline is symmetric about both
            // axes.
            return new List<Vec2>
            {
                new Vec2(-bf*0.5, -h*0.5), new Vec2(bf*0.5, -h*0.5), new Vec2(bf*0.5, -h*0.5+tf),
                new Vec2(hw, -h*0.5+tf), new Vec2(hw, h*0.5-tf), new Vec2(bf*0.5, h*0.5-tf),
                new Vec2(bf*0.5, h*0.5), new Vec2(-bf*0.5, h*0.5), new Vec2(-bf*0.5, h*0.5-tf),
                new Vec2(-hw, h*0.5-tf), new Vec2(-hw, -h*0.5+tf), new Vec2(-bf*0.5, -h*0.5+tf),
            };
        }

        /// <summary>Прямоугольник/короб — 4 угла ШxВ.</summary>
        public static List<Vec2> BuildRect(double w, double h)
        {
            if (w < 1e-6) w = 100e-3;
            if (h < 1e-6) h = 100e-3;
            return new List<Vec2>
            {
                new Vec2(-w*0.5,-h*0.5), new Vec2(w*0.5,-h*0.5), new Vec2(w*0.5,h*0.5), new Vec2(-w*0.5,h*0.5),
            };
        }

        /// <summary>Уголок: полки b (ширина) и h (высота). Толщина t. Без вращения — только форма.</summary>
        public static List<Vec2> BuildAngle(double b, double h, double t)
        {
            // The raw outline puts the heel at (0,0), with leg b along +Y and leg h along +Z, both
            // of thickness t.
            if (b < 1e-6) b = 80e-3;
            if (h < 1e-6) h = 80e-3;
            if (t < 1e-6) t = 8e-3;
            var p = new List<Vec2>
            {
                new Vec2(0, 0), new Vec2(b, 0), new Vec2(b, t),
                new Vec2(t, t), new Vec2(t, h), new Vec2(0, h),
            };
            // Center shifts by the mean of the six vertices, not by the area centroid. For b = h =
            // 0.08 and t = 0.008 the vertex sums are 0.176 on each axis, so both coordinates drop
            // by about 0.0293.
            return Center(p);
        }

        /// <summary>Swap B and H angle profile.</summary>
        public static List<Vec2> SwapAngleProfile(double b, double h, double t)
        {
            return BuildAngle(h, b, t);
        }

        /// <summary>Відзеркалення профілю кутка (YZ): y→−y.</summary>
        public static List<Vec2> MirrorAngleProfile(IList<Vec2> poly)
        {
            if (poly == null || poly.Count == 0)
                return new List<Vec2>();
            // Returns a new list. Negating Y with the vertex order kept turns the winding
            // clockwise.
            var res = new List<Vec2>(poly.Count);
            for (int i = 0; i < poly.Count; i++)
                res.Add(new Vec2(-poly[i].Y, poly[i].Z));
            return res;
        }

        /// <summary>Имя уголка L HхBхT в мм (из габаритов width×depth).</summary>
        public static string AngleSectionNameMm(double depthM, double widthM, double thicknessM)
        {
            // Sizes are metres, made positive, rounded to whole millimetres and held at 1 or more,
            // with depth first: 0.075, 0.05 and 0.006 give "L75x50x6".
            int H = (int)Math.Round(Math.Abs(depthM) * 1000);
            int B = (int)Math.Round(Math.Abs(widthM) * 1000);
            int T = (int)Math.Round(Math.Abs(thicknessM) * 1000);
            if (H < 1) H = 1;
            if (B < 1) B = 1;
            if (T < 1) T = 1;
            return "L" + H + "x" + B + "x" + T;
        }

        /// <summary>Круг с разбиением n точек.</summary>
        public static List<Vec2> BuildCircle(double od, int n = 48)
        {
            if (od < 1e-6) od = 100e-3;
            var p = new List<Vec2>();
            // Points start on +Y and advance anticlockwise by 2π/n; an n of zero or less gives an
            // empty list.
            for (int i = 0; i < n; i++)
            {
                double a = i * (2 * Math.PI / n);
                p.Add(new Vec2(0.5 * od * Math.Cos(a), 0.5 * od * Math.Sin(a)));
            }
            return p;
        }

        public static List<Vec2> FromDesignation(string designation, double width, double depth, double tf, double tw, double od)
        {
            var d = (designation ?? "").Trim().ToUpperInvariant();
            if (IsAngleDesignation(d))
                return BuildAngle(width, depth, tf > 1e-6 ? tf : tw);
            if (IsPipeDesignation(d, od, width, depth))
                return BuildCircle(od > 1e-6 ? od : Math.Max(depth, width));
            if (d == "B" || d == "R" || d == "BOX") return BuildRect(width, depth);
            // A channel is drawn as a solid rectangle at least three web thicknesses wide.
            if (d == "C" || d == "U" || d == "2C") return BuildRect(Math.Max(width, tw * 3), depth);
            return BuildI(width, depth, tf, tw);
        }

        /// <summary>True only for real angle profiles. Pipe/box/channel must NOT look like angle.</summary>
        public static bool IsAngleDesignation(string d)
        {
            if (string.IsNullOrEmpty(d)) return false;
            d = d.Trim().ToUpperInvariant();
            if (d == "L" || d == "2L" || d == "ANGLE" || d == "UA") return true;
            if (d.StartsWith("L1") || d.StartsWith("L2") || d.StartsWith("L3") || d.StartsWith("L4")) return true;
            // A leading L counts only when a digit, X or one of the two escaped characters follows
            // it, which keeps other words that start with L out.
            if (d.Length >= 2 && d[0] == 'L' && (char.IsDigit(d[1]) || d[1] == 'X' || d[1] == '\u00D7' || d[1] == '\u0425'))
                return true;
            if (d.Contains("ANGLE") || d.Contains("UGOL")) return true;
            if (d.IndexOf("УГОЛ", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>Round tube / pipe profile.</summary>
        public static bool IsPipeDesignation(string d, double od, double width, double depth)
        {
            if (string.IsNullOrEmpty(d)) d = "";
            d = d.Trim().ToUpperInvariant();
            if (IsAngleDesignation(d)) return false;
            if (d == "P" || d == "CR" || d == "PIPE" || d == "CHS" || d == "O") return true;
            if (d.Contains("PIPE") || d.Contains("ROUND") || d.Contains("CIRC")) return true;
            // With no telling name, an empty or GENERAL designation is still a pipe when od is
            // within 15% of the larger of width and depth. od 0.1 with width 0.1 passes; od 0.2
            // gives a ratio of 1.0 and fails.
            if (od > 1e-6 && (d.Length == 0 || d == "GENERAL"))
            {
                double maxD = Math.Max(width, depth);
                if (maxD < 1e-9) return true;
                return Math.Abs(od - maxD) / maxD < 0.15;
            }
            return false;
        }

        /// <summary>
        /// Changes the list in place and returns the same instance. It divides by the count, so the
        /// list must not be empty.
        /// </summary>
        private static List<Vec2> Center(List<Vec2> poly)
        {
            double cy = 0, cz = 0;
            foreach (var v in poly) { cy += v.Y; cz += v.Z; }
            cy /= poly.Count; cz /= poly.Count;
            for (int i = 0; i < poly.Count; i++)
                poly[i] = new Vec2(poly[i].Y - cy, poly[i].Z - cz);
            return poly;
        }
    }
}
