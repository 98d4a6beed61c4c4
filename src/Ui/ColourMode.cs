using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Shared.Sections;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>Colouring mode: by role, group or section.</summary>
    internal enum ColourMode { Role, Group, Section }
}
