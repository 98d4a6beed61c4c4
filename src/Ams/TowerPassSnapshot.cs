using System.Collections.Generic;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// What one pass produced, kept for the whole run. Keeping only the last would leave
    /// nothing to return to when the last step made the design worse.
    /// Pure data: no host types, so the comparison is testable without a model.
    /// </summary>
    public sealed class TowerPassSnapshot
    {
        public int Pass;
        public int Failed;
        public int Insufficient;

        /// <summary>A clean result: nothing failed and nothing left insufficient.</summary>
        public bool Feasible { get { return Failed == 0 && Insufficient == 0; } }

        /// <summary>
        /// NaN when the report gave none; Best compares it as the highest value.
        /// </summary>
        public double MaxRatio = double.NaN;

        /// <summary>
        /// NaN when any member could not be weighed; Best then decides on utilisation.
        /// </summary>
        public double WeightKg = double.NaN;

        /// <summary>Section index per member as the pass was designed. Live member ids only.</summary>
        public readonly Dictionary<int, int> Sections = new Dictionary<int, int>();
    }
}
