/*
 * Draws a section's profile polygon as a filled, outlined shape scaled to fit the panel, or a grey
 * message when there is no usable profile. The owner sets Profile and invalidates the panel, and
 * each paint reads the current list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

using DRADEREX.AddIns.Tower.Shared;

namespace DRADEREX.AddIns.Tower.Ui
{
    // Schematic cross-section of a section, drawn from its table-profile
    // polygon centred on its bounding box and scaled to fit.
    // y is drawn to the right, z up.
    internal sealed class SectionProfilePanel : Panel
    {
        public List<Vec2> Profile { get; set; }

        public SectionProfilePanel()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            Paint += OnPaintProfile;
        }

        private void OnPaintProfile(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // Fewer than three points cannot form a polygon.
            if (Profile == null || Profile.Count < 3)
            {
                using (var f = new Font("Segoe UI", 9f))
                using (var br = new SolidBrush(Color.Gray))
                {
                    g.DrawString(Strings.Get("SecEdit_NoProfile"), f, br, 8, 8);
                }
                return;
            }

            float pad = 16f;
            float loY = (float)Profile.Min(p => p.Y), hiY = (float)Profile.Max(p => p.Y);
            float loZ = (float)Profile.Min(p => p.Z), hiZ = (float)Profile.Max(p => p.Z);
            // Flooring each span at 1e-6 prevents division by zero for a flat profile.
            float dY = Math.Max(1e-6f, hiY - loY), dZ = Math.Max(1e-6f, hiZ - loZ);
            // One scale for both axes keeps proportions and fits the tighter direction. For
            // example, a 0.1 by 0.1 m profile in a 200 by 140 panel gives min(168/0.1, 108/0.1) =
            // 1080 pixels per metre.
            float scale = Math.Min((ClientSize.Width - 2 * pad) / dY, (ClientSize.Height - 2 * pad) / dZ);
            float cy = (loY + hiY) * 0.5f, cz = (loZ + hiZ) * 0.5f;

            // The bounding-box centre maps to the panel centre, and z is subtracted because screen
            // y grows downward.
            var pts = Profile
                .Select(p => new PointF(ClientSize.Width * 0.5f + (float)(p.Y - cy) * scale,
                                        ClientSize.Height * 0.5f - (float)(p.Z - cz) * scale))
                .ToArray();

            using (var fill = new SolidBrush(Color.FromArgb(180, 70, 130, 180)))
            using (var pen = new Pen(Color.FromArgb(40, 80, 140), 1.5f))
            {
                g.FillPolygon(fill, pts);
                g.DrawPolygon(pen, pts);
            }
        }
    }
}
