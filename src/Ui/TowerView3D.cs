using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Shared;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>Software-rasterised 3-D model view — draws solid members/tubes/beams via a Z-buffer
    /// (fast, no GPU dependency), orbited and panned by middle-button drag, zoomed by wheel.
    /// Members are tagged with their Member-sheet index for click-to-inspect/view selection.</summary>
    internal sealed class TowerView3D : Control
    {
        internal static readonly Color Background = Color.FromArgb(128, 128, 128);
        internal static readonly Color SelectedColor = Color.FromArgb(255, 200, 40);

        /// <summary>Optional feature-edge (hard silhouette) outline colour — dark line.</summary>
        internal static readonly Color EdgeColor = Color.FromArgb(255, 10, 22, 40);

        /// <summary>Overlay a thin silhouette outline and interior crease edges on every face.</summary>
        public bool ShowFaceEdges
        {
            get { return showFaceEdges; }
            // Marks the cached frame dirty so the outline change is visible on the next paint.
            set { if (showFaceEdges != value) { showFaceEdges = value; dirty = true; Invalidate(); } }
        }

        /// <summary>Cached feature edges of the current model (silhouette boundary edges plus interior
        /// creases over a dihedral threshold). Empty when no model is loaded.</summary>
        internal int FeatureEdgeCount
        {
            get { return GetFeatureEdges().Count; }
        }

        private List<Vec3[]> GetFeatureEdges()
        {
            // Built lazily on first use and reused until SetGeometry clears it, so toggling
            // ShowFaceEdges does not re-extract.
            if (edgeCache == null) edgeCache = ExtractFeatureEdges(faces);
            return edgeCache;
        }

        /// <summary>Pure feature-edge extraction from a set of mesh faces: an undirected edge (grouped
        /// per member) that bounds only one face is a silhouette/boundary edge; an edge shared by two
        /// faces whose normals differ by more than the dihedral crease threshold is an interior crease.
        /// Shared coordinates are quantised so coincident emitted vertices fold onto one edge.</summary>
        internal static List<Vec3[]> ExtractFeatureEdges(List<MeshFace> faces)
        {
            var edges = new Dictionary<string, EdgeRec>();
            // Coordinates are snapped to a 1e-5 grid before keying, so 0.0999999 and 0.1000001
            // both become 10000 and the two face edges fold onto one record.
            Func<Vec3, string> q = v => Math.Round(v.X * 100000).ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                                      + Math.Round(v.Y * 100000).ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                                      + Math.Round(v.Z * 100000).ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (MeshFace f in faces)
            {
                int n = f.V.Count;
                if (n < 3) continue;
                Vec3 nm = f.Normal.Normalized();
                for (int i = 0; i < n; i++)
                {
                    Vec3 a = f.V[i], b = f.V[(i + 1) % n];
                    string ka = q(a), kb = q(b);
                    if (ka == kb) continue;
                    // The key is direction-free because the endpoints are ordered ordinally, and
                    // it is prefixed by the owner, so touching members never share an edge and
                    // their joints are outlined.
                    string key = f.Owner + ":" + (string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka);
                    EdgeRec er;
                    if (!edges.TryGetValue(key, out er)) { er = new EdgeRec { A = a, B = b, N0 = nm }; edges[key] = er; }
                    else if (Math.Abs(Vec3.Dot(er.N0, nm)) < 0.94) er.Crease = true;
                    er.Count++;
                }
            }
            var lines = new List<Vec3[]>();
            foreach (EdgeRec e in edges.Values)
                if (e.Count == 1 || e.Crease) lines.Add(new[] { e.A, e.B });
            return lines;
        }

        private List<Vec3[]> edgeCache;
        private bool showFaceEdges;

        /// <summary>Z-buffered line rasterisation for the silhouette overlay (depth-tested + slight bias so
        /// edges sit just in front of the surface they bound).</summary>
        private void RasterLineZ(int rw, int rh, PointF p0, float z0, PointF p1, float z1, int argb, float bias)
        {
            float dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy))));
            for (int s = 0; s <= steps; s++)
            {
                float t = s / (float)steps;
                int x = (int)Math.Floor(p0.X + dx * t), y = (int)Math.Floor(p0.Y + dy * t);
                if (x < 0 || y < 0 || x >= rw || y >= rh) continue;
                float z = z0 + (z1 - z0) * t;
                int idx = y * rw + x;
                // Outlines only pass the depth test and never write zbuf or ibuf, so later edges
                // are tested against surfaces alone and picking never hits an outline.
                if (z + bias >= zbuf[idx]) cbuf[idx] = argb;
            }
        }

        /// <summary>Raised after a model click; the argument is the tapped member's Member-sheet index, or -1.</summary>
        public event Action<int> MemberPicked;

        /// <summary>Optional per-member colour provider (e.g. stress utilisation); falls back to kind colours.</summary>
        public Func<int, Color> MemberColor { get; set; }

        /// <summary>'Paint by section' colour: a vivid RGB derived from the section-type index by walking
        /// the hue wheel in golden-angle steps, with alternating saturation bands so consecutive
        /// indices stay distinct.</summary>
        internal static Color Palette(int i)
        {
            // 137.508° is the golden angle, so successive hues never repeat. Example: index 0
            // gives hue 200, saturation 0.65 and value 0.95, which is RGB (85, 190, 242).
            double h = (i * 137.508 + 200) % 360;
            // Two alternating saturation bands so neighbouring indices differ in more than hue.
            double s = (i % 2 == 0) ? 0.65 : 0.45;
            double v = 0.95;
            double c = v * s, x = c * (1 - Math.Abs((h / 60) % 2 - 1)), m = v - c;
            double rr, gg, bb;
            if (h < 60) { rr = c; gg = x; bb = 0; } else if (h < 120) { rr = x; gg = c; bb = 0; } else if (h < 180) { rr = 0; gg = c; bb = x; }
            else if (h < 240) { rr = 0; gg = x; bb = c; } else if (h < 300) { rr = x; gg = 0; bb = c; } else { rr = c; gg = 0; bb = x; }
            return Color.FromArgb((int)Math.Round((rr + m) * 255), (int)Math.Round((gg + m) * 255), (int)Math.Round((bb + m) * 255));
        }

        private float yaw = TowerView3D.DraderexIsoYaw, pitch = TowerView3D.DraderexIsoPitch, zoom = 1f, panX, panY;
        private TowerGeometry geometry;
        private List<MeshFace> faces = new List<MeshFace>();
        private Vec3 center;
        private double radius = 1;
        private int selected = -1;
        private float[] zbuf;
        private int[] cbuf;
        private int[] ibuf;   // per-pixel member id (owner, 1-based), 0 = none — GPU-style model picking
        private int bufW, bufH;
        private Bitmap back;
        private Point last, downAt;
        private MouseButtons dragButton = MouseButtons.None;
        private bool dragged;
        private bool dirty = true;

        /// <summary>Text drawn centred in the viewport while no model is loaded.</summary>
        public string EmptyText { get; set; } = "";

        /// <summary>Info text drawn on a dark band at the bottom-left of the viewport.</summary>
        public string InfoText { get; set; } = "";

        /// <summary>Legend swatches (label + colour), drawn top-left.</summary>
        public List<KeyValuePair<string, Color>> Legend { get; } = new List<KeyValuePair<string, Color>>();

        public TowerView3D()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Background;
        }

        internal float Yaw { get { return yaw; } }
        internal float Pitch { get { return pitch; } }
        internal float Zoom { get { return zoom; } }
        internal int Selected { get { return selected; } }
        internal int FaceCount { get { return faces.Count; } }

        /// <summary>Default colour for each member kind.</summary>
        internal static Color KindColor(MemberKind k)
        {
            switch (k)
            {
                case MemberKind.MainChord: return Color.FromArgb(38, 140, 242);
                case MemberKind.AdditionalChord: return Color.FromArgb(70, 170, 250);
                case MemberKind.Bracing: return Color.FromArgb(60, 190, 110);
                case MemberKind.RingBeam: return Color.FromArgb(240, 140, 50);
                case MemberKind.CrossBracing: return Color.FromArgb(180, 100, 220);
                case MemberKind.DiamondBracing: return Color.FromArgb(220, 90, 160);
                case MemberKind.PlusBracing: return Color.FromArgb(150, 120, 240);
                case MemberKind.Redundant: return Color.FromArgb(150, 220, 200);
                case MemberKind.HipBracing: return Color.FromArgb(240, 100, 100);
                case MemberKind.Mast: return Color.FromArgb(235, 235, 235);
                case MemberKind.LegExtension: return Color.FromArgb(20, 90, 200);
                case MemberKind.ExtensionBracing: return Color.FromArgb(40, 140, 90);
                case MemberKind.ArmTopChord: return Color.FromArgb(0, 200, 220);
                case MemberKind.ArmBottomChord: return Color.FromArgb(0, 110, 160);
                case MemberKind.ArmBracing: return Color.FromArgb(120, 220, 240);
                case MemberKind.ArmDiaphragm: return Color.FromArgb(200, 160, 90);
                case MemberKind.EarthPeak: return Color.FromArgb(255, 255, 255);
                case MemberKind.MonoPole: return Color.FromArgb(170, 180, 195);
                case MemberKind.MonoPlatformArm: return Color.FromArgb(250, 120, 40);
                case MemberKind.MonoPlatformRing: return Color.FromArgb(60, 210, 120);
                case MemberKind.Guy: return Color.FromArgb(240, 200, 60);
                case MemberKind.OpenLeg: return Color.FromArgb(140, 60, 220);
                case MemberKind.OpenLegBracing: return Color.FromArgb(230, 70, 180);
                case MemberKind.OpenLegDiaphragm: return Color.FromArgb(250, 200, 40);
                default: return Color.FromArgb(230, 220, 90);
            }
        }

        /// <summary>Default isometric starting orientation.</summary>
        internal const float DraderexIsoYaw = (float)(-35 * Math.PI / 180);
        internal const float DraderexIsoPitch = (float)(40 * Math.PI / 180);

        /// <summary>Sign applied to drag and wheel rotation.</summary>
        internal const float DragRotateSign = -1f;

        internal const float MaxPitch = (float)(Math.PI / 2);

        /// <summary>Keeps vertical rotation finite at Y+, Y-, Z+ and Z- poles instead of flipping over.</summary>
        internal static float ClampPitch(float p)
        {
            return Math.Max(-MaxPitch, Math.Min(MaxPitch, p));
        }

        private Vec3 CameraDir()
        {
            double cy = Math.Cos(yaw), sy = Math.Sin(yaw), cp = Math.Cos(pitch), sp = Math.Sin(pitch);
            return new Vec3(sy * cp, -cy * cp, sp).Normalized();
        }

        private void Basis(out Vec3 toward, out Vec3 right, out Vec3 up)
        {
            toward = CameraDir();
            // Right stays horizontal and depends only on yaw, so the basis stays defined even at
            // pitch ±π/2. That is why ClampPitch allows the poles exactly.
            right = new Vec3(Math.Cos(yaw), Math.Sin(yaw), 0);
            up = Vec3.Cross(toward, right).Normalized();
        }

        private void ViewFrame(int w, int h, out float cx, out float cy, out float scale)
        {
            // At zoom 1 the bounding sphere spans 92% of the shorter side. For 800×600 with radius
            // 10 the scale is 600 * 0.46 / 10 = 27.6 px per unit.
            scale = (float)(Math.Min(w, h) * 0.46 / radius) * zoom;
            cx = w / 2f + panX;
            cy = h / 2f + panY;
        }

        private PointF Project(Vec3 p, Vec3 toward, Vec3 right, Vec3 up, float cx, float cy, float scale, out float depth)
        {
            p -= center;
            // This is an orthographic projection, and depth is the distance along the camera
            // direction, larger nearer the viewer. Screen Y is negated because pixel rows grow
            // downward.
            depth = (float)Vec3.Dot(p, toward);
            return new PointF(cx + (float)(Vec3.Dot(p, right) * scale), cy - (float)(Vec3.Dot(p, up) * scale));
        }

        /// <summary>Reload the model: rebuild the 3-D solids from the grid. <paramref name="shapeOf"/>
        /// resolves each member's drawn cross-section from its section designation, falling back to
        /// the canonical catalogue shape where no usable profile is returned; proposed angle profiles
        /// take precedence where a section action is set. <paramref name="refit"/> when the tower changed.</summary>
        public void SetGeometry(TowerGeometry geo, Func<int, SectionShape> shapeOf, bool refit)
        {
            geometry = geo;
            faces = new List<MeshFace>();
            edgeCache = null;
            // A selection that no longer indexes a member of the new model is cleared.
            if (selected >= 0 && (geo == null || selected >= geo.Members.Count)) selected = -1;
            if (geo != null && geo.Nodes.Count > 0)
            {
                var b = geo.GetBounds();
                center = new Vec3((b[0] + b[3]) / 2, (b[1] + b[4]) / 2, (b[2] + b[5]) / 2);
                // The radius is half the bounding-box diagonal, floored at 1e-6 so ViewFrame never
                // divides by zero when all nodes coincide.
                radius = Math.Max(1e-6, 0.5 * Math.Sqrt(Sq(b[3] - b[0]) + Sq(b[4] - b[1]) + Sq(b[5] - b[2])));
                // Drawing-only floor so thin sections stay readable: inflate each cross-section
                // uniformly to a minimum side.
                double minDisp = 0.008 * radius;
                var profileCache = new Dictionary<int, SectionShape>();
                for (int mi = 0; mi < geo.Members.Count; mi++)
                {
                    TowerMember m = geo.Members[mi];
                    double len = geo.LengthOf(m);
                    // Members of length 0.01 or less are not drawn at all and so can never be
                    // picked.
                    if (len <= 0.01) continue;
                    SectionShape shape = null;
                    List<Vec2> proposalProfile = null;
                    string proposalName = null;
                    var angInfo = geo.Angles;
                    // A proposed angle profile is used only when its action is not None and
                    // it has at least three points. Otherwise the section catalogue path below is
                    // taken.
                    if (angInfo?.ProposedProfile != null && mi < angInfo.ProposedProfile.Length
                        && angInfo.SectionActions != null && mi < angInfo.SectionActions.Length
                        && angInfo.SectionActions[mi] != RotSectionAction.None
                        && angInfo.ProposedProfile[mi] != null && angInfo.ProposedProfile[mi].Count >= 3)
                    {
                        proposalProfile = angInfo.ProposedProfile[mi];
                        proposalName = angInfo.ProposedSectionNames != null
                            && mi < angInfo.ProposedSectionNames.Length ? angInfo.ProposedSectionNames[mi] : null;
                    }
                    if (proposalProfile != null)
                    {
                        shape = new SectionShape
                        {
                            Profile = Upscale(proposalProfile, minDisp),
                            Designation = "L",
                            Name = string.IsNullOrEmpty(proposalName) ? "#" + m.Section.ToString() : proposalName,
                            FromModel = true
                        };
                    }
                    else
                    {
                        // Shapes are cached per section id, so shapeOf runs at most once per
                        // section on each reload. A throwing or unusable result falls back to the
                        // canonical shape.
                        if (!profileCache.TryGetValue(m.Section, out shape))
                        {
                            shape = null;
                            if (shapeOf != null) { try { shape = shapeOf(m.Section); } catch (Exception) { shape = null; } }
                            if (shape == null || shape.Profile == null || shape.Profile.Count < 3)
                                shape = SectionShape.Canonical(m.Section);
                            shape = new SectionShape { Profile = Upscale(shape.Profile, minDisp),
                                Designation = shape.Designation, Name = shape.Name, FromModel = shape.FromModel };
                            profileCache[m.Section] = shape;
                        }
                    }
                    var ni = geo.Nodes[m.NodeI]; var nj = geo.Nodes[m.NodeJ];
                    Vec3 start = new Vec3(ni.X, ni.Y, ni.Z);
                    Vec3 end = new Vec3(nj.X, nj.Y, nj.Z);
                    var f = SectionSolidBuilder.ExtrudeMember(start, end - start, len, shape.Profile,
                        (MemberColor != null ? MemberColor(mi) : KindColor(m.Kind)).ToArgb(), m.RotateAngle, true, shape.Designation);
                    // Owner is stored 1-based so that 0 in ibuf can mean no member. PickAt
                    // subtracts the 1 again.
                    foreach (MeshFace fc in f) fc.Owner = mi + 1;   // 1-based owner id for GPU picking
                    faces.AddRange(f);
                }
            }
            if (refit) FitView();
            dirty = true; Invalidate();
        }

        /// <summary>Scale a cross-section uniformly so its larger side is at least <paramref name="minSize"/>
        /// (drawing cosmetic only). No-op when already large enough or the profile is degenerate.</summary>
        private static List<Vec2> Upscale(List<Vec2> p, double minSize)
        {
            double left = double.MaxValue, right = double.MinValue, bottom = double.MaxValue, top = double.MinValue;
            foreach (Vec2 v in p) { if (v.Y < left) left = v.Y; if (v.Y > right) right = v.Y; if (v.Z < bottom) bottom = v.Z; if (v.Z > top) top = v.Z; }
            double size = Math.Max(right - left, top - bottom);
            // An empty profile leaves size negative, and a flat one leaves it 0. Both are returned
            // unchanged.
            if (size <= 0 || size >= minSize) return p;
            // Scaling is about the profile's local origin, not its centre. Example: a 0.05 side
            // with minSize 0.16 scales by 3.2.
            double scale = minSize / size;
            var o = new List<Vec2>(p.Count);
            foreach (Vec2 v in p) o.Add(new Vec2(v.Y * scale, v.Z * scale));
            return o;
        }

        private static double Sq(double v) { return v * v; }

        public void ResetView()
        {
            yaw = TowerView3D.DraderexIsoYaw; pitch = TowerView3D.DraderexIsoPitch;
            FitView();
        }

        /// <summary>Zoom and centre the projected model inside the viewport at the current yaw/pitch,
        /// leaving a 10% margin.</summary>
        public void FitView()
        {
            // Zoom and pan are reset first so the projected extents below are measured at base
            // scale about the viewport centre.
            zoom = 1f; panX = 0f; panY = 0f;
            int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
            if (geometry == null || geometry.Nodes.Count == 0) { dirty = true; Invalidate(); return; }
            Vec3 toward, right, up; Basis(out toward, out right, out up);
            float cx, cy, scale; ViewFrame(w, h, out cx, out cy, out scale);

            float left = float.MaxValue, maxX = float.MinValue, top = float.MaxValue, bottom = float.MinValue;
            foreach (TowerNode n in geometry.Nodes)
            {
                float d;
                PointF p = Project(new Vec3(n.X, n.Y, n.Z), toward, right, up, cx, cy, scale, out d);
                if (p.X < left) left = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < top) top = p.Y;
                if (p.Y > bottom) bottom = p.Y;
            }
            // Floored at 1 px so a single node or a model seen edge-on does not divide by zero.
            // Only nodes are projected, so section thickness is not counted in the fit.
            float modelWidth = Math.Max(1f, maxX - left), modelHeight = Math.Max(1f, bottom - top);
            // The 0.9 factor leaves 5% free on each side in the tighter direction.
            zoom = Math.Min(w * 0.9f / modelWidth, h * 0.9f / modelHeight);
            // Zoom scales screen offsets about cx, so the box centre's offset from cx is scaled by
            // the new zoom before it is cancelled.
            panX = -((left + maxX) / 2f - cx) * zoom;
            panY = -((top + bottom) / 2f - cy) * zoom;
            dirty = true; Invalidate();
        }

        // ---------- Camera ----------
        /// <summary>Drag orbit: pixels to radians.</summary>
        internal void ApplyDragRotate(int dx, int dy)
        {
            // 0.01 rad per pixel, so 100 px turns about 57°. Yaw is left unbounded while pitch is
            // clamped.
            yaw += DragRotateSign * dx * 0.01f;
            pitch = ClampPitch(pitch - DragRotateSign * dy * 0.01f);
            dirty = true; Invalidate();
        }

        /// <summary>Wheel-with-modifier orbit — continuous, same convention as the drag orbit.</summary>
        internal void ApplyWheelRotate(int delta, bool alsoPitch)
        {
            // One wheel notch is 120 units, turning yaw by 0.12 rad (about 6.9°) and, with Ctrl,
            // pitch by 0.08 rad.
            float steps = delta / 120f;
            yaw += DragRotateSign * steps * 0.12f;
            if (alsoPitch) pitch = ClampPitch(pitch - DragRotateSign * steps * 0.08f);
            dirty = true; Invalidate();
        }

        /// <summary>Zoom about a screen point (wheel / tapping zoom buttons).</summary>
        internal void ZoomAt(Point at, float factor)
        {
            int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
            float cxOld = w / 2f + panX, cyOld = h / 2f + panY;
            // Zoom is held within 0.05 to 200 before the ratio is taken, so k can be 1 at either
            // limit.
            float nz = Math.Max(0.05f, Math.Min(200f, zoom * factor));
            float k = nz / zoom;
            // This keeps the screen point under the cursor fixed. Example: at zoom 1 with factor
            // 1.15 and the cursor 100 px right of centre, panX drops by 15.
            panX += (at.X - cxOld) * (1f - k);
            panY += (at.Y - cyOld) * (1f - k);
            zoom = nz;
            dirty = true; Invalidate();
        }

        /// <summary>Build the current view into a bitmap of the given size (used for 3-D links/exports).</summary>
        public Bitmap RenderBitmap(int w, int h)
        {
            Rasterize(w, h);
            var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var bd = img.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // The copy goes row by row because the bitmap stride may be wider than w * 4 bytes.
            // Each cbuf int is already an ARGB value in Format32bppArgb layout.
            for (int y = 0; y < h; y++) Marshal.Copy(cbuf, y * w, bd.Scan0 + y * bd.Stride, w);
            img.UnlockBits(bd);
            using (var g = Graphics.FromImage(img)) DrawOverlay(g, w, h);
            return img;
        }

        // ---------- Rasterisation ----------
        private void Rasterize(int w, int h)
        {
            int len = w * h;
            // Buffers are reallocated only when the size changes. RenderBitmap at an export size
            // therefore replaces the pick buffer too, and PickAt re-rasterises when bufW/bufH no
            // longer match the client size.
            if (zbuf == null || bufW != w || bufH != h) { zbuf = new float[len]; cbuf = new int[len]; ibuf = new int[len]; bufW = w; bufH = h; }
            int bg = Background.ToArgb();
            // Every pass clears depth to -infinity so any face wins its first test, and clears
            // owner ids to 0, which means background.
            for (int i = 0; i < len; i++) { zbuf[i] = float.NegativeInfinity; cbuf[i] = bg; ibuf[i] = 0; }

            Vec3 toward, right, up; Basis(out toward, out right, out up);
            float cx, cy, scale; ViewFrame(w, h, out cx, out cy, out scale);
            Vec3 light = new Vec3(0.2, 0.45, 1).Normalized();

            foreach (MeshFace f in faces)
            {
                int n = f.V.Count;
                if (n < 3) continue;
                Vec3 nm = f.Normal;
                // Absolute dot products make shading independent of which way a face's normal
                // points. The 0.18 floor keeps faces seen edge-on from turning black.
                double ndotV = Math.Abs(Vec3.Dot(nm, toward));
                double ndotL = Math.Abs(Vec3.Dot(nm, light));
                // Facing the viewer with ndotL 0.5 gives 0.35 + 0.65 + 0.11 + 0.10 = 1.21, capped
                // at 1.15. Clamp then holds each channel at 255.
                double shade = Math.Min(1.15, 0.35 + 0.65 * Math.Max(0.18, ndotV) + 0.22 * ndotL + 0.10 * Math.Pow(Math.Max(0.18, ndotV), 8));
                Color fc = (f.Owner - 1 == selected) ? SelectedColor : Color.FromArgb(f.Argb);
                int argb = unchecked((int)0xFF000000) | (Clamp(fc.R * shade) << 16) | (Clamp(fc.G * shade) << 8) | Clamp(fc.B * shade);
                float d0, d1, d2;
                PointF p0 = Project(f.V[0], toward, right, up, cx, cy, scale, out d0);
                // Each polygon is split as a fan from vertex 0, so only convex faces fill
                // correctly.
                for (int t = 1; t < n - 1; t++)
                {
                    PointF p1 = Project(f.V[t], toward, right, up, cx, cy, scale, out d1);
                    PointF p2 = Project(f.V[t + 1], toward, right, up, cx, cy, scale, out d2);
                    RasterTriZ(w, h, p0, d0, p1, d1, p2, d2, argb, f.Owner);
                }
            }
            // Feature-edge overlay: thin dark silhouette/crease outlines over the filled surface.
            if (showFaceEdges)
            {
                int ecol = EdgeColor.ToArgb();
                // The bias is about two pixels of depth converted to world units, floored at
                // 0.002. At scale 27.6 px per unit it is 2 / 27.6 ≈ 0.072.
                float bias = (float)Math.Max(0.002, 2.0 / Math.Max(1, scale));
                foreach (Vec3[] e in GetFeatureEdges())
                {
                    float d0, d1;
                    PointF p0 = Project(e[0], toward, right, up, cx, cy, scale, out d0);
                    PointF p1 = Project(e[1], toward, right, up, cx, cy, scale, out d1);
                    RasterLineZ(w, h, p0, d0, p1, d1, ecol, bias);
                }
            }
        }


        private static int Clamp(double v) { return v < 0 ? 0 : (v > 255 ? 255 : (int)v); }

        /// <summary>
        /// The signed area is twice the screen triangle's area and its sign follows winding;
        /// dividing the weights by it makes both windings fill, so faces need no consistent
        /// orientation.
        /// </summary>
        private void RasterTriZ(int rw, int rh, PointF a, float z0, PointF b, float z1, PointF c, float z2, int argb, int owner)
        {
            float xa = a.X, ya = a.Y, xb = b.X, yb = b.Y, xc = c.X, yc = c.Y;
            float area = (xb - xa) * (yc - ya) - (xc - xa) * (yb - ya);
            // Sub-pixel (or nearly edge-on but still projecting) triangle: expand it slightly about its
            // own centroid rather than dropping it outright — a slender diagonal brace far from the
            // camera could otherwise fall entirely between pixel centres and vanish.
            if (Math.Abs(area) < 2.5f)
            {
                float mcx = (xa + xb + xc) / 3, mcy = (ya + yb + yc) / 3;
                Expand(ref xa, ref ya, mcx, mcy); Expand(ref xb, ref yb, mcx, mcy); Expand(ref xc, ref yc, mcx, mcy);
                area = (xb - xa) * (yc - ya) - (xc - xa) * (yb - ya);
                // Three collinear points pushed radially from their centroid stay collinear, so a
                // zero-area sliver is still dropped here.
                if (Math.Abs(area) < 1e-12f) return;
            }
            float invArea = 1 / area;
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(xa, Math.Min(xb, xc))));
            int maxX = Math.Min(rw - 1, (int)Math.Ceiling(Math.Max(xa, Math.Max(xb, xc))));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(ya, Math.Min(yb, yc))));
            int maxY = Math.Min(rh - 1, (int)Math.Ceiling(Math.Max(ya, Math.Max(yb, yc))));
            for (int y = minY; y <= maxY; y++)
            {
                float py = y + 0.5f;
                int row = y * rw;
                for (int x = minX; x <= maxX; x++)
                {
                    float px = x + 0.5f;
                    float wa = ((xb - px) * (yc - py) - (xc - px) * (yb - py)) * invArea;
                    float wb = ((xc - px) * (ya - py) - (xa - px) * (yc - py)) * invArea;
                    float wc = 1 - wa - wb;
                    // The -1e-4 tolerance lets pixel centres lying exactly on an edge shared by
                    // two fan triangles fill from either side, so no seam of background pixels
                    // shows through.
                    if (wa < -1e-4f || wb < -1e-4f || wc < -1e-4f) continue;
                    float z = wa * z0 + wb * z1 + wc * z2;
                    int idx = row + x;
                    // Depth grows toward the viewer and the test is >=, so on equal depth the face
                    // drawn later wins; ibuf is written with the colour so picking always matches
                    // what is visible.
                    if (z >= zbuf[idx]) { zbuf[idx] = z; cbuf[idx] = argb; ibuf[idx] = owner; }
                }
            }
        }

        /// <summary>Move a point outward from (cx,cy) by ~1.35 px to widen a sub-pixel projection.</summary>
        private static void Expand(ref float x, ref float y, float cx, float cy)
        {
            float dx = x - cx, dy = y - cy, len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-4f) return;
            float k = (len + 1.35f) / len;
            x = cx + dx * k; y = cy + dy * k;
        }

        private void DrawOverlay(Graphics g, int w, int h)
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var f = new Font("Segoe UI", 8.5f))
            {
                if (faces.Count == 0 && !string.IsNullOrEmpty(EmptyText))
                    TextRenderer.DrawText(g, EmptyText, f, new Rectangle(0, 0, w, h), Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);

                int y = 6;
                foreach (KeyValuePair<string, Color> kv in Legend)
                {
                    using (var b = new SolidBrush(kv.Value)) g.FillRectangle(b, 8, y + 3, 12, 10);
                    TextRenderer.DrawText(g, kv.Key, f, new Point(24, y), Color.White);
                    // Each legend row advances 16 px from a 6 px top offset.
                    y += 16;
                }
                if (!string.IsNullOrEmpty(InfoText))
                {
                    var sz = TextRenderer.MeasureText(InfoText, f);
                    var r = new Rectangle(6, h - sz.Height - 10, sz.Width + 8, sz.Height + 4);
                    using (var b = new SolidBrush(Color.FromArgb(170, 30, 30, 30))) g.FillRectangle(b, r);
                    TextRenderer.DrawText(g, InfoText, f, new Point(r.X + 4, r.Y + 2), SelectedColor);
                }
            }
            DrawTriad(g, w, h);
        }


        private static PointF TriadEnd(PointF o, Vec3 v, Vec3 r, Vec3 u)
        {
            // Each world axis is drawn 30 px long per unit length, using the same right/up basis
            // as the model.
            return new PointF(o.X + (float)Vec3.Dot(v, r) * 30f, o.Y - (float)Vec3.Dot(v, u) * 30f);
        }

        /// <summary>Test hook: screen endpoint of unit axis 0=X, 1=Y, 2=Z in current view at size w,h.</summary>
        internal PointF TriadEndForTest(int axis, int w, int h)
        {
            Vec3 toward, right, up; Basis(out toward, out right, out up);
            Vec3 v = axis == 0 ? new Vec3(1, 0, 0) : (axis == 1 ? new Vec3(0, 1, 0) : new Vec3(0, 0, 1));
            // This uses the same 46 px inset from the bottom-right corner as DrawTriad.
            return TriadEnd(new PointF((w - 46), (h - 46)), v, right, up);
        }

        internal float YawForTest { get { return yaw; } }
        internal float PitchForTest { get { return pitch; } }

        private void DrawTriad(Graphics g, int w, int h)
        {
            Vec3 toward, right, up; Basis(out toward, out right, out up);
            PointF o = new PointF(w - 46, h - 46);
            string[] lab = { "X", "Y", "Z" };
            Color[] col = { Color.FromArgb(230, 70, 60), Color.FromArgb(80, 210, 90), Color.FromArgb(70, 150, 255) };
            Vec3[] ax = { new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1) };
            using (var f = new Font("Segoe UI", 8f, FontStyle.Bold))
            {
                for (int i = 0; i < 3; i++)
                {
                    PointF e = TriadEnd(o, ax[i], right, up);
                    using (var pen = new Pen(col[i], 2f)) g.DrawLine(pen, o, e);
                    using (var b = new SolidBrush(col[i])) g.DrawString(lab[i], f, b, e.X - 4, e.Y - 7);
                }
            }
        }

        // ---------- Events ----------
        protected override void OnPaint(PaintEventArgs e)
        {
            int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
            // The cached bitmap is reused until a state change marks it dirty or the size changes.
            // Every setter that affects the picture must set dirty.
            if (dirty || back == null || back.Width != w || back.Height != h)
            {
                if (back != null) back.Dispose();
                back = RenderBitmap(w, h); dirty = false;
            }
            e.Graphics.DrawImageUnscaled(back, 0, 0);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); dirty = true; Invalidate(); }

        protected override void Dispose(bool disposing) { if (disposing && back != null) { back.Dispose(); back = null; } base.Dispose(disposing); }

        /// <summary>GPU-style model picking: the member under a screen pixel, or -1.</summary>
        public int PickAt(Point p)
        {
            int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
            if (dirty || ibuf == null || bufW != w || bufH != h) Rasterize(w, h);
            // Thin members project to only a few px wide, so an exact-pixel read can miss. Search an
            // expanding ring (up to 3 px) around the click and take the first member hit.
            for (int ring = 0; ring <= 3; ring++)
                for (int dy = -ring; dy <= ring; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        // Only cells on the current square ring are read, so the exact pixel wins
                        // first, then nearer rings, searching at most a 7×7 window.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                        int x = p.X + dx, y = p.Y + dy;
                        if (x < 0 || y < 0 || x >= bufW || y >= bufH) continue;
                        int id = ibuf[y * bufW + x];
                        if (id > 0) return id - 1;
                    }
            return -1;
        }

        /// <summary>Highlight a member from outside (Member-sheet row click).</summary>
        public void SelectMember(int index)
        {
            // Any index outside the current member range, including when no model is loaded,
            // clears the selection.
            selected = (geometry != null && index >= 0 && index < geometry.Members.Count) ? index : -1;
            dirty = true; Invalidate();
        }

        /// <summary>Test hook: screen position of a world point for a size & current view.</summary>
        internal PointF ProjectForTest(double x, double y, double z, int w, int h)
        {
            Vec3 toward, right, up; Basis(out toward, out right, out up);
            float cx, cy, scale; ViewFrame(w, h, out cx, out cy, out scale);
            float d;
            return Project(new Vec3(x, y, z), toward, right, up, cx, cy, scale, out d);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus lets wheel and Home key events reach this control. Capture keeps mouse
            // moves arriving while dragging outside it.
            Focus();
            last = e.Location; downAt = e.Location;
            dragButton = e.Button;
            dragged = false;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragButton == MouseButtons.None) return;
            int dx = e.X - last.X;
            int dy = e.Y - last.Y;
            // The drag threshold is 3 px of total movement from the press point. Until it is
            // crossed, last is not advanced, so the first drag step carries all movement since the
            // press.
            if (Math.Abs(e.X - downAt.X) + Math.Abs(e.Y - downAt.Y) > 3) dragged = true;
            if (!dragged) return;
            bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;
            ApplyDrag(dragButton, shift, dx, dy);
            last = e.Location;
        }

        /// <summary>Applies the middle-button drag gesture: pan, or orbit with Shift held. Returns false
        /// for any other button.</summary>
        internal bool ApplyDrag(MouseButtons button, bool shift, int dx, int dy)
        {
            // A left drag does nothing here, but it still sets dragged, so releasing it does not
            // pick.
            if (button == MouseButtons.Middle)
            {
                if (shift) ApplyDragRotate(dx, dy);
                else { panX += dx; panY += dy; dirty = true; Invalidate(); }
                return true;
            }
            return false;
        }

        internal float PanXForTest { get { return panX; } }
        internal float PanYForTest { get { return panY; } }
        internal float ZoomForTest { get { return zoom; } }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Capture = false;
            if (dragButton == MouseButtons.Left && !dragged)
            {
                int id = PickAt(e.Location);
                // Selection is updated before the event is raised, so handlers see the new
                // Selected value. A click on background raises -1.
                SelectMember(id);
                if (MemberPicked != null) MemberPicked(id);
            }
            dragButton = MouseButtons.None;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if ((ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                ApplyWheelRotate(e.Delta, (ModifierKeys & Keys.Control) == Keys.Control);
                return;
            }
            // Each wheel event zooms by a fixed 1.15, whatever the delta's size.
            ZoomAt(e.Location, e.Delta > 0 ? 1.15f : 1 / 1.15f);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Home is declared an input key so it reaches OnKeyDown instead of being consumed by
            // dialog navigation.
            return keyData == Keys.Home || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Home) ResetView();
        }

        private sealed class EdgeRec
        {
            /// <summary>
            /// A and B are the endpoints as first seen. N0 is the normal of the first face that
            /// produced the edge.
            /// </summary>
            public Vec3 A;
            public Vec3 B;
            public Vec3 N0;
            public int Count;
            public bool Crease;
        }
    }
}
