using System;
using System.Collections.Generic;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>One catalogue section offered by the section library.</summary>
    public sealed class TowerLibSection
    {
        public double Area;
        public double Depth;
        public double Width;
        public double Thickness;
        public string Name = "";
        public string TypeName = "";
    }

    /// <summary>The section-library sections planned for one member group.</summary>
    public sealed class TowerLibGroupPlan
    {
        public TowerDesignCategory Category;
        public int Listed;
        public int Eligible;
        public int MaterialIndex;

        /// <summary>No problem was found and at least one section was chosen.</summary>
        public bool Usable { get { return Problem.Length == 0 && Chosen.Count > 0; } }

        public string Group = "";
        public string Type = "";
        /// <summary>
        /// Usable also needs at least one section here.
        /// </summary>
        public readonly List<TowerLibSection> Chosen = new List<TowerLibSection>();
        /// <summary>
        /// NaN until it is set.
        /// </summary>
        public double CurrentArea = double.NaN;
        public string MaterialName = "";
        /// <summary>
        /// Empty means no problem was found. Any text makes Usable false even when sections were
        /// chosen.
        /// </summary>
        public string Problem = "";
        public readonly List<int> Indices = new List<int>();
    }
}
