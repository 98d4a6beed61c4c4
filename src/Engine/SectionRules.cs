using System;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Engine
{
    // Optimizer rule for one design category: whether it is optimized, which
    // sections it may use (Families/CustomList/LibraryType) and its thickness
    // and depth limits.
    public sealed class TowerSectionRule
    {
        public TowerDesignCategory Category;
        public bool Optimize = true;
        public string Families = "ANGLE";
        public string CustomList = "";
        public string LibraryType = "";
        public double MinThicknessMm;
        public double MaxDepthMm;

        /// <summary>
        /// A shallow copy; reassigning any field of the copy leaves the original rule unchanged.
        /// </summary>
        public TowerSectionRule Clone() => (TowerSectionRule)MemberwiseClone();
    }

    // Connection preset for one design category.
    public sealed class TowerConnSettings
    {
        public TowerDesignCategory Category;
        public bool Enabled;
        public string Type = "";
        public string Leg = "";
        public string AngleLeg = "";
        public int Holes;
        public double HoleDiaMm;
        public double LengthMm;
        public double SpacingMm;
        public double GapMm;

        /// <summary>
        /// A shallow copy, the same as TowerSectionRule.Clone.
        /// </summary>
        public TowerConnSettings Clone() => (TowerConnSettings)MemberwiseClone();
    }
}
