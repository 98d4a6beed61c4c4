using System.Windows.Forms;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>The add-in's start: the host calls it with its API object, this add-in's settings store and its main window.</summary>
    public static class TowerAddIn
    {
        public static void Run(IAMSApi api, IAddInSettings settings, IWin32Window owner)
        {
            using (var form = new TowerForm(api, settings)) form.ShowDialog(owner);
        }
    }
}
