using System;

namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>Point or direction in model space.</summary>
    public struct Vec3
    {
        public readonly double X, Y, Z;

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vec3 operator *(Vec3 a, double s) { return new Vec3(a.X * s, a.Y * s, a.Z * s); }

        public static double Dot(Vec3 a, Vec3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        public static Vec3 Cross(Vec3 a, Vec3 b)
        {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public double Length() { return Math.Sqrt(X * X + Y * Y + Z * Z); }

        /// <summary>
        /// Unit vector of the same direction. A zero vector stays zero, so callers can test the
        /// length of the result instead of meeting NaN.
        /// </summary>
        public Vec3 Normalized()
        {
            double l = Length();
            return l < 1e-12 ? new Vec3(0, 0, 0) : this * (1.0 / l);
        }
    }

    /// <summary>Point of a cross-section outline in the member's local profile plane (Y, Z).</summary>
    public struct Vec2
    {
        public readonly double Y, Z;

        public Vec2(double y, double z) { Y = y; Z = z; }
    }
}
