using System;
using System.Collections.Generic;

namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>
    /// Legs of an angle outline, in profile coordinates (Y, Z): the heel corner, the unit
    /// direction and outer length of each leg, and the thickness.
    /// </summary>
    public sealed class AngleLegs
    {
        public Vec2 Heel;
        /// <summary>Leg A runs from the heel to the next outline vertex, leg B to the previous one.</summary>
        public Vec2 DirA, DirB;
        public double LenA, LenB;
        public double T;

        /// <summary>
        /// Reads the legs of a six-corner L outline (as SectionProfileBuilder.BuildAngle draws
        /// it, in either winding and from any start vertex). Returns null for any other outline.
        /// </summary>
        public static AngleLegs FromProfile(IList<Vec2> profile)
        {
            if (profile == null) return null;
            // Repeated points, such as a closing copy of the first vertex, are dropped.
            var p = new List<Vec2>(profile.Count);
            foreach (var v in profile)
                if (p.Count == 0 || Dist(p[p.Count - 1], v) > 1e-9) p.Add(v);
            if (p.Count > 1 && Dist(p[0], p[p.Count - 1]) <= 1e-9) p.RemoveAt(p.Count - 1);
            if (p.Count != 6) return null;

            double area = 0;
            for (int i = 0; i < 6; i++) area += p[i].Y * p[(i + 1) % 6].Z - p[(i + 1) % 6].Y * p[i].Z;
            if (Math.Abs(area) < 1e-12) return null;

            // An L has exactly one re-entrant corner, the inner corner of the legs; the heel is
            // the vertex opposite it.
            int inner = -1;
            for (int i = 0; i < 6; i++)
            {
                Vec2 a = p[(i + 5) % 6], b = p[i], c = p[(i + 1) % 6];
                double turn = (b.Y - a.Y) * (c.Z - b.Z) - (b.Z - a.Z) * (c.Y - b.Y);
                if (turn * area >= 0) continue;
                if (inner >= 0) return null;
                inner = i;
            }
            if (inner < 0) return null;

            int h = (inner + 3) % 6;
            Vec2 heel = p[h], tipA = p[(h + 1) % 6], tipB = p[(h + 5) % 6];
            double lenA = Dist(heel, tipA), lenB = Dist(heel, tipB);
            return new AngleLegs
            {
                Heel = heel,
                LenA = lenA,
                LenB = lenB,
                DirA = new Vec2((tipA.Y - heel.Y) / lenA, (tipA.Z - heel.Z) / lenA),
                DirB = new Vec2((tipB.Y - heel.Y) / lenB, (tipB.Z - heel.Z) / lenB),
                // Each leg ends in an edge as long as that leg is thick.
                T = 0.5 * (Dist(tipA, p[(h + 2) % 6]) + Dist(tipB, p[(h + 4) % 6])),
            };
        }

        private static double Dist(Vec2 a, Vec2 b)
        {
            double y = a.Y - b.Y, z = a.Z - b.Z;
            return Math.Sqrt(y * y + z * z);
        }
    }
}
