/*
 * Builds the tower dialog's controls in code and rebuilds them whenever the UI language changes.
 * BuildUi stacks four rows: a toolbar with the preset picker and file buttons, a split holding the
 * structure tabs beside a preview pane, an issues list, and an action bar with generate, cancel
 * and progress. Grid edits go through OnGridDirty, which commits check and combo cells at once,
 * and OnGridChanged, which schedules one coalesced preview on a timer. A language switch is
 * marshalled to the UI thread and deferred while busy. Otherwise it snapshots the parameters,
 * disposes every control, rebuilds, and writes the snapshot back with suppressEvents set.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm : Form
    {
        /// <summary>
        /// (Re)builds the whole dialog for the current Strings.Language. Also called on a
        /// live language switch — the text is baked in at construction, and the grids,
        /// toggles and error provider are recreated here, so rebuilding is simpler and more
        /// reliable than mutating every label in place.
        /// </summary>
        private void BuildUi()
        {
            Text = Strings.Get("Title");
            RightToLeft = Strings.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            // RightToLeftLayout mirrors the form's layout only when RightToLeft is Yes, so both
            // properties must follow Strings.IsRightToLeft together.
            RightToLeftLayout = Strings.IsRightToLeft;

            // BuildUi runs again on every language switch, so the ToolTip and ErrorProvider from
            // the previous build are disposed here. They are null on the first build. Every later
            // SetToolTip call in this file uses the new tips, so it must exist before any of the
            // Build* helpers run.
            if (tips != null) tips.Dispose();
            if (errorProvider != null) errorProvider.Dispose();
            tips = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };
            errorProvider = new ErrorProvider
            {
                BlinkStyle = ErrorBlinkStyle.NeverBlink,
                ContainerControl = this
            };

            // Row sizes: the toolbar and the action bar size to their content, the issues panel is
            // fixed at 170 px, and the split takes all remaining height.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 170));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            root.Controls.Add(BuildToolbar(), 0, 0);

            // The geometry grids need room, so the structure tabs share a split with a live
            // preview of the model, drawn from the parameters currently in the grids.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 6
            };
            var structurePane = BuildTabs();
            var previewPane = BuildPreviewPane();

            split.Panel1.Controls.Add(structurePane);
            split.Panel2.Controls.Add(previewPane);
            root.Controls.Add(split, 0, 1);

            // SplitterDistance is set only once the handle exists, when the split has its real
            // width. Example: a width of 1000 gives 550, while a width of 300 gives 165, which is
            // raised to 200.
            split.HandleCreated += (s, e) =>
            {
                try { split.SplitterDistance = Math.Max(200, (int)(split.Width * 0.55)); }
                catch (Exception) { /* window too narrow for the minimums; keep the default */ }
            };

            // The cell positions match the row styles above: row 2 is the fixed 170 px issues
            // panel and row 3 is the auto-sized action bar.
            root.Controls.Add(BuildIssuesPanel(), 0, 2);
            root.Controls.Add(BuildActionBar(), 0, 3);

            // The root table is added to the form only after all four rows are filled.
            Controls.Add(root);
        }

        private Control BuildToolbar()
        {
            // WrapContents lets the toolbar drop buttons onto a second line when the window is
            // narrow, and AutoSize lets that first row grow to hold them.
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 6) };

            toolbar.Controls.Add(MakeLabel("Lbl_Preset"));
            cmbPreset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            // Preset display names are looked up in the string table by preset id.
            foreach (var id in TowerPresets.Ids) cmbPreset.Items.Add(Strings.Get("Preset_" + id));
            // Selecting index 0 assumes at least one preset id exists. The SelectedIndexChanged
            // handler is not attached yet, so this selection does not update the tooltip.
            cmbPreset.SelectedIndex = 0;
            FitPresetDropDown(cmbPreset);
            // The drop-down must fit its content (the longest preset, translated) without
            // ever going off-screen. It has to be recomputed on every DropDown, not once:
            // the width is a property you assign a number, so resizing the combo afterwards
            // doesn't move it, and the UI language can change after construction.
            cmbPreset.HandleCreated += (s, e) => FitPresetDropDown((ComboBox)s);
            cmbPreset.FontChanged += (s, e) => FitPresetDropDown((ComboBox)s);
            cmbPreset.DropDown += (s, e) => FitPresetDropDown((ComboBox)s);
            cmbPreset.SelectedIndexChanged += (s, e) => UpdatePresetTip();
            // This explicit call sets the first tooltip, because the selection at index 0 was made
            // before the handler was attached.
            UpdatePresetTip();
            toolbar.Controls.Add(cmbPreset);

            // The three buttons are stored in fields, so each rebuild replaces them with new
            // instances.
            btnLoadPreset = MakeButton("Btn_LoadPreset", 110, OnLoadPreset);
            btnOpen = MakeButton("Btn_Open", 110, OnOpenFile);
            btnSave = MakeButton("Btn_Save", 110, OnSaveFile);
            tips.SetToolTip(btnOpen, Strings.Get("Tip_Open"));
            tips.SetToolTip(btnSave, Strings.Get("Tip_Save"));
            toolbar.Controls.Add(btnLoadPreset);
            toolbar.Controls.Add(btnOpen);
            toolbar.Controls.Add(btnSave);
            return toolbar;
        }

        /// <summary>
        /// Text comes from the string table by key, so a rebuild re-reads it in the current
        /// language.
        /// </summary>
        private Label MakeLabel(string key)
        {
            return new Label { Text = Strings.Get(key), AutoSize = true, Margin = new Padding(8, 7, 4, 0) };
        }

        /// <summary>
        /// Height is fixed at 28 and only the width varies per caller. The click handler is
        /// attached before the button is returned.
        /// </summary>
        private Button MakeButton(string key, int width, EventHandler click)
        {
            var b = new Button { Text = Strings.Get(key), Width = width, Height = 28, UseVisualStyleBackColor = true };
            b.Click += click;
            return b;
        }

        private Control BuildTabs()
        {
            // The tabs field is replaced on every build, like the grid fields below.
            tabs = new TabControl { Dock = DockStyle.Fill };

            gridMain = NewGrid();
            // Column names such as "Height" are the keys other code uses to find cells.
            // OnGridChanged matches on "Height", so renaming a column here breaks that check.
            // Index is read-only and only shows the level number.
            AddTextColumn(gridMain, "Index", "Col_Index", null, 40, true);
            AddTextColumn(gridMain, "Height", "Col_Height", "Tip_Height", 70);
            AddTextColumn(gridMain, "Width", "Col_Width", "Tip_Width", 70);
            AddCheckColumn(gridMain, "Ring", "Col_Ring", "Tip_Ring");
            AddCheckColumn(gridMain, "Cross", "Col_Cross", "Tip_Cross");
            AddCheckColumn(gridMain, "Diamond", "Col_Diamond", "Tip_Diamond");
            AddCheckColumn(gridMain, "Plus", "Col_Plus", "Tip_Plus");
            AddCheckColumn(gridMain, "Triangle", "Col_Triangle", "Tip_Triangle");
            AddTextColumn(gridMain, "ConnHeight", "Col_ConnHeight", "Tip_ConnHeight", 70);
            // Per-level section overrides: named sections, '*' = inherit from the global
            // cell below — the same editor the member-type grids use.
            AddSectionOverrideColumn(gridMain, "SecChord", "Col_SecChord", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridMain, "SecBracing", "Col_SecBracing", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridMain, "SecRing", "Col_SecRing", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridMain, "SecCross", "Col_SecCross", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridMain, "SecDiamond", "Col_SecDiamond", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridMain, "SecPlus", "Col_SecPlus", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridMain, "SecTriangle", "Col_SecTriangle", "Tip_SecOverride", 110);
            AddCheckColumn(gridMain, "Hip", "Col_Hip", "Tip_Hip");
            // CellValueChanged drives the preview and relabelling. CurrentCellDirtyStateChanged
            // makes check-box edits count immediately instead of when the cell is left.
            gridMain.CellValueChanged += OnGridChanged;
            gridMain.CurrentCellDirtyStateChanged += OnGridDirty;
            // The add button calls AddMainLevelRow. The remove button calls RemoveSelectedRows on
            // gridMain with 2 as its second argument.
            var mainTab = NewTab("Tab_Main", gridMain, MakeButton("Btn_AddLevel", 120, (s, e) => AddMainLevelRow()), MakeButton("Btn_RemoveLevel", 120, (s, e) => RemoveSelectedRows(gridMain, 2)));
            // NewTab puts a single Panel directly on the page, so the first Panel among the page's
            // controls is that wrapper. The button bar inside it is not a direct child of the
            // page.
            tips.SetToolTip(mainTab.Controls.OfType<Panel>().First(), Strings.Get("Tip_MainTab"));

            gridSegments = NewGrid();
            AddTextColumn(gridSegments, "Segment", "Col_Segment", null, 220, true);
            AddTextColumn(gridSegments, "Subdivisions", "Col_Subdivisions", "Tip_Subdiv", 90);
            // A combo column is built by hand here because AddTextColumn and AddCheckColumn only
            // make text and check columns. It is not sortable, for the same reason as the other
            // columns.
            var bracingCol = new DataGridViewComboBoxColumn
            {
                Name = "Bracing",
                HeaderText = Strings.Get("Col_Bracing"),
                ToolTipText = Strings.Get("Tip_Bracing"),
                FlatStyle = FlatStyle.Flat,
                Width = 120,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // The items are the translated names of every BracingType value, in the enum's
            // declared order, looked up as "Bracing_" plus the value name.
            foreach (BracingType t in Enum.GetValues(typeof(BracingType))) bracingCol.Items.Add(Strings.Get("Bracing_" + t));
            gridSegments.Columns.Add(bracingCol);
            AddTextColumn(gridSegments, "Redundant", "Col_Redundant", "Tip_Redundant", 80);
            AddCheckColumn(gridSegments, "RedDiag", "Col_RedDiag", "Tip_RedDiag");
            gridSegments.CellValueChanged += OnGridChanged;
            gridSegments.CurrentCellDirtyStateChanged += OnGridDirty;
            var segTab = NewTab("Tab_Segments", gridSegments);

            // The triangles grid has only text columns, so it gets no dirty handler: OnGridDirty
            // only acts on check and combo cells.
            gridTriangles = NewGrid();
            AddTextColumn(gridTriangles, "Level", "Col_Level", null, 160, true);
            AddTextColumn(gridTriangles, "Heights", "Col_TriHeights", "Tip_TriHeights", 360);
            gridTriangles.CellValueChanged += OnGridChanged;
            var triTab = NewTab("Tab_Triangles", gridTriangles);

            gridAdditional = NewGrid();
            AddTextColumn(gridAdditional, "LevelIndex", "Col_AddLevel", "Tip_AddLevel", 70);
            AddTextColumn(gridAdditional, "RelativeHeight", "Col_RelHeight", "Tip_RelHeight", 80);
            AddCheckColumn(gridAdditional, "Ring", "Col_Ring", "Tip_Ring");
            AddCheckColumn(gridAdditional, "Cross", "Col_Cross", "Tip_Cross");
            AddCheckColumn(gridAdditional, "Diamond", "Col_Diamond", "Tip_Diamond");
            AddCheckColumn(gridAdditional, "Plus", "Col_Plus", "Tip_Plus");
            AddSectionOverrideColumn(gridAdditional, "SecRing", "Col_SecRing", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridAdditional, "SecCross", "Col_SecCross", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridAdditional, "SecDiamond", "Col_SecDiamond", "Tip_SecOverride", 110);
            AddSectionOverrideColumn(gridAdditional, "SecPlus", "Col_SecPlus", "Tip_SecOverride", 110);
            gridAdditional.CellValueChanged += OnGridChanged;
            gridAdditional.CurrentCellDirtyStateChanged += OnGridDirty;
            // The additional grid's add button calls AddAdditionalRow(1, 0.5). Its remove button
            // calls RemoveSelectedRows with 0 as the second argument.
            var addTab = NewTab("Tab_Additional", gridAdditional, MakeButton("Btn_AddAdditional", 140, (s, e) => AddAdditionalRow(1, 0.5)), MakeButton("Btn_RemoveAdditional", 140, (s, e) => RemoveSelectedRows(gridAdditional, 0)));

            var secTab = new TabPage(Strings.Get("Tab_Sections"));
            // The label column is fixed at 280 px and the editor column sizes to its content.
            var secTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
            secTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
            secTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The row indices here are fixed: section rows 0 to 3, options from row 4, the hint at
            // row 6 and group options from row 7. If AddOptionRows changes how many rows it fills,
            // the hint and group rows must move with it.
            nudChord = AddSectionRow(secTable, 0, "Lbl_SecChord", "Tip_SecChord", out txtChordName);
            nudBracing = AddSectionRow(secTable, 1, "Lbl_SecBracing", "Tip_SecBracing", out txtBracingName);
            nudHorizontal = AddSectionRow(secTable, 2, "Lbl_SecHorizontal", "Tip_SecHorizontal", out txtHorizontalName);
            nudAdditional = AddSectionRow(secTable, 3, "Lbl_SecAdditional", "Tip_SecAdditional", out txtAdditionalName);
            var hint = new Label
            {
                Text = Strings.Get("Lbl_SectionsHint"),
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                Margin = new Padding(3, 14, 3, 3)
            };
            // Option rows first, the hint below them, then the group options.
            AddOptionRows(secTable, 4);
            secTable.Controls.Add(hint, 0, 6);
            secTable.SetColumnSpan(hint, 2);
            AddGroupOptionRows(secTable, 7);
            // The table is docked to the top and grows to its content, so AutoScroll lets the page
            // scroll when the rows outgrow it.
            secTab.AutoScroll = true;
            secTab.Controls.Add(secTable);

            // The order of this array is the left-to-right order of the tabs.
            tabs.TabPages.AddRange(new[] { mainTab, segTab, triTab, addTab, secTab, BuildLayoutTab(), BuildArmsTab(), BuildMonopoleTab(), BuildGuyedTab() });
            return tabs;
        }

        /// <summary>
        /// Each section row stores its number in a NumericUpDown that is hidden, one pixel wide and
        /// not a tab stop. The visible TextBox shows the section's name. The returned NumericUpDown
        /// is the value the rest of the form reads, limited to 1 through
        /// TowerValidator.MaxSectionNumber.
        /// </summary>
        private NumericUpDown AddSectionRow(TableLayoutPanel table, int row, string labelKey, string tipKey, out TextBox nameBox)
        {
            var label = new Label
            {
                Text = Strings.Get(labelKey),
                AutoSize = true,
                Margin = new Padding(3, 8, 3, 3)
            };
            var nud = new NumericUpDown { Minimum = 1, Maximum = TowerValidator.MaxSectionNumber, Value = 1, Width = 1, Visible = false, TabStop = false };
            nameBox = new TextBox
            {
                ReadOnly = false,
                Width = 280,
                Height = 23,
                Margin = new Padding(3),
                TabStop = true,
                BackColor = SystemColors.Window
            };
            // The out parameter is copied to a local because a C# lambda cannot capture an out
            // parameter.
            var box = nameBox;
            // Any change to the number refreshes the name box. It schedules a preview unless
            // values are being written in bulk with suppressEvents set.
            nud.ValueChanged += (s, e) =>
            {
                RefreshSectionNameBox(box, (int)nud.Value);
                if (!suppressEvents) SchedulePreview();
            };
            // zeroIsAuto and allowZero are both false here, in line with the NumericUpDown's
            // Minimum of 1.
            BindEditableSectionNameBox(nameBox, nud, zeroIsAuto: false, allowZero: false);
            tips.SetToolTip(nameBox, Strings.Get(tipKey));
            tips.SetToolTip(label, Strings.Get(tipKey));

            table.Controls.Add(label, 0, row);
            var pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            pair.Controls.Add(nud);
            pair.Controls.Add(nameBox);
            pair.Controls.Add(MakePickButton(() => (int)nud.Value, v =>
            {
                // Assigning a NumericUpDown a Value outside Minimum and Maximum throws, so the
                // picked number is clamped first. For example, 0 becomes 1, and anything above
                // MaxSectionNumber becomes that maximum.
                nud.Value = Math.Max(nud.Minimum, Math.Min(nud.Maximum, v));
                // The name box is refreshed explicitly because ValueChanged does not fire when the
                // picked number equals the current value.
                RefreshSectionNameBox(box, (int)nud.Value);
            }));
            table.Controls.Add(pair, 1, row);
            // Value was set to 1 before the handler was attached, so the name box is filled here
            // for that starting value.
            RefreshSectionNameBox(nameBox, (int)nud.Value);
            return nud;
        }

        /// <summary>
        /// Wraps a grid in a panel on a new tab page. When buttons are given, it adds a bar of them
        /// above the grid.
        /// </summary>
        private TabPage NewTab(string titleKey, DataGridView grid, params Button[] buttons)
        {
            var page = new TabPage(Strings.Get(titleKey));
            var panel = new Panel { Dock = DockStyle.Fill };
            grid.Dock = DockStyle.Fill;
            panel.Controls.Add(grid);
            if (buttons.Length > 0)
            {
                var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(2, 4, 2, 2) };
                foreach (var b in buttons) bar.Controls.Add(b);
                panel.Controls.Add(bar);
                // Docking lays out controls from the back of the z-order forward. Sending the
                // top-docked bar to the back and the grid to the front makes the grid fill only
                // the space left below the bar.
                bar.SendToBack();
                grid.BringToFront();
            }
            page.Controls.Add(panel);
            return page;
        }

        /// <summary>
        /// Users cannot add, delete or resize rows directly; rows come from the tab buttons and
        /// from code. One full row is selected at a time, and EditOnEnter opens the cell editor as
        /// soon as a cell is entered.
        /// </summary>
        private DataGridView NewGrid()
        {
            var g = new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                EditMode = DataGridViewEditMode.EditOnEnter,
                ShowCellToolTips = true
            };
            // Bad input is rejected quietly rather than with a modal dialog.
            g.DataError += (s, e) => { e.ThrowException = false; };
            // A long translated header (e.g. Hebrew) must be able to wrap onto two lines.
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            return g;
        }

        /// <summary>Adds a row whose cells already hold the values. Mono's Rows.Add(values) adds the row
        /// before setting them, and on an empty grid the editor that EditOnEnter opens writes "" back.</summary>
        private static int AddFilledRow(DataGridView g, params object[] values)
        {
            var row = new DataGridViewRow();
            row.CreateCells(g, values);
            return g.Rows.Add(row);
        }

        private void AddTextColumn(DataGridView g, string name, string headerKey, string tipKey, int width, bool readOnly = false)
        {
            var col = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = Strings.Get(headerKey),
                Width = width,
                ReadOnly = readOnly,
                // Sorting would scramble the "editing only the last level" rules, and the
                // dependent grids are keyed to the row order of the Model levels.
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // A null tipKey leaves the column without a tooltip, as the read-only index and label
            // columns do.
            if (tipKey != null) col.ToolTipText = Strings.Get(tipKey);
            // Read-only columns are shaded in the control colour so they look different from
            // editable ones.
            if (readOnly) col.DefaultCellStyle.BackColor = SystemColors.Control;
            g.Columns.Add(col);
        }

        /// <summary>
        /// Check columns have a fixed width of 62 px and always take a tooltip key.
        /// </summary>
        private void AddCheckColumn(DataGridView g, string name, string headerKey, string tipKey)
        {
            var col = new DataGridViewCheckBoxColumn
            {
                Name = name,
                HeaderText = Strings.Get(headerKey),
                ToolTipText = Strings.Get(tipKey),
                Width = 62,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            g.Columns.Add(col);
        }

        private Control BuildIssuesPanel()
        {
            // Controls are docked in reverse order of adding. The summary label is added last, so
            // it takes the top 24 px first and the list fills what remains.
            var panel = new Panel { Dock = DockStyle.Fill };

            lblSummary = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font, FontStyle.Bold)
            };
            lstIssues = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                HideSelection = false,
                SmallImageList = BuildIssueImages()
            };
            // The single column is 2000 px wide, wider than the panel, so long messages scroll
            // sideways rather than being cut off.
            lstIssues.Columns.Add(Strings.Get("Lbl_Problems"), 2000);
            lstIssues.DoubleClick += OnIssueDoubleClick;

            panel.Controls.Add(lstIssues);
            panel.Controls.Add(lblSummary);
            return panel;
        }

        /// <summary>
        /// The two icons are stored under the keys "Error" and "Warning", the names by which an
        /// item can pick its icon.
        /// </summary>
        private static ImageList BuildIssueImages()
        {
            return new ImageList
            {
                ImageSize = new Size(16, 16),
                ColorDepth = ColorDepth.Depth32Bit,
                Images =
                {
                    { "Error", SystemIcons.Error.ToBitmap() },
                    { "Warning", SystemIcons.Warning.ToBitmap() }
                }
            };
        }

        private Control BuildActionBar()
        {
            // Row 0 holds four columns: the options flow, the progress bar stretching over the
            // spare width, Generate, and Cancel. Row 1 holds the status label spanning all four.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 4,
                RowCount = 2,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100),
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.AutoSize)
                }
            };

            // The clear/offset toggles lead this row, followed by the Loads, Design,
            // one-click and mast action buttons.
            var optionsPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Both toggles start checked. ApplyLanguage saves and restores them, because a rebuild
            // would otherwise reset them to these defaults.
            chkClearModel = new CheckBox { Text = Strings.Get("Chk_ClearModel"), AutoSize = true, Checked = true, Margin = new Padding(3, 8, 12, 3) };
            tips.SetToolTip(chkClearModel, Strings.Get("Tip_ClearModel"));
            chkNestOffsets = new CheckBox { Text = Strings.Get("Chk_NestOffsets"), AutoSize = true, Checked = true, Margin = new Padding(3, 8, 12, 3) };
            tips.SetToolTip(chkNestOffsets, Strings.Get("Tip_NestOffsets"));
            optionsPanel.Controls.Add(chkClearModel);
            optionsPanel.Controls.Add(chkNestOffsets);

            optionsPanel.Controls.Add(BuildLoadsButton());
            optionsPanel.Controls.Add(BuildDesignButton());
            optionsPanel.Controls.Add(BuildOneClickButton());
            optionsPanel.Controls.Add(BuildMastButton());

            btnGenerate = new Button
            {
                Text = Strings.Get("Btn_Generate"),
                Width = 140,
                Height = 32,
                UseVisualStyleBackColor = true,
                Font = new Font(Font, FontStyle.Bold)
            };
            btnGenerate.Click += OnGenerate;
            tips.SetToolTip(btnGenerate, Strings.Get("Tip_Generate"));

            // Cancel starts disabled.
            btnCancel = new Button { Text = Strings.Get("Btn_Cancel"), Width = 100, Height = 32, UseVisualStyleBackColor = true, Enabled = false };
            btnCancel.Click += OnCancel;
            tips.SetToolTip(btnCancel, Strings.Get("Tip_Cancel"));

            progressBar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Height = 18, Margin = new Padding(3, 8, 3, 3) };
            lblStatus = new Label { Text = Strings.Get("Lbl_Ready"), AutoSize = true, Margin = new Padding(3, 8, 3, 3) };

            panel.Controls.Add(optionsPanel, 0, 0);
            panel.Controls.Add(progressBar, 1, 0);
            panel.Controls.Add(btnGenerate, 2, 0);
            panel.Controls.Add(btnCancel, 3, 0);
            panel.Controls.Add(lblStatus, 0, 1);
            panel.SetColumnSpan(lblStatus, 4);
            return panel;
        }

        // ------------------------------------------------------------------ events

        private void OnGridDirty(object sender, EventArgs e)
        {
            var grid = (DataGridView)sender;
            // Check-box and combo cells are committed as soon as they turn dirty, so
            // CellValueChanged fires on the click itself. Text cells stay uncommitted until
            // editing ends, so typing does not raise a change on every keystroke.
            if (grid.IsCurrentCellDirty && (grid.CurrentCell is DataGridViewCheckBoxCell || grid.CurrentCell is DataGridViewComboBoxCell))
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void OnGridChanged(object sender, DataGridViewCellEventArgs e)
        {
            // suppressEvents is set while code writes values in bulk, so those writes neither
            // relabel nor schedule a preview.
            if (suppressEvents) return;
            // Only an edit to a real row (index 0 or more) in the main grid's Height column
            // relabels the dependent grids. Every other change just schedules the preview.
            if (sender == gridMain && e.RowIndex >= 0 && gridMain.Columns[e.ColumnIndex].Name == "Height")
            {
                RelabelDependentGrids();
            }
            SchedulePreview();
        }

        // Coalesces the flurry of grid events (and None->master cascades) into a
        // single preview refresh, fired from the event loop only.
        private void SchedulePreview()
        {
            // While a run is busy, no preview is scheduled.
            if (busy) return;
            // Stopping and restarting the timer pushes the refresh back a full interval on each
            // event. A burst of edits therefore yields one refresh after the last of them.
            previewTimer.Stop();
            previewTimer.Start();
        }

        /// <summary>
        /// Must not touch a disposed window. The switch is marshalled to the UI thread;
        /// one that arrives while a run is busy is deferred (see ApplyLanguage).
        /// </summary>
        private void OnAmsLanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            if (IsDisposed) return;
            var lang = e.NewLanguage; // copy: EventArgs are not safe to keep
            // BeginInvoke needs a window handle, so marshalling is done only when the handle
            // exists.
            if (InvokeRequired && IsHandleCreated)
            {
                BeginInvoke(new Action(() => ApplyLanguage(lang)));
                return;
            }
            ApplyLanguage(lang);
        }

        private void ApplyLanguage(AmsLanguage requested)
        {
            if (IsDisposed) return;
            // The requested language is normalized first, so the pending value and the comparison
            // below use the same form as Strings.Language.
            var lang = Strings.Normalize(requested);
            if (busy)
            {
                // Only the latest request is kept; an earlier pending language is overwritten.
                pendingLanguage = lang;
                return;
            }
            pendingLanguage = null;
            // A switch to the language already in use rebuilds nothing.
            if (lang == Strings.Language) return;

            // The controls are recreated, so the current parameters, toggles and preset
            // selection are carried across in memory.
            var snapshot = ReadParametersLoose();
            bool clearModel = chkClearModel.Checked;
            bool nestOffsets = chkNestOffsets.Checked;
            int preset = cmbPreset != null ? cmbPreset.SelectedIndex : 0;
            Strings.Language = lang;
            SuspendLayout();
            // The controls are copied to an array first because removing them while enumerating
            // Controls would change the collection mid-loop.
            foreach (var c in Controls.Cast<Control>().ToArray()) { Controls.Remove(c); c.Dispose(); }
            BuildUi();
            suppressEvents = true;
            // Events are suppressed while the snapshot is written back, so the grid changes
            // schedule no previews. The finally block clears the flag even if writing throws.
            try { WriteParameters(snapshot); }
            finally { suppressEvents = false; }
            chkClearModel.Checked = clearModel;
            chkNestOffsets.Checked = nestOffsets;
            // A saved index outside the new item range becomes -1, no selection. A saved -1, a
            // custom structure, also stays -1.
            cmbPreset.SelectedIndex = preset >= 0 && preset < cmbPreset.Items.Count ? preset : -1;
            // The layout runs once here for the whole rebuilt form instead of after every added
            // control.
            ResumeLayout(true);
            // The preview is refreshed directly because the suppressed writes scheduled none.
            RefreshPreview();
        }

        // Items come from the string table — never hard-code a drop-down width. The list is
        // as wide as its longest item plus scroll bar and borders, never narrower than the
        // combo and never wider than the screen. Returns the widest item's text width.
        internal static int FitPresetDropDown(ComboBox cb)
        {
            int widest = 0;
            foreach (var item in cb.Items)
            {
                widest = Math.Max(widest, TextRenderer.MeasureText(cb.GetItemText(item), cb.Font).Width);
            }
            // Example: a widest item of 300 px, a 17 px scroll bar and 1 px borders give 300 + 17
            // + 2 + 8 = 327.
            int wanted = widest + SystemInformation.VerticalScrollBarWidth + 2 * SystemInformation.BorderSize.Width + 8;
            int screenMax = Screen.FromControl(cb).WorkingArea.Width - 16;
            // The result is clamped between the combo's own width and the screen's working width
            // minus 16. With a 260 px combo and a 1280 px work area, 327 stays 327. Short items
            // fall back to 260, and a 1500 px item is cut to 1264.
            cb.DropDownWidth = Math.Max(cb.Width, Math.Min(wanted, screenMax));
            return widest;
        }

        private void UpdatePresetTip()
        {
            // With no selection (index -1) the tooltip uses the translated "Preset_Custom" name
            // instead of the combo's text.
            string name = cmbPreset.SelectedIndex >= 0 ? cmbPreset.Text : Strings.Get("Preset_Custom");
            // The tooltip shows the preset name on its first line and the general preset tip below
            // it.
            tips.SetToolTip(cmbPreset, name + Environment.NewLine + Strings.Get("Tip_Preset"));
        }

        // ------------------------------------------------------------------ preset/file

        /// <summary>Points the preset combo at the entry matching <paramref name="p"/>'s structure,
        /// or clears it (-1) when the structure isn't a stock preset.</summary>
        internal void SyncPresetSelection(TowerParameters p)
        {
            if (cmbPreset == null) return;
            int match = -1;
            try
            {
                // Matching compares the serialized JSON of the whole TowerParameters against each
                // preset's JSON. Every serialized field must be identical, not only the geometry.
                var json = TowerFile.ToJson(p);
                // The loop stops at the first match, so when two presets serialize alike, the
                // lower index wins.
                for (int i = 0; i < TowerPresets.Ids.Length && match < 0; i++)
                {
                    if (TowerFile.ToJson(TowerPresets.Create(TowerPresets.Ids[i])) == json) match = i;
                }
            }
            catch (Exception)
            {
                match = -1;
            }
            // Setting SelectedIndex raises SelectedIndexChanged, which already updates the
            // tooltip. The explicit call below also covers the case where the index was unchanged
            // and no event fired.
            cmbPreset.SelectedIndex = match;
            UpdatePresetTip();
        }

        private void OnLoadPreset(object sender, EventArgs e)
        {
            // Math.Max maps a selection of -1 to index 0, so with nothing selected the first
            // preset is loaded.
            string id = TowerPresets.Ids[Math.Max(0, cmbPreset.SelectedIndex)];
            // This write is not wrapped in suppressEvents, unlike the one in ApplyLanguage, so the
            // grid changes it makes may also schedule a preview.
            WriteParameters(TowerPresets.Create(id));
            SetStatus(Strings.Format("Msg_PresetLoaded", cmbPreset.Text), false);
            // RefreshPreview draws the new parameters at once instead of waiting for the preview
            // timer.
            RefreshPreview();
        }
    }
}
