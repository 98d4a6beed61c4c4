/*
 * Generates a free-standing pole. Build places a column of axis nodes at station heights and joins
 * them with pole members, each tagged with its segment. It then adds a ring and radial arms for
 * each valid platform, and one section request per segment. The diameter, thickness and section
 * lookups feed both the member sections and those requests. MonoSegments gets one entry per member
 * added here, in order: the segment index for pole members and -1 for platform members.
 * KeepPlatformLook takes a per-member swap flag array and resets the rotation of swapped ring and
 * arm members only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using DRADEREX.AddIns.Tower.Shared;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>Free-standing monopole builder: one axis node per station height, pole
    /// members between stations, ring platforms with named mounts (MP_P#_letter) and one
    /// section request per pole segment.</summary>
    public static class MonopoleBuilder
    {
        /// <summary>
        /// Build rejects a Segments count above MaxSegments and a MaxMemberLength below
        /// MinMemberLength.
        /// </summary>
        public const int MaxSegments = 50, MaxPlatforms = 20;
        public const double MinMemberLength = 0.1, SlenderDt = 120, SlenderPole = 60;

        /// <summary>
        /// Platform and mount indices are zero-based, and the platform number is shown one-based:
        /// MountName(0, 2) gives "MP_P1_C".
        /// </summary>
        public static string MountName(int platform, int mount) =>
            "MP_P" + (platform + 1).ToString(CultureInfo.InvariantCulture) + "_" + Letter(mount);

        /// <summary>
        /// Indices 0 to 25 map to A to Z; from 26 on the result is "M" plus the one-based number,
        /// so 26 gives "M27".
        /// </summary>
        private static string Letter(int k)
            => k < 26 ? ((char)('A' + k)).ToString() : "M" + (k + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Zero means round; any shape other than the two polygons counts as round.
        /// </summary>
        public static int Sides(PoleShape s) => s == PoleShape.Polygon16 ? 16
                                             : s == PoleShape.Polygon12 ? 12 : 0;

        /// <summary>Equivalent diameter of a polygonal pole: the mean of the across-flats
        /// width d and the corner-to-corner diameter; a round pole keeps d.</summary>
        public static double EquivalentDiameter(PoleShape s, double d)
        {
            int n = Sides(s);
            // The corner-to-corner diameter of an n-sided polygon is d / cos(pi/n). For 12 sides
            // and d = 1 that is about 1.0353, so the mean is about 1.0176.
            return n > 0 ? d * (1 + 1 / Math.Cos(Math.PI / n)) / 2 : d;
        }

        /// <summary>
        /// Linear taper with z/Height clamped to 0..1: base 1.2, top 0.6, Height 30 and z = 15 give
        /// 0.9.
        /// </summary>
        public static double DiameterAt(MonopoleParameters m, double z)
            => m.BaseDiameter + (m.TopDiameter - m.BaseDiameter) * Math.Max(0, Math.Min(1, z / m.Height));

        public static double ThicknessOf(MonopoleParameters m, int s)
        {
            // A missing entry, an index past the list, or a thickness that is not positive all
            // fall back to DefaultThickness.
            var d = m.SegmentData != null && s < m.SegmentData.Count ? m.SegmentData[s] : null;
            return d != null && d.Thickness > 0 ? d.Thickness : m.DefaultThickness;
        }

        /// <summary>Operative section of a pole segment: per-section pick, then the type
        /// default, then the tower-wide main chord section.</summary>
        public static int SectionOf(TowerParameters p, int s)
        {
            var m = p.Monopole;
            var d = m.SegmentData != null && s < m.SegmentData.Count ? m.SegmentData[s] : null;
            if (d != null && d.Section > 0) return d.Section;
            return m.SectionPole > 0 ? m.SectionPole : p.SectionMainChord;
        }

        /// <summary>
        /// Metres to millimetres with at most one decimal: 0.0125 gives "12.5" and 0.3 gives "300".
        /// </summary>
        private static string Mm(double v)
            => (Math.Round(v * 1000, 1)).ToString("0.#", CultureInfo.InvariantCulture);

        public static TowerGeometry Build(TowerParameters p)
        {
            var m = p.Monopole ?? throw new ArgumentException("Monopole inputs are missing.");
            // The negated comparisons also reject NaN heights and member lengths.
            if (!(m.Height > 0) || !(m.MaxMemberLength >= MinMemberLength)
                || m.Segments < 1 || m.Segments > MaxSegments)
                throw new ArgumentException("Invalid monopole inputs.");
            var geo = new TowerGeometry();
            double H = m.Height;
            int segs = m.Segments;

            // Stations: uniform splits of each pole segment; platform heights join the grid.
            var zs = new List<double>();
            for (int s = 0; s < segs; s++)
            {
                double a = H * s / segs, b = H * (s + 1) / segs;
                // Each segment is cut into the fewest equal parts no longer than MaxMemberLength.
                // The 1e-9 stops an exact multiple from gaining an extra part. With H = 30, three
                // segments and a limit of 4, each span is 10, giving 3 parts at 0, 3.33 and 6.67.
                int parts = Math.Max(1, (int)Math.Ceiling((b - a) / m.MaxMemberLength - 1e-9));
                for (int k = 0; k < parts; k++) zs.Add(a + (b - a) * k / parts);
            }
            // Each segment adds only its lower end, so the top station is added here.
            zs.Add(H);
            foreach (var pl in (m.Platforms ?? new List<MonopolePlatform>()).Where(x => x != null))
                if (pl.Height > 1e-9 && pl.Height <= H + 1e-9) zs.Add(Math.Min(H, pl.Height));
            // Stations within 1e-6 of the last kept one are dropped. This way a platform on an
            // existing station makes no zero-length member.
            zs.Sort();
            var zv = new List<double>();
            foreach (double z in zs)
                if (zv.Count == 0 || z - zv[zv.Count - 1] > 1e-6) zv.Add(z);
            var col = zv.Select(z => geo.AddNode(0, 0, Math.Round(z, 9))).ToList();

            var segmentOfMember = new List<int>();
            for (int i = 0; i + 1 < zv.Count; i++)
            {
                double zm = (zv[i] + zv[i + 1]) / 2;
                // The segment comes from the member midpoint, and Min keeps the top member in
                // range. A member from 9.5 to 10 with H = 30 and three segments has midpoint 9.75,
                // so it falls in segment 0.
                int s = Math.Min(segs - 1, (int)Math.Floor(zm / (H / segs)));
                geo.AddMember(col[i], col[i + 1], SectionOf(p, s),
                              0, MemberKind.MonoPole, -1);
                segmentOfMember.Add(s);
            }

            for (int pi = 0; pi < (m.Platforms ?? new List<MonopolePlatform>()).Count; pi++)
            {
                var pl = m.Platforms[pi];
                // The height test matches the station filter, so FindIndex always finds a merged
                // station within 1e-6 for the ring.
                if (pl == null || !(pl.Height > 1e-9) || pl.Height > H + 1e-9 || !(pl.Radius > 0)) continue;
                double z = Math.Min(H, pl.Height);
                int ring = col[zv.FindIndex(q => Math.Abs(q - z) <= 1e-6)];
                int sec = pl.Section > 0 ? pl.Section : p.SectionAdditional;
                int mounts = pl.Kind == PlatformKind.Triangle ? 3 : Math.Max(3, Math.Min(12, pl.Mounts));
                // Non-triangular rings get at least twelve sides; mounts sit on every per-th ring node.
                int per = pl.Kind == PlatformKind.Triangle ? 1 : (int)Math.Ceiling(12.0 / mounts);
                int sides = mounts * per;
                double o = pl.Orientation * Math.PI / 180;
                var nodes = new List<int>();
                for (int k = 0; k < sides; k++)
                {
                    // The first ring node lies at Orientation degrees, measured from +X toward +Y.
                    double a = o + 2 * Math.PI * k / sides;
                    nodes.Add(geo.AddNode(Math.Round(pl.Radius * Math.Cos(a), 9),
                                          Math.Round(pl.Radius * Math.Sin(a), 9), Math.Round(z, 9)));
                }
                for (int k = 0; k < sides; k++)
                {
                    // The modulo closes the ring from the last node back to the first.
                    geo.AddMember(nodes[k], nodes[(k + 1) % sides], sec, 0,
                                  MemberKind.MonoPlatformRing, -1);
                    segmentOfMember.Add(-1);
                }
                for (int k = 0; k < mounts; k++)
                {
                    // Arms run radially from the axis node at platform height to each mount node.
                    geo.AddMember(ring, nodes[k * per], sec, 0, MemberKind.MonoPlatformArm, -1);
                    segmentOfMember.Add(-1);
                    geo.NamedNodes.Add(new KeyValuePair<string, int>(MountName(pi, k), nodes[k * per]));
                }
            }
            geo.MonoSegments = segmentOfMember;

            geo.MonoSections = new List<MonoSectionRequest>();
            int side = Sides(m.Shape);
            for (int s = 0; s < segs; s++)
            {
                // Each request is sized at the segment's mid-height, using the polygon-equivalent
                // diameter.
                double d = EquivalentDiameter(m.Shape, DiameterAt(m, H * (s + 0.5) / segs));
                double t = ThicknessOf(m, s);
                var d2 = m.SegmentData != null && s < m.SegmentData.Count ? m.SegmentData[s] : null;
                // Explicit is set when the segment has its own section or AutoSections is off. A
                // round pole with d 0.5 and t 0.01 is named "MONO P D500x10"; a 16-sided one gets
                // "PG16".
                geo.MonoSections.Add(new MonoSectionRequest
                {
                    Segment = s, Diameter = d, Thickness = t,
                    Explicit = (d2 != null && d2.Section > 0) || !m.AutoSections,
                    Name = "MONO " + (side == 0 ? "P" : "PG" + side.ToString(CultureInfo.InvariantCulture))
                           + " D" + Mm(d) + "x" + Mm(t),
                });
            }
            return geo;
        }

        /// <summary>Recomputes the rotation of swapped platform ring and arm members so that
        /// their angle profile keeps the same look after the end swap.</summary>
        internal static void KeepPlatformLook(TowerGeometry geo, bool[] swapped)
        {
            // One fixed angle profile of 0.080 × 0.080 × 0.008 is used for every member, whatever
            // its section.
            var profile = SectionProfileBuilder.BuildAngle(0.080, 0.080, 0.008);
            for (int k = 0; k < geo.Members.Count; k++)
            {
                var m = geo.Members[k];
                // swapped is indexed by member index and must cover every member.
                if (!swapped[k]) continue;
                if (m.Kind == MemberKind.MonoPlatformRing || m.Kind == MemberKind.MonoPlatformArm)
                {
                    var a = geo.Nodes[m.NodeI]; var b = geo.Nodes[m.NodeJ];
                    double residual;
                    // The residual is discarded; only the new angle is applied.
                    double beta = TowerAngles.SameLookAfterSwap(new Vec3(a.X, a.Y, a.Z),
                        new Vec3(b.X, b.Y, b.Z), m.RotateAngle, profile, out residual);
                    geo.SetRotation(k, beta);
                }
            }
        }
    }
}
