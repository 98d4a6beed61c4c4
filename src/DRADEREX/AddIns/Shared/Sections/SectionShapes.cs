using System;
using System.Collections.Generic;
using System.Drawing;

namespace DRADEREX.AddIns.Shared.Sections
{
    /// <summary>
    /// Outline of a library section built from its dimensions, in the section's own units with
    /// Y up. The first loop is the outer edge; a hollow section adds its bore as a second loop,
    /// which an alternate fill leaves empty.
    /// </summary>
    public static class SectionShapes
    {
        private const int CircleSegments = 48;

        /// <summary>No loops for a null section, an unknown category or missing dimensions.</summary>
        public static List<PointF[]> Outline(LibrarySection s)
        {
            var loops = new List<PointF[]>();
            if (s == null) return loops;
            float d = (float)s.Depth, b = (float)s.Width, tf = (float)s.Tf, tw = (float)s.Tw;
            if (d <= 0 || b <= 0) return loops;
            switch (s.Category.ToUpperInvariant())
            {
                case "STEEL_ANGLE":
                case "STEEL_UNEQUAL_ANGLE":
                    // Heel at the origin: the vertical leg d with thickness tw, the horizontal
                    // leg b with thickness tf.
                    if (tf > 0 && tf < d && tw > 0 && tw < b)
                        loops.Add(new[] { P(0, 0), P(b, 0), P(b, tf), P(tw, tf), P(tw, d), P(0, d) });
                    break;
                case "STEEL_CHANNEL":
                    // Web on the left, flanges pointing right.
                    if (tf > 0 && 2 * tf < d && tw > 0 && tw < b)
                        loops.Add(new[] { P(0, 0), P(b, 0), P(b, tf), P(tw, tf), P(tw, d - tf), P(b, d - tf), P(b, d), P(0, d) });
                    break;
                case "STEEL_I_SECTION":
                    if (tf > 0 && 2 * tf < d && tw > 0 && tw < b)
                    {
                        float x = b / 2f, w = tw / 2f;
                        loops.Add(new[]
                        {
                            P(-x, 0), P(x, 0), P(x, tf), P(w, tf), P(w, d - tf), P(x, d - tf),
                            P(x, d), P(-x, d), P(-x, d - tf), P(-w, d - tf), P(-w, tf), P(-x, tf),
                        });
                    }
                    break;
                case "STEEL_PIPE":
                    // Depth is the outside diameter; the wall comes through Tw (TDES).
                    loops.Add(Circle(d / 2f));
                    if (tw > 0 && 2 * tw < d) loops.Add(Circle(d / 2f - tw));
                    break;
                case "STEEL_BOX":
                    loops.Add(Rect(0, 0, b, d));
                    if (tw > 0 && 2 * tw < b && 2 * tw < d) loops.Add(Rect(tw, tw, b - tw, d - tw));
                    break;
            }
            return loops;
        }

        private static PointF P(float x, float y)
        {
            return new PointF(x, y);
        }

        private static PointF[] Rect(float x0, float y0, float x1, float y1)
        {
            return new[] { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) };
        }

        private static PointF[] Circle(float r)
        {
            var pts = new PointF[CircleSegments];
            for (int i = 0; i < CircleSegments; i++)
            {
                double a = 2 * Math.PI * i / CircleSegments;
                pts[i] = P((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
            }
            return pts;
        }
    }
}
