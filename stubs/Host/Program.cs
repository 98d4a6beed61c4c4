// The host example: a stand-in for the host program's main window (not the host itself). It makes the
// stand-in model with a steel material and the sections the presets use, starts the Tower add-in from a
// button, switches the host language and shows the model's counts.
using System;
using System.Drawing;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ui;

namespace Host
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new HostWindow());
        }
    }

    internal sealed class HostWindow : Form
    {
        private readonly AMSAPI api = new AMSAPI();
        private readonly Label counts = new Label { AutoSize = true, Padding = new Padding(0, 8, 0, 0) };

        public HostWindow()
        {
            Text = "AMS host example (F12: language)";
            Size = new Size(640, 140);
            StartPosition = FormStartPosition.CenterScreen;
            api.EnsureMaterial("Steel S355", 2.1e11, 0.3, 7850, 355e6, 510e6);
            foreach (string s in new[] { "L102X102X9.5", "L64X64X6.4", "L51X51X4.8", "L76X76X6.4" })
                api.ImportSectionFromLibrary("AISC14M", s);

            var tower = new Button { Text = "Tower…", Width = 120, Height = 30 };
            tower.Click += (s, e) => { TowerAddIn.Run(api, new AddInSettings("Tower"), this); ShowCounts(); };
            var language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            language.Items.AddRange(new object[] { "English", "العربية", "Русский" });
            language.SelectedIndex = 0;
            language.SelectedIndexChanged += (s, e) =>
                api.SetLanguage(new[] { AmsLanguage.EnUs, AmsLanguage.ArSa, AmsLanguage.RuRu }[language.SelectedIndex]);
            // The add-in's form is modal and disables this window, so F12 also steps the language choice.
            Application.AddMessageFilter(new LanguageKey(() => language.SelectedIndex = (language.SelectedIndex + 1) % 3));

            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            bar.Controls.AddRange(new Control[] { tower, language, counts });
            Controls.Add(bar);
            api.ViewRefreshed += (s, e) => ShowCounts();
            ShowCounts();
        }

        private void ShowCounts()
        {
            counts.Text = "Joints " + api.JointCount + "   Frames " + api.FrameCount + "   Sections " + api.SectionCount
                + "   Cables " + ((IAMSModelClearApi)api).CableCount;
        }
    }

    /// <summary>F12 anywhere in the host, the add-in's dialogs included, switches the host language.</summary>
    internal sealed class LanguageKey : IMessageFilter
    {
        private const int KeyDown = 0x0100;
        private readonly Action next;

        public LanguageKey(Action next) { this.next = next; }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != KeyDown || (Keys)(int)m.WParam != Keys.F12) return false;
            next();
            return true;
        }
    }
}
