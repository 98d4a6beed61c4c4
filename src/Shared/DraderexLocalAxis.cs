using System;

namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>
    /// The host's frame conventions: the node order of a line and the local axes of a frame.
    /// </summary>
    public static class DraderexLocalAxis
    {
        /// <summary>Coordinates closer than this count as equal when ordering the ends.</summary>
        private const double Tol = 1e-6;

        /// <summary>
        /// True when the line (x1, y1, z1)-(x2, y2, z2) must be reversed to follow the host's
        /// node order: the first end is the lower one; at equal height the one with the smaller
        /// X, then the smaller Y.
        /// </summary>
        public static bool NeedsSwap(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            if (Math.Abs(z1 - z2) > Tol) return z1 > z2;
            if (Math.Abs(x1 - x2) > Tol) return x1 > x2;
            if (Math.Abs(y1 - y2) > Tol) return y1 > y2;
            return false;
        }

        /// <summary>
        /// Local axes of the frame from end 1 to end 2: e1 along the frame; e2 in the vertical
        /// plane through e1 and pointing up, or along +X when the frame is vertical; e3 = e1 × e2.
        /// The rotate angle then turns e2 and e3 about e1 (right hand). scale2 and scale3
        /// multiply e2 and e3 (1 keeps unit axes, -1 reverses one). False for a zero-length frame.
        /// </summary>
        public static bool LocalAxes(double x1, double y1, double z1, double x2, double y2, double z2,
            double rotateAngleDeg, double scale2, double scale3, out Vec3 e1, out Vec3 e2, out Vec3 e3)
        {
            e1 = new Vec3(x2 - x1, y2 - y1, z2 - z1);
            e2 = e3 = new Vec3(0, 0, 0);
            double len = e1.Length();
            if (len < 1e-12) return false;
            e1 = e1 * (1.0 / len);

            // The frame counts as vertical when the sine of its angle to Z is below 1e-3.
            double horizontal = Math.Sqrt(e1.X * e1.X + e1.Y * e1.Y);
            Vec3 up = new Vec3(0, 0, 1);
            Vec3 b2 = horizontal < 1e-3 ? new Vec3(1, 0, 0) : (up - e1 * Vec3.Dot(up, e1)).Normalized();
            Vec3 b3 = Vec3.Cross(e1, b2);

            double a = rotateAngleDeg * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
            e2 = (b2 * c + b3 * s) * scale2;
            e3 = (b3 * c - b2 * s) * scale3;
            return true;
        }
    }
}
