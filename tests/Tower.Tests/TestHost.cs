using System.Collections.Generic;
using System.Windows.Forms;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>The host stand-in as the host example sets it up (steel and sections 1–4 from the library table),
    /// with its message boxes recorded and its confirmations answered instead of shown.</summary>
    internal class TestHost : AMSAPI
    {
        public readonly List<string> Messages = new List<string>();
        public bool ConfirmAnswer = true;

        public TestHost(AmsLanguage language = AmsLanguage.EnUs) : base(language)
        {
            EnsureMaterial("Steel S355", 2.1e11, 0.3, 7850, 355e6, 510e6);
            foreach (string s in new[] { "L102X102X9.5", "L64X64X6.4", "L51X51X4.8", "L76X76X6.4" })
                ImportSectionFromLibrary("AISC14M", s);
        }

        public override void ShowMessage(string message, string title, MessageBoxIcon icon) => Messages.Add(message);

        public override bool ShowConfirm(string message, string title)
        {
            Messages.Add(message);
            return ConfirmAnswer;
        }
    }
}
