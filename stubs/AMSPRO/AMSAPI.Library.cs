// Stand-in for the host program's API (namespace AMSPRO): the section library surface and section
// properties of the stand-in host, over its library table and its model. It is not the host program.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AMSPRO
{
    public partial class AMSAPI : IAMSSectionLibraryApi, IAMSSectionApi2
    {
        public IReadOnlyList<string> GetLibraryNames() => Libraries.Keys.ToList();

        /// <summary>The shape types present in a library; empty for an unknown library.</summary>
        public IReadOnlyList<string> GetLibrarySectionTypes(string library) => LibrarySections(library, null).Select(s => s.TypeName).Distinct().ToList();

        /// <summary>The library's sections of one shape type (all types when null), sizes in metres.</summary>
        public IReadOnlyList<LibrarySectionInfo> GetLibrarySections(string library, string type) => LibrarySections(library, type);

        private List<LibrarySectionInfo> LibrarySections(string library, string type)
        {
            List<Dictionary<string, string>> rows;
            if (!Libraries.TryGetValue(library ?? "", out rows)) return new List<LibrarySectionInfo>();
            return rows.Select(r => SectionOfRow(library, r))
                .Where(s => string.IsNullOrWhiteSpace(type) || string.Equals(s.Shape.ToString(), type.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(s => new LibrarySectionInfo
                {
                    Name = s.Name, TypeName = s.Shape.ToString(), Area = Properties(s).Area,
                    Depth = s.Depth, Width = s.Width, Thickness = Math.Min(s.Tf, s.Tw > 0 ? s.Tw : s.Tf),
                }).ToList();
        }

        public int ImportLibrarySection(string library, string name, int material) => ImportSectionFromLibrary(library, name, material);

        public bool TryGetSectionProperties(int section, out SectionPropertiesInfo props)
        {
            props = null;
            if (!SectionExists(section)) return false;
            var s = model.Sections[section - 1];
            var p = Properties(s);
            props = new SectionPropertiesInfo { Area = p.Area, I22 = p.I22, I33 = p.I33, J = p.J, MaterialIndex = s.Material };
            return true;
        }
    }
}
