using System.Globalization;
using System.Linq;
using DRADEREX.AddIns.Tower.Shared;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>
    /// Mono-pole platform / arm naming and limits: the arms run from the
    /// ARM_L?_? nodes to a common peak node (EW_PEAK).
    /// </summary>
    public static class TowerArms
    {
        /// <summary>The mono-pole apex node.</summary>
        public const string PeakNodeName = "EW_PEAK";
        public const int MaxPanels = 40;
        public const int MaxArms = 30;

        /// <summary>
        /// NodeName(0, "A") gives "ARM_L1_A"; callers pass a 0-based level.
        /// </summary>
        public static string NodeName(int level, string side)
        {
            // level is written 1-based
            return "ARM_L" + (level + 1).ToString(CultureInfo.InvariantCulture) + "_" + side;
        }
    }
}
