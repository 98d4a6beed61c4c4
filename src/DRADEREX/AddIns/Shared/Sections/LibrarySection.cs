/*
 * Holds one library section's text fields and named numeric values, and derives common dimensions
 * by trying several value keys in turn.
 */
using System;
using System.Collections.Generic;

namespace DRADEREX.AddIns.Shared.Sections
{
    public sealed class LibrarySection
    {
        public string Library = "";
        public string Category = "";
        public string Label = "";
        public string Designation = "";
        public string Units = "mm";
        /// <summary>
        /// Keys ignore case, so "tf" and "TF" name the same value.
        /// </summary>
        public readonly Dictionary<string, double> Values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the first present, positive value among the keys in order, or 0.
        /// </summary>
        public double Get(params string[] keys)
        {
            foreach (var key in keys)
            {
                double value;
                if (Values.TryGetValue(key, out value) && value > 0) return value;
            }
            return 0;
        }

        /// <summary>
        /// With only OD present, a round section gets it as both depth and width.
        /// </summary>
        public double Depth { get { return Get("D", "HT", "OD", "CBBRB_Height"); } }
        public double Width { get { return Get("BF", "B", "OD", "CBBRB_Width"); } }
        public double Tf { get { return Get("TF", "TDES"); } }
        public double Tw { get { return Get("TW", "TDES"); } }
        public double Area { get { return Get("A"); } }

        public override string ToString()
        {
            return Label;
        }
    }
}
