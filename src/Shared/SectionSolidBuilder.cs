/*
 * Turns 2D section outlines into MeshFace lists for drawing. ExtrudeMember sweeps a profile along
 * a member, and BuildGusset makes a square plate at a joint. ExtrudeMember places each profile
 * vertex through DraderexFrameSolidOrientation, builds two side triangles per profile edge with
 * AddTriOutward, and closes both ends with AddCappedEnd, which splits the end ring with EarClip.
 * FaceNormal gives every normal. Side and cap triangles swap vertex order when needed so that they
 * face out of the solid.
 */
using System;
using System.Collections.Generic;

namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>
    /// Видавлювання профілю перерізу в 3D-грані стержнів і фасонок.
    /// Одним ExtrudeMember: профіль у локальній (N2,N3), ребра всюди вздовж Axis.
    /// </summary>
    public static class SectionSolidBuilder
    {
        /// <summary>
        /// Returns an empty list for fewer than three profile points or a near-zero length. The
        /// solid always spans origin to origin + axis*length. jointIsI only swaps the end order
        /// passed to the orientation calls, so it can affect only the offsets those calls return.
        /// </summary>
        public static List<MeshFace> ExtrudeMember(Vec3 origin, Vec3 direction, double length,
            List<Vec2> profile, int argb, double rotateAngleDeg = 0.0, bool jointIsI = true, string designation = null)
        {
            var faces = new List<MeshFace>();
            if (profile == null || profile.Count < 3 || length < 1e-9) return faces;

            var axis = direction.Normalized();
            bool isAngle = SectionProfileBuilder.IsAngleDesignation(designation);
            double deg = DraderexFrameSolidOrientation.ToDisplayRotateDeg(rotateAngleDeg);
            Vec3 p0, p1;
            if (jointIsI) { p0 = origin; p1 = origin + axis * length; }
            else { p1 = origin; p0 = origin + axis * length; }

            Vec3 n2, n3;
            DraderexFrameSolidOrientation.BuildAxes(p0.X, p0.Y, p0.Z, p1.X, p1.Y, p1.Z, deg, isAngle, out n2, out n3);

            int m = profile.Count;
            var pA = new Vec3[m];
            var pB = new Vec3[m];
            // Each profile point gets the same offset at both ends, so pA and pB are congruent
            // rings, and each side is a planar quad split into two triangles.
            for (int i = 0; i < m; i++)
            {
                var off = DraderexFrameSolidOrientation.SectionOffsetAsGiven(p0.X, p0.Y, p0.Z, p1.X, p1.Y, p1.Z,
                    deg, profile[i].Y, profile[i].Z, isAngle);
                pA[i] = origin + off;
                pB[i] = origin + axis * length + off;
            }

            // Each profile edge gets two triangles, so m points give 2m side faces. The ring's
            // Newell normal carries the profile's winding, so edge × normal points out of the
            // material on every edge, the inner legs of a concave profile such as an angle too.
            // Each face is turned away from a point that lies inside along that direction.
            var ring = new MeshFace();
            ring.V.AddRange(pA);
            Vec3 ringNormal = FaceNormal(ring);
            for (int i = 0; i < m; i++)
            {
                int j = (i + 1) % m;
                // The inside point is the middle of the quad diagonal pA[i]–pB[j], moved against
                // edge × normal, so both triangles of a side are judged against one point.
                Vec3 inside = (pA[i] + pB[j]) * 0.5 - Vec3.Cross(pA[j] - pA[i], ringNormal);
                AddTriOutward(faces, pA[i], pA[j], pB[j], argb, inside);
                AddTriOutward(faces, pA[i], pB[j], pB[i], argb, inside);
            }
            int capArgb = Darken(argb, 0.88);
            // The start cap faces back along the axis and the far cap forward; these vectors serve
            // only as flip hints.
            AddCappedEnd(faces, pA, axis * -1.0, capArgb);
            AddCappedEnd(faces, pB, axis, capArgb);
            return faces;
        }

        /// <summary>
        /// Orients each ear-clipped triangle by the sign of its normal against outwardHint,
        /// swapping the last two vertices when they disagree. Triangles whose normal is shorter
        /// than 0.5 are skipped.
        /// </summary>
        private static void AddCappedEnd(List<MeshFace> faces, Vec3[] ring, Vec3 outwardHint, int argb)
        {
            if (ring == null || ring.Length < 3) return;
            var tris = EarClip(ring);
            foreach (var tri in tris)
            {
                var fa = new MeshFace();
                fa.Argb = argb;
                fa.V.Add(ring[tri[0]]);
                fa.V.Add(ring[tri[1]]);
                fa.V.Add(ring[tri[2]]);
                fa.Normal = FaceNormal(fa);
                if (Vec3.Dot(fa.Normal, outwardHint) < 0)
                {
                    fa.Normal = fa.Normal * -1.0;
                    fa.V.Clear();
                    fa.V.Add(ring[tri[0]]);
                    fa.V.Add(ring[tri[2]]);
                    fa.V.Add(ring[tri[1]]);
                }
                if (fa.Normal.Length() < 0.5) continue;
                faces.Add(fa);
            }
        }

        /// <summary>Трикутна грань з нормаллю назовні від внутрішньої точки тіла.</summary>
        private static void AddTriOutward(List<MeshFace> faces, Vec3 a, Vec3 b, Vec3 c, int argb, Vec3 solidInterior)
        {
            var f = new MeshFace();
            f.Argb = argb;
            f.V.Add(a); f.V.Add(b); f.V.Add(c);
            f.Normal = FaceNormal(f);
            Vec3 triCenter = (a + b + c) * (1.0 / 3.0);
            // A face whose normal points from solidInterior away from its centre keeps a, b, c;
            // otherwise it stores a, c, b with the negated normal.
            if (Vec3.Dot(f.Normal, triCenter - solidInterior) < 0)
            {
                f.Normal = f.Normal * -1.0;
                f.V.Clear();
                f.V.Add(a); f.V.Add(c); f.V.Add(b);
            }
            if (f.Normal.Length() < 0.5) return;
            faces.Add(f);
        }

        /// <summary>
        /// Returns index triples into ring. For the square 0,1,2,3 the first pass clips {3,0,1},
        /// and the remaining three vertices give {1,2,3}.
        /// </summary>
        private static List<int[]> EarClip(Vec3[] ring)
        {
            var tris = new List<int[]>();
            int n = ring.Length;
            if (n < 3) return tris;
            if (n == 3) { tris.Add(new[] { 0, 1, 2 }); return tris; }

            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < n; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % n];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            var nrm = new Vec3(nx, ny, nz).Normalized();
            // The helper axis is kept away from the normal, so the cross products that build the
            // projection basis u0, v0 do not vanish.
            Vec3 helperAxis = Math.Abs(nrm.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0);
            var u0 = Vec3.Cross(nrm, helperAxis).Normalized();
            var v0 = Vec3.Cross(nrm, u0).Normalized();

            var idx = new List<int>();
            var p2 = new List<Vec2>();
            for (int i = 0; i < n; i++)
            {
                idx.Add(i);
                p2.Add(new Vec2(Vec3.Dot(ring[i], u0), Vec3.Dot(ring[i], v0)));
            }

            // This is twice the signed projected area. When it is negative both lists are reversed
            // together, which keeps idx and p2 aligned and makes convex corners turn left.
            double signed = 0;
            for (int i = 0; i < n; i++)
            {
                var a = p2[i];
                var b = p2[(i + 1) % n];
                signed += (a.Y * b.Z) - (b.Y * a.Z);
            }
            if (signed < 0) { idx.Reverse(); p2.Reverse(); }

            int guard = 0;
            while (idx.Count > 3 && guard++ < n * n)
            {
                bool clipped = false;
                int m = idx.Count;
                for (int start = 0; start < m; start++)
                {
                    int i0 = (start + m - 1) % m, i1 = start, i2 = (start + 1) % m;
                    var a = p2[i0]; var b = p2[i1]; var c = p2[i2];
                    double turn = (b.Y - a.Y) * (c.Z - a.Z) - (b.Z - a.Z) * (c.Y - a.Y);
                    // Only corners turning left by more than 1e-14 can be ears; reflex and
                    // collinear corners are skipped.
                    if (turn <= 1e-14) continue;
                    bool containsOther = false;
                    for (int j = 0; j < m; j++)
                    {
                        if (j == i0 || j == i1 || j == i2) continue;
                        if (PointInTri2(p2[j], a, b, c)) { containsOther = true; break; }
                    }
                    if (containsOther) continue;
                    tris.Add(new[] { idx[i0], idx[i1], idx[i2] });
                    idx.RemoveAt(i1);
                    p2.RemoveAt(i1);
                    clipped = true;
                    break;
                }
                // If a pass finds no ear, clipping stops, and only the triangles found so far are
                // returned.
                if (!clipped) break;
            }
            if (idx.Count == 3) tris.Add(new[] { idx[0], idx[1], idx[2] });
            return tris;
        }

        private static bool PointInTri2(Vec2 p, Vec2 a, Vec2 b, Vec2 c)
        {
            // A point is outside only when clearly negative and clearly positive signs both
            // appear, so points on an edge within 1e-12 count as inside and block the ear.
            double d1 = (b.Y - a.Y) * (p.Z - a.Z) - (b.Z - a.Z) * (p.Y - a.Y);
            double d2 = (c.Y - b.Y) * (p.Z - b.Z) - (c.Z - b.Z) * (p.Y - b.Y);
            double d3 = (a.Y - c.Y) * (p.Z - c.Z) - (a.Z - c.Z) * (p.Y - c.Y);
            bool hasNeg = d1 < -1e-12 || d2 < -1e-12 || d3 < -1e-12;
            bool hasPos = d1 > 1e-12 || d2 > 1e-12 || d3 > 1e-12;
            return !(hasNeg && hasPos);
        }

        /// <summary>Фасонный лист в узле: квадрат с полуразмером sizeM, толщина thicknessM.</summary>
        public static List<MeshFace> BuildGusset(Vec3 joint, IList<Vec3> memberDirs, double sizeM, double thicknessM, int argb)
        {
            // Only the first two member directions are used; global X and then global Y stand in
            // for missing ones.
            var faces = new List<MeshFace>();
            Vec3 u = memberDirs != null && memberDirs.Count > 0 ? memberDirs[0].Normalized() : new Vec3(1, 0, 0);
            Vec3 v = memberDirs != null && memberDirs.Count > 1 ? memberDirs[1].Normalized() : new Vec3(0, 1, 0);
            Vec3 n = Vec3.Cross(u, v);
            // For parallel directions the plate normal falls back to u × Z, then to Z itself.
            if (n.Length() < 1e-6) n = Vec3.Cross(u, new Vec3(0, 0, 1));
            if (n.Length() < 1e-6) n = new Vec3(0, 0, 1);
            n = n.Normalized();

            Vec3 e1 = u;
            Vec3 e2 = Vec3.Cross(n, e1).Normalized();
            // sizeM is a half-size, so the default 0.25 gives a 0.5 by 0.5 square; the thickness
            // defaults to 0.012.
            double s = sizeM > 1e-6 ? sizeM : 250e-3;
            double th = thicknessM > 1e-6 ? thicknessM : 12e-3;

            var c = new Vec3[4];
            c[0] = joint + e1 * -s + e2 * -s;
            c[1] = joint + e1 * s + e2 * -s;
            c[2] = joint + e1 * s + e2 * s;
            c[3] = joint + e1 * -s + e2 * s;

            var offs = n * (th * 0.5);
            var a = new Vec3[4];
            var b = new Vec3[4];
            for (int i = 0; i < 4; i++)
            {
                a[i] = c[i] + offs;
                b[i] = c[i] - offs;
            }
            // The top ring runs anticlockwise about n and the bottom ring is listed in reverse,
            // giving normals +n and −n. The side quads b[i], b[j], a[j], a[i] face away from the
            // plate centre and take the colour darkened to 90%.
            faces.Add(Quad(a[0], a[1], a[2], a[3], argb));
            faces.Add(Quad(b[0], b[3], b[2], b[1], argb));
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                faces.Add(Quad(b[i], b[j], a[j], a[i], Darken(argb, 0.9)));
            }
            return faces;
        }

        private static MeshFace Quad(Vec3 p0, Vec3 p1, Vec3 p2, Vec3 p3, int argb)
        {
            // The normal follows the given vertex order and is never flipped, so callers list
            // vertices anticlockwise as seen from outside.
            var f = new MeshFace { Argb = argb, V = { p0, p1, p2, p3 } };
            f.Normal = FaceNormal(f);
            return f;
        }

        /// <summary>Локальні осі N2, N3 стержня без повороту.</summary>
        public static void BuildLocalAxes(Vec3 axis, out Vec3 n2, out Vec3 n3)
        {
            BuildCsiLocalAxes(axis, 0, out n2, out n3);
        }

        public static void BuildCsiLocalAxes(Vec3 e1In, double rotateAngleDeg, out Vec3 e2, out Vec3 e3)
        {
            Vec3 e1;
            // Only e2 and e3 are passed on; the first axis returned by LocalAxes is dropped.
            if (!DraderexLocalAxis.LocalAxes(0, 0, 0, e1In.X, e1In.Y, e1In.Z,
                rotateAngleDeg, 1.0, 1.0,
                out e1, out e2, out e3))
            {
                // If DraderexLocalAxis.LocalAxes reports failure, e2 falls back to global Z and e3 to
                // global Y.
                e2 = new Vec3(0, 0, 1);
                e3 = new Vec3(0, 1, 0);
            }
        }

        private static Vec3 FaceNormal(MeshFace f)
        {
            // Fewer than three vertices give +Z. Otherwise Newell's sums are used: for (0,0,0),
            // (1,0,0), (0,1,0) only the middle edge adds to Z, which yields (0,0,1).
            if (f.V.Count < 3) return new Vec3(0, 0, 1);
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < f.V.Count; i++)
            {
                var a = f.V[i];
                var b = f.V[(i + 1) % f.V.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vec3(nx, ny, nz).Normalized();
        }

        private static int Darken(int argb, double factor)
        {
            // Alpha is kept, and each colour channel is scaled and truncated: 0x80 × 0.88 =
            // 112.64, which is stored as 0x70. Masking after the shift keeps channels right even
            // when argb is negative.
            int a = (argb >> 24) & 0xFF;
            int r = (int)(((argb >> 16) & 0xFF) * factor);
            int g = (int)(((argb >> 8) & 0xFF) * factor);
            int b = (int)((argb & 0xFF) * factor);
            return (a << 24) | (r << 16) | (g << 8) | b;
        }
    }
}
