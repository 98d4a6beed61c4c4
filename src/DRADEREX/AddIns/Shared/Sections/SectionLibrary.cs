using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DRADEREX.AddIns.Shared.Sections
{
    /// <summary>
    /// Section libraries installed next to the add-in: one CSV file per library in
    /// Data/Sections, named after the library (AISC14M.csv). Lines starting with '#' are notes;
    /// a note "# units: mm" sets the length unit of the rows below it. The first other line
    /// holds the column keys: Category, Label and Designation are text, every other column is a
    /// number stored in <see cref="LibrarySection.Values"/> under its key (D, B, BF, TF, TW, HT,
    /// OD, TDES, A, ...). An empty cell leaves the key out.
    /// </summary>
    public static class SectionLibrary
    {
        private const string Extension = ".csv";

        public static string LibraryFolder()
        {
            string dir = Path.GetDirectoryName(typeof(SectionLibrary).Assembly.Location) ?? "";
            return Path.Combine(Path.Combine(dir, "Data"), "Sections");
        }

        /// <summary>Library names (file names without extension), sorted; none when the folder is missing.</summary>
        public static List<string> ListLibraries(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<string>();
            return Directory.GetFiles(folder, "*" + Extension)
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Reads one library file; throws when it is missing or has no header line.</summary>
        public static List<LibrarySection> Load(string folder, string library)
        {
            string[] lines = File.ReadAllLines(Path.Combine(folder, library + Extension));
            var rows = new List<LibrarySection>();
            string units = "mm";
            string[] keys = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#"))
                {
                    string note = line.TrimStart('#').Trim();
                    if (note.StartsWith("units:", StringComparison.OrdinalIgnoreCase))
                        units = note.Substring(6).Trim().Split(' ')[0];
                    continue;
                }
                string[] cells = line.Split(',').Select(c => c.Trim()).ToArray();
                if (keys == null) { keys = cells; continue; }
                var s = new LibrarySection { Library = library, Units = units };
                for (int i = 0; i < keys.Length && i < cells.Length; i++)
                {
                    string key = keys[i], cell = cells[i];
                    if (cell.Length == 0) continue;
                    if (key.Equals("Category", StringComparison.OrdinalIgnoreCase)) s.Category = cell;
                    else if (key.Equals("Label", StringComparison.OrdinalIgnoreCase)) s.Label = cell;
                    else if (key.Equals("Designation", StringComparison.OrdinalIgnoreCase)) s.Designation = cell;
                    else s.Values[key] = double.Parse(cell, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                rows.Add(s);
            }
            if (keys == null) throw new InvalidDataException("No header line in " + library + Extension);
            return rows;
        }

        /// <summary>Distinct categories in the order they first appear, compared ignoring case.</summary>
        public static List<string> Categories(IEnumerable<LibrarySection> sections)
        {
            return sections.Select(s => s.Category).Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Rows of the category (null = every category) whose label contains the search text,
        /// ignoring case; a blank search keeps every row.
        /// </summary>
        public static List<LibrarySection> Filter(IEnumerable<LibrarySection> sections, string category, string search)
        {
            string text = (search ?? "").Trim();
            return sections
                .Where(s => category == null || s.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
                .Where(s => text.Length == 0 || s.Label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }
    }
}
