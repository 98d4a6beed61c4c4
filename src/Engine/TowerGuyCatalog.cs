using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>
    /// One steel-wire-rope row of the guy catalogue (Data/guy_catalog.json); missing numeric
    /// values are null.
    /// </summary>
    public sealed class TowerGuyCatalogRow
    {
        public string Name = "";
        public double? Grade_MPa;   // wire strength grade, MPa
        public double? d_mm;        // rope diameter, mm
        public double? A_mm2;       // metallic area, mm²
        public double? E_MPa;       // elastic modulus, MPa
        public double? w_N_m;       // weight, N/m
        public double? B_kN;        // breaking load, kN
        public string Standard = "";     // e.g. "EN 12385-4"
        public string Construction = ""; // e.g. "1×19 strand"
        public string Source = "";       // provenance tag
        public bool Verified;            // false = needs verification
        public string Note = "";
        /// <summary>True when no numeric property is set.</summary>
        [JsonIgnore] public bool Empty => new double?[] { Grade_MPa, d_mm, A_mm2, E_MPa, w_N_m, B_kN }.All(x => x == null);
    }
    public sealed class TowerGuyCatalog
    {
        public const string FileName = "guy_catalog.json";
        public int Version = 1;
        public List<TowerGuyCatalogRow> Rows = new List<TowerGuyCatalogRow>();

        /// <summary>
        /// A null input or a null result gives an empty catalogue; malformed JSON still throws
        /// here.
        /// </summary>
        public static TowerGuyCatalog Parse(string json) { return JsonConvert.DeserializeObject<TowerGuyCatalog>(json ?? "") ?? new TowerGuyCatalog(); }

        /// <summary>The installed catalogue (add-in\Data\guy_catalog.json), or null when absent/unreadable.</summary>
        public static TowerGuyCatalog LoadDefault()
        {
            try
            {
                // The path is resolved against the add-in assembly folder, not the working
                // directory.
                string p = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(TowerGuyCatalog).Assembly.Location) ?? "", "Data"), FileName);
                // Both a missing file and any read or parse failure give null, so callers cannot
                // tell them apart.
                return System.IO.File.Exists(p) ? Parse(System.IO.File.ReadAllText(p)) : null;
            }
            catch (Exception) { return null; }
        }
    }
}
