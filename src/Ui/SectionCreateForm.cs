/*
 * Builds one section at a time from a chosen shape and dimensions, and hands each one to the host
 * as a pending section without closing the dialog. Changing the shape updates which dimension rows
 * are shown, the suggested name and the preview. Changing a dimension updates only the name and
 * the preview. On Add, OnApply makes sure there is a name and checks it against the host's taken
 * names. It then resolves a material and keeps only the dimensions the shape uses. It registers
 * the section through host.AddPendingSection and reports the new id through ResultSection, the
 * status label and the optional onAdded callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Shared;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    // Build a section from dimensions with a live cross-section outline.
    // Settled values are added as a pending section. Stays open so several
    // sections can be built in one visit.
    internal sealed class SectionCreateForm : Form
    {
        private readonly IAMSApi api;
        private readonly TowerForm host;
        /// <summary>
        /// May be null; OnApply checks for null before calling it with the new pending-section id.
        /// </summary>
        private readonly Action<int> onAdded;

        private readonly Label lblStatus;
        private readonly ComboBox cmbShape;
        private readonly TextBox txtName;
        private readonly NumericUpDown nudDepth, nudWidth, nudTf, nudTw, nudWall, nudMaterial;
        private readonly ComboBox cmbMaterial;
        private readonly CheckBox chkMirror;
        private readonly Label lblDepth, lblWidth, lblTf, lblTw, lblWall;
        private readonly SectionProfilePanel preview;

        /// <summary>
        /// Id of the most recent successful add in this visit; stays 0 until a section has been
        /// added.
        /// </summary>
        public int ResultSection { get; private set; }

        public SectionCreateForm(TowerForm host, IAMSApi api, Action<int> onAdded)
        {
            this.api = api;
            this.host = host;
            this.onAdded = onAdded;

            Text = Strings.Get("Create_Title");
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = Strings.IsRightToLeft;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(560, 520);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            int r = 0;

            var hint = new Label { Text = Strings.Get("Create_Hint"), AutoSize = true, MaximumSize = new Size(500, 0) };
            root.Controls.Add(hint, 0, r);
            root.SetColumnSpan(hint, 2);
            r++;

            root.Controls.Add(new Label { Text = Strings.Get("Create_Shape"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, r);
            cmbShape = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            cmbShape.Items.AddRange(AmsSectionBridge.CreateShapes);
            // Setting index 0 requires CreateShapes to have at least one entry, otherwise WinForms
            // throws.
            cmbShape.SelectedIndex = 0;
            cmbShape.SelectedIndexChanged += (s, e) => { UpdateFieldVisibility(); SuggestName(); UpdatePreview(); };
            root.Controls.Add(cmbShape, 1, r);
            r++;

            root.Controls.Add(new Label { Text = Strings.Get("Create_Name"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, r);
            txtName = new TextBox { Width = 220 };
            root.Controls.Add(txtName, 1, r);
            r++;

            // Defaults are in metres, so the initial Angle suggestion is L100x63x8.
            lblDepth = AddNud(root, ref r, "Create_Depth", out nudDepth, 0.100);
            lblWidth = AddNud(root, ref r, "Create_Width", out nudWidth, 0.063);
            lblTf = AddNud(root, ref r, "Create_Tf", out nudTf, 0.008);
            lblTw = AddNud(root, ref r, "Create_Tw", out nudTw, 0.008);
            lblWall = AddNud(root, ref r, "Create_Wall", out nudWall, 0.005);

            // The mirror box only affects the name, so it is wired separately to SuggestName
            // alone.
            foreach (var nud in new[] { nudDepth, nudWidth, nudTf, nudTw, nudWall })
                nud.ValueChanged += (s, e) => { SuggestName(); UpdatePreview(); };

            string matWarn;
            int defMat = AmsSectionBridge.ResolveMaterialId(api, 0, out matWarn);
            var materials = AmsSectionBridge.ListMaterials(api);
            // Only one material editor is visible: the combo when the API lists materials,
            // otherwise the bare numeric id box with an explanatory note.
            bool materialsFromApi = materials != null && materials.Count > 0;
            root.Controls.Add(new Label { Text = Strings.Get(materialsFromApi ? "Create_Material" : "Import_Material"),
                AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, r);
            cmbMaterial = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Visible = materialsFromApi };
            nudMaterial = new NumericUpDown { Minimum = 0, Maximum = 9999, Value = 0, Width = 100, Visible = !materialsFromApi };
            if (materialsFromApi)
            {
                foreach (var mat in materials)
                    cmbMaterial.Items.Add(mat);
                cmbMaterial.SelectedIndex = AmsSectionBridge.DefaultMaterialPosition(materials, defMat);
            }
            else if (defMat > 0 && defMat <= 9999)
                nudMaterial.Value = defMat;
            var matRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            matRow.Controls.Add(cmbMaterial);
            matRow.Controls.Add(nudMaterial);
            if (!materialsFromApi)
                matRow.Controls.Add(new Label { Text = Strings.Get("Create_MatNoApi"), AutoSize = true, Margin = new Padding(6, 6, 3, 3) });
            root.Controls.Add(matRow, 1, r);
            r++;

            chkMirror = new CheckBox
            {
                Text = Strings.Get("Create_Mirror"),
                AutoSize = true,
                Enabled = AmsSectionBridge.IsMirrorAvailable(api)
            };
            chkMirror.CheckedChanged += (s, e) => SuggestName();
            root.Controls.Add(chkMirror, 1, r);
            r++;

            preview = new SectionProfilePanel { Height = 140, Dock = DockStyle.Fill };
            var previewGroup = new GroupBox { Text = Strings.Get("SecEdit_Preview3D"), Dock = DockStyle.Fill, Height = 150 };
            previewGroup.Controls.Add(preview);
            root.Controls.Add(previewGroup, 0, r);
            root.SetColumnSpan(previewGroup, 2);
            r++;

            lblStatus = new Label { AutoSize = true, ForeColor = Color.FromArgb(0, 110, 40), MaximumSize = new Size(500, 0), Margin = new Padding(3, 4, 3, 4) };
            root.Controls.Add(lblStatus, 0, r);
            root.SetColumnSpan(lblStatus, 2);
            r++;

            // With right-to-left flow, Close is added first and sits at the outer edge, with Add
            // to its left.
            var btns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            // Close carries DialogResult.Cancel and is the CancelButton, so Escape closes the
            // dialog; Add has no DialogResult, so clicking it leaves the form open for further
            // sections.
            var btnClose = new Button { Text = Strings.Get("Btn_Close"), DialogResult = DialogResult.Cancel, Width = 110, Height = 30 };
            var btnApply = new Button { Text = Strings.Get("Btn_AddSection"), Width = 160, Height = 30 };
            btnApply.Click += OnApply;
            btns.Controls.Add(btnClose);
            btns.Controls.Add(btnApply);
            root.Controls.Add(btns, 0, r);
            root.SetColumnSpan(btns, 2);
            CancelButton = btnClose;

            Controls.Add(root);
            // Brings rows, name and preview in line with the initial shape, since the handlers
            // only run on later changes.
            UpdateFieldVisibility();
            SuggestName();
            UpdatePreview();
        }

        // A dimension row: caption + metric value. Returns the caption label so
        // visibility for the row can be toggled together.
        private Label AddNud(TableLayoutPanel root, ref int r, string key, out NumericUpDown nud, double value)
        {
            var lbl = new Label { Text = Strings.Get(key), AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
            nud = new NumericUpDown
            {
                DecimalPlaces = 4, Minimum = 0.0001M, Maximum = 10.0000M,
                Increment = 0.001M, Value = (decimal)value, Width = 120
            };
            root.Controls.Add(lbl, 0, r);
            root.Controls.Add(nud, 1, r);
            r++;
            return lbl;
        }

        /// <summary>
        /// Falls back to Angle when nothing is selected or the item is not a string.
        /// </summary>
        private string Shape { get { return cmbShape.SelectedItem as string ?? "Angle"; } }

        private void UpdateFieldVisibility()
        {
            string s = Shape;
            bool angle = s == "Angle" || s == "UnequalAngle";
            bool i = s == "I" || s == "Channel";
            bool pipe = s == "Pipe";
            bool tube = s == "Tube";
            bool rect = s == "Rect";
            bool circle = s == "Circle";

            lblDepth.Visible = nudDepth.Visible = true;
            if (circle) lblDepth.Text = Strings.Get("Create_Diameter");
            else lblDepth.Text = Strings.Get("Create_Depth");

            lblWidth.Visible = nudWidth.Visible = (angle || i || tube || rect);
            lblTf.Visible = nudTf.Visible = (angle || i);
            lblTw.Visible = nudTw.Visible = i;
            lblWall.Visible = nudWall.Visible = (pipe || tube);
            chkMirror.Visible = s == "UnequalAngle";
            // Mirror is usable only for an unequal angle and only when the API reports it
            // available.
            chkMirror.Enabled = chkMirror.Visible && AmsSectionBridge.IsMirrorAvailable(api);
        }

        // Suggest a name from the shape and numbers. Skipped while the name box
        // has focus.
        private void SuggestName()
        {
            if (txtName.Focused)
                return; // user is editing the name

            string s = Shape;
            // Converts metres to whole millimetres with Math.Round's default half-to-even rule, so
            // 0.0625 gives 62 and 0.0635 gives 64.
            Func<NumericUpDown, int> mm = n => (int)Math.Round((double)n.Value * 1000.0);
            string name;
            if (s == "Angle" || s == "UnequalAngle")
                name = "L" + mm(nudDepth) + "x" + mm(nudWidth) + "x" + mm(nudTf) + (s == "UnequalAngle" && chkMirror.Checked ? "_M" : "");
            else if (s == "I")
                name = "I" + mm(nudDepth) + "x" + mm(nudWidth) + "x" + mm(nudTf) + "x" + mm(nudTw);
            else if (s == "Channel")
                name = "C" + mm(nudDepth) + "x" + mm(nudWidth) + "x" + mm(nudTf);
            else if (s == "Pipe")
                name = "P" + mm(nudDepth) + "x" + mm(nudWall);
            else if (s == "Tube")
                name = "T" + mm(nudDepth) + "x" + mm(nudWidth) + "x" + mm(nudWall);
            else if (s == "Rect")
                name = "R" + mm(nudDepth) + "x" + mm(nudWidth);
            else if (s == "Circle")
                name = "O" + mm(nudDepth);
            else
                return;

            txtName.Text = name;
        }

        // ---- preview -------------------------------------------------------

        // The shape as a table-profile polygon (y right, z up, metres).
        private List<Vec2> BuildProfile()
        {
            // All five values are read whatever the shape; each branch passes on only the ones it
            // needs.
            double depth = (double)nudDepth.Value, width = (double)nudWidth.Value,
                   tf = (double)nudTf.Value, tw = (double)nudTw.Value,
                   wall = (double)nudWall.Value;
            string s = Shape;
            try
            {
                if (s == "Angle" || s == "UnequalAngle")
                    return SectionProfileBuilder.BuildAngle(width, depth, tf);
                if (s == "I")
                    return SectionProfileBuilder.BuildI(width, depth, tf, tw);
                if (s == "Channel")
                    return SectionProfileBuilder.FromDesignation("C", width, depth, tf, tw, 0);
                // Wall is not passed, so Pipe and Circle both draw the same outline from depth and
                // 48 points, and Tube and Rect both draw a plain width-by-depth rectangle.
                if (s == "Pipe" || s == "Circle")
                    return SectionProfileBuilder.BuildCircle(depth, 48);
                if (s == "Tube" || s == "Rect")
                    return SectionProfileBuilder.BuildRect(width, depth);
            }
            catch
            {
                // invalid combination — empty preview
            }
            // Reached for unlisted shapes and after a builder exception; the panel then shows its
            // no-profile message.
            return null;
        }

        private void UpdatePreview()
        {
            preview.Profile = BuildProfile();
            // Setting Profile does not repaint by itself, so the panel is invalidated explicitly.
            preview.Invalidate();
        }

        // ---- apply ---------------------------------------------------------

        private void OnApply(object sender, EventArgs e)
        {
            string name = (txtName.Text ?? "").Trim();
            if (name.Length == 0)
                SuggestName(); // ensure a valid default
            // Read again because SuggestName may leave the box empty, for example when the name
            // box has focus or the shape is unlisted.
            name = (txtName.Text ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, Strings.Get("Msg_SecCreateNeedName"), Strings.Get("Create_Title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            string shape = Shape;
            double depth = (double)nudDepth.Value, width = (double)nudWidth.Value,
                   tf = (double)nudTf.Value, tw = (double)nudTw.Value,
                   wall = (double)nudWall.Value;
            // Requiring visibility drops a mirror tick left over from an earlier unequal-angle
            // choice.
            bool mirror = chkMirror.Visible && chkMirror.Checked;

            // Checked before any material lookup, so a duplicate name costs nothing and is also
            // noted in the status line.
            if (host.SectionNameTaken(name))
            {
                MessageBox.Show(this, Strings.Format("Msg_SecNameExists", name), Strings.Get("Create_Title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                lblStatus.Text = Strings.Format("Msg_SecNotAdded", name);
                return;
            }

            // The combo only has items when materials came from the API; if its selection is not
            // an AmsMaterialChoice, the numeric box value is used.
            int mat = cmbMaterial.Items.Count > 0
                ? ((cmbMaterial.SelectedItem as AmsMaterialChoice)?.Index ?? (int)nudMaterial.Value)
                : (int)nudMaterial.Value;
            // Zero or less means no material was picked, so the bridge resolves one instead.
            if (mat <= 0)
            {
                string w2;
                mat = AmsSectionBridge.ResolveMaterialId(api, 1, out w2);
            }

            bool isI = shape == "I" || shape == "Channel";
            bool isAng = shape == "Angle" || shape == "UnequalAngle";
            bool isPipe = shape == "Pipe";
            bool isTube = shape == "Tube";
            // Fields the shape does not use are stored as 0, so values left in hidden rows from
            // another shape do not travel with the section; a Pipe keeps only Depth and Wall.
            var ps = new PendingSection
            {
                Name = name, Source = PendingSection.SourceCreated, Shape = shape,
                Depth = depth,
                Width = (isAng || isI || isTube || shape == "Rect") ? width : 0,
                Tf = (isAng || isI) ? tf : 0,
                Tw = isI ? tw : 0,
                Wall = (isPipe || isTube) ? wall : 0,
                Material = mat, Mirror = mirror
            };
            int id = host.AddPendingSection(ps);
            // A non-positive id means the host did not add the section; the same name-exists
            // message is shown.
            if (id <= 0)
            {
                MessageBox.Show(this, Strings.Format("Msg_SecNameExists", name), Strings.Get("Create_Title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // The form stays open after a successful add; each later add overwrites ResultSection.
            ResultSection = id;
            lblStatus.Text = Strings.Format("Msg_SecAddedPending", name);
            if (onAdded != null)
                onAdded(id);
        }
    }
}
