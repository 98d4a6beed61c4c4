// Stand-in for the host program's API (namespace AMSPRO): sections, materials and the section
// library table of the stand-in host. Properties and outlines are computed from each section's
// shape and dimensions. It is not the host program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AMSPRO
{
    public partial class AMSAPI : IAMSSectionApi, IAMSSectionEditApi
    {
        public IReadOnlyList<SectionInfo> GetSectionList()
            => model.Sections.Select((s, i) => new SectionInfo { Index = i + 1, Name = s.Name, Area = Properties(s).Area }).ToList();

        private ModelSection Section(int section)
        {
            if (!SectionExists(section)) throw new ArgumentOutOfRangeException(nameof(section), "Section " + section + " does not exist.");
            return model.Sections[section - 1];
        }

        /// <summary>Depth, flange width and thicknesses (m) of a section.</summary>
        public bool TryGetSection(int index, ref SectionData data)
        {
            if (!SectionExists(index)) return false;
            var s = model.Sections[index - 1];
            data = new SectionData { D = s.Depth, BF = s.Width, TF = s.Tf, TW = s.Tw };
            return true;
        }

        public bool TryGetSectionProfile(int section, out SectionProfileInfo info)
        {
            info = null;
            if (!SectionExists(section)) return false;
            var s = model.Sections[section - 1];
            bool round = s.Shape == FrameSectionShape.Pipe || s.Shape == FrameSectionShape.Circle;
            info = new SectionProfileInfo
            {
                Name = s.Name,
                Designation = Designation(s.Shape),
                TypeName = s.Shape.ToString(),
                Depth = s.Depth,
                Width = s.Width,
                Tf = s.Tf,
                Tw = s.Tw,
                OuterDiameter = round ? s.Depth : 0,
                OuterPolygon = Outline(s)[0].Select(p => new ProfilePoint(p[0], p[1])).ToList(),
            };
            return true;
        }

        private static string Designation(FrameSectionShape shape)
        {
            switch (shape)
            {
                case FrameSectionShape.Angle:
                case FrameSectionShape.UnequalAngle: return "L";
                case FrameSectionShape.DoubleAngle: return "2L";
                case FrameSectionShape.Channel: return "C";
                case FrameSectionShape.DoubleChannel: return "2C";
                case FrameSectionShape.Tee: return "T";
                case FrameSectionShape.Tube: return "BOX";
                case FrameSectionShape.Pipe: return "PIPE";
                case FrameSectionShape.Circle: return "CR";
                case FrameSectionShape.Rect: return "R";
                default: return "I";
            }
        }

        // ----- creating sections and materials -----

        public int EnsureFrameSection(string name, FrameSectionShape shape, FrameSectionDimensions dims, int materialId)
            => EnsureFrameSection(name, shape, dims, materialId, FrameSectionMirror.None);

        public int EnsureFrameSection(string name, FrameSectionShape shape, FrameSectionDimensions dims, int materialId, FrameSectionMirror mirror)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new SectionEditException(SectionEditErrorCode.InvalidInput, "A section needs a name.");
            if (dims == null) throw new SectionEditException(SectionEditErrorCode.InvalidInput, "Section " + name + " has no dimensions.");
            int existing = FindSection(name);
            if (existing > 0) return existing;
            CheckMaterial(materialId);
            return AddSection(new ModelSection
            {
                Name = name.Trim(), Shape = shape, Depth = dims.Depth, Width = dims.Width,
                Tf = dims.Tf, Tw = dims.Tw, Mirror = mirror, Material = materialId,
            });
        }

        private int FindSection(string name)
            => model.Sections.FindIndex(s => string.Equals(s.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) + 1;

        private int AddSection(ModelSection s)
        {
            model.Sections.Add(s);
            Changed();
            return model.Sections.Count;
        }

        private void CheckMaterial(int material)
        {
            if (material < 1 || material > model.Materials.Count)
                throw new SectionEditException(SectionEditErrorCode.MaterialNotFound, "Material " + material + " does not exist.");
        }

        public IReadOnlyList<MaterialInfo> GetMaterials()
            => model.Materials.Select((m, i) => new MaterialInfo
            {
                Index = i + 1, Name = m.Name, IsSteel = m.IsSteel, E = m.E, Nu = m.Nu, Density = m.Density, Fy = m.Fy, Fu = m.Fu,
            }).ToList();

        /// <summary>The material of that name, created when missing; steel is told by its modulus and yield stress.</summary>
        public int EnsureMaterial(string name, double e, double nu, double density, double fy, double fu)
        {
            int at = model.Materials.FindIndex(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) return at + 1;
            if (string.IsNullOrWhiteSpace(name) || !(e > 0) || !(density >= 0))
                throw new SectionEditException(SectionEditErrorCode.InvalidInput, "Material " + name + " needs a name, a modulus and a density.");
            model.Materials.Add(new ModelMaterial
            {
                Name = name, E = e, Nu = nu, Density = density, Fy = fy, Fu = fu,
                IsSteel = e >= 1.9e11 && e <= 2.2e11 && fy > 0,
            });
            Changed();
            return model.Materials.Count;
        }

        // ----- the section library table (Data/Sections/<library>.csv beside this assembly) -----

        private static Dictionary<string, List<Dictionary<string, string>>> libraries;

        private static Dictionary<string, List<Dictionary<string, string>>> Libraries
        {
            get
            {
                if (libraries != null) return libraries;
                var all = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
                string folder = Path.Combine(Path.GetDirectoryName(typeof(AMSAPI).Assembly.Location) ?? "", "Data", "Sections");
                if (Directory.Exists(folder))
                    foreach (string file in Directory.GetFiles(folder, "*.csv").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                        all[Path.GetFileNameWithoutExtension(file)] = ReadTable(file);
                return libraries = all;
            }
        }

        /// <summary>Rows of a library file: a header line of column keys, then one section per line; '#' lines are notes.</summary>
        private static List<Dictionary<string, string>> ReadTable(string file)
        {
            var rows = new List<Dictionary<string, string>>();
            string[] header = null;
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] cells = line.Split(',').Select(c => c.Trim()).ToArray();
                if (header == null) { header = cells; continue; }
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < header.Length && i < cells.Length; i++) row[header[i]] = cells[i];
                rows.Add(row);
            }
            return rows;
        }

        private static double Mm(Dictionary<string, string> row, params string[] keys)
        {
            foreach (string key in keys)
            {
                string text;
                double v;
                if (row.TryGetValue(key, out text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
                    return v * 0.001;
            }
            return 0;
        }

        private static FrameSectionShape ShapeOfCategory(string category)
        {
            string c = (category ?? "").ToUpperInvariant();
            if (c.Contains("UNEQUAL")) return FrameSectionShape.UnequalAngle;
            if (c.Contains("ANGLE")) return FrameSectionShape.Angle;
            if (c.Contains("CHANNEL")) return FrameSectionShape.Channel;
            if (c.Contains("PIPE")) return FrameSectionShape.Pipe;
            if (c.Contains("BOX") || c.Contains("TUBE")) return FrameSectionShape.Tube;
            if (c.Contains("TEE")) return FrameSectionShape.Tee;
            return FrameSectionShape.I;
        }

        /// <summary>A library row as a section of the model, sizes in metres.</summary>
        private static ModelSection SectionOfRow(string library, Dictionary<string, string> row)
        {
            var shape = ShapeOfCategory(row["Category"]);
            var s = new ModelSection { Name = row["Label"], Library = library, Shape = shape };
            if (shape == FrameSectionShape.Angle || shape == FrameSectionShape.UnequalAngle)
            {
                s.Depth = Mm(row, "D");
                s.Width = Mm(row, "B", "BF", "D");
                s.Tf = s.Tw = Mm(row, "TDES", "T", "TF");
            }
            else
            {
                s.Depth = Mm(row, "D", "HT", "OD");
                s.Width = Mm(row, "BF", "B", "OD");
                s.Tf = Mm(row, "TF", "TDES");
                s.Tw = Mm(row, "TW", "TDES");
            }
            return s;
        }

        public IReadOnlyList<string> GetSectionLibraries() => Libraries.Keys.ToList();

        public int ImportSectionFromLibrary(string library, string section) => ImportSectionFromLibrary(library, section, DefaultMaterial());

        public int ImportSectionFromLibrary(string library, string section, int material)
        {
            List<Dictionary<string, string>> rows;
            if (!Libraries.TryGetValue(library ?? "", out rows))
                throw new SectionEditException(SectionEditErrorCode.LibraryNotFound, "Section library " + library + " was not found.");
            var row = rows.FirstOrDefault(r => string.Equals(r["Label"], (section ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (row == null)
                throw new SectionEditException(SectionEditErrorCode.SectionNotFound, "Section " + section + " is not in library " + library + ".");
            int existing = FindSection(row["Label"]);
            if (existing > 0) return existing;
            CheckMaterial(material);
            var s = SectionOfRow(library, row);
            s.Material = material;
            return AddSection(s);
        }

        /// <summary>The first steel material, else the first material; 0 when the model has none.</summary>
        private int DefaultMaterial()
        {
            int steel = model.Materials.FindIndex(m => m.IsSteel);
            return steel >= 0 ? steel + 1 : Math.Min(1, model.Materials.Count);
        }

        // ----- outlines and properties, computed from the dimensions -----

        /// <summary>Outline loops in the section plane (Y across, Z up), about the centroid: the outer loop first, then holes.</summary>
        private static List<List<double[]>> Outline(ModelSection s)
        {
            double d = s.Depth, b = s.Width > 0 ? s.Width : s.Depth, tf = s.Tf, tw = s.Tw > 0 ? s.Tw : s.Tf;
            var loops = new List<List<double[]>>();
            switch (s.Shape)
            {
                case FrameSectionShape.Angle:
                case FrameSectionShape.UnequalAngle:
                    loops.Add(Loop(0, 0, b, 0, b, tf, tf, tf, tf, d, 0, d));
                    break;
                case FrameSectionShape.DoubleAngle:
                    loops.Add(Loop(-b, 0, b, 0, b, tf, tf, tf, tf, d, -tf, d, -tf, tf, -b, tf));
                    break;
                case FrameSectionShape.Channel:
                    loops.Add(Loop(0, 0, b, 0, b, tf, tw, tf, tw, d - tf, b, d - tf, b, d, 0, d));
                    break;
                case FrameSectionShape.Tee:
                    loops.Add(Loop(-tw / 2, 0, tw / 2, 0, tw / 2, d - tf, b / 2, d - tf, b / 2, d, -b / 2, d, -b / 2, d - tf, -tw / 2, d - tf));
                    break;
                case FrameSectionShape.Tube:
                    loops.Add(Rectangle(b, d));
                    loops.Add(Rectangle(b - 2 * tf, d - 2 * tf));
                    break;
                case FrameSectionShape.Pipe:
                    loops.Add(Circle(d));
                    loops.Add(Circle(d - 2 * tf));
                    break;
                case FrameSectionShape.Circle:
                    loops.Add(Circle(d));
                    break;
                case FrameSectionShape.Rect:
                    loops.Add(Rectangle(b, d));
                    break;
                default:
                    {
                        // I and double channel: two flanges and a web, symmetric about both axes.
                        double w = s.Shape == FrameSectionShape.DoubleChannel ? 2 * b : b, h = tw / 2, y = w / 2, z = d / 2;
                        if (s.Shape == FrameSectionShape.DoubleChannel) h = tw;
                        loops.Add(Loop(-y, -z, y, -z, y, -z + tf, h, -z + tf, h, z - tf, y, z - tf, y, z, -y, z, -y, z - tf, -h, z - tf, -h, -z + tf, -y, -z + tf));
                        break;
                    }
            }
            if (s.Mirror == FrameSectionMirror.ReflectAbout2)
                foreach (var loop in loops) { loop.ForEach(p => p[0] = -p[0]); loop.Reverse(); }
            else if (s.Mirror == FrameSectionMirror.ReflectAbout3)
                foreach (var loop in loops) { loop.ForEach(p => p[1] = -p[1]); loop.Reverse(); }
            // Shift to the area centroid.
            var c = Integrate(loops);
            foreach (var loop in loops) foreach (var p in loop) { p[0] -= c[1] / c[0]; p[1] -= c[2] / c[0]; }
            return loops;
        }

        private static List<double[]> Loop(params double[] yz)
        {
            var loop = new List<double[]>();
            for (int i = 0; i + 1 < yz.Length; i += 2) loop.Add(new[] { yz[i], yz[i + 1] });
            return loop;
        }

        private static List<double[]> Rectangle(double w, double h) => Loop(-w / 2, -h / 2, w / 2, -h / 2, w / 2, h / 2, -w / 2, h / 2);

        private static List<double[]> Circle(double diameter)
        {
            var loop = new List<double[]>();
            for (int i = 0; i < 48; i++)
            {
                double a = i * 2 * Math.PI / 48;
                loop.Add(new[] { diameter / 2 * Math.Cos(a), diameter / 2 * Math.Sin(a) });
            }
            return loop;
        }

        /// <summary>Area, first moments (Sy, Sz) and second moments (Iyy about Y, Izz about Z, Iyz) of the loops; holes subtract.</summary>
        private static double[] Integrate(List<List<double[]>> loops)
        {
            var r = new double[6];
            for (int k = 0; k < loops.Count; k++)
            {
                var loop = loops[k];
                var part = new double[6];
                for (int i = 0; i < loop.Count; i++)
                {
                    double y0 = loop[i][0], z0 = loop[i][1], y1 = loop[(i + 1) % loop.Count][0], z1 = loop[(i + 1) % loop.Count][1];
                    double cr = y0 * z1 - y1 * z0;
                    part[0] += cr / 2;
                    part[1] += (y0 + y1) * cr / 6;
                    part[2] += (z0 + z1) * cr / 6;
                    part[3] += (z0 * z0 + z0 * z1 + z1 * z1) * cr / 12;
                    part[4] += (y0 * y0 + y0 * y1 + y1 * y1) * cr / 12;
                    part[5] += (y0 * z1 + 2 * y0 * z0 + 2 * y1 * z1 + y1 * z0) * cr / 24;
                }
                // The outer loop counts positive and every further loop is a hole, whatever their winding.
                double sign = (k == 0 ? 1 : -1) * Math.Sign(part[0]);
                for (int i = 0; i < 6; i++) r[i] += sign * part[i];
            }
            return r;
        }

        /// <summary>Area (m²), second moments about the local axes and the smaller principal one (m⁴), and torsion constant (m⁴).</summary>
        internal struct SectionProps
        {
            public double Area, I22, I33, IMin, J;
        }

        internal static SectionProps Properties(ModelSection s)
        {
            var loops = Outline(s);
            var m = Integrate(loops);
            double iyy = m[3], izz = m[4], iyz = m[5];
            double mean = (iyy + izz) / 2, half = Math.Sqrt((iyy - izz) * (iyy - izz) / 4 + iyz * iyz);
            double d = s.Depth, b = s.Width > 0 ? s.Width : s.Depth, tf = s.Tf, tw = s.Tw > 0 ? s.Tw : s.Tf, j;
            switch (s.Shape)
            {
                case FrameSectionShape.Angle:
                case FrameSectionShape.UnequalAngle: j = (b + d - tf) * tf * tf * tf / 3; break;
                case FrameSectionShape.DoubleAngle: j = 2 * (b + d - tf) * tf * tf * tf / 3; break;
                case FrameSectionShape.Tee: j = (b * tf * tf * tf + (d - tf) * tw * tw * tw) / 3; break;
                case FrameSectionShape.Tube: j = 4 * Math.Pow((b - tf) * (d - tf), 2) * tf / (2 * (b + d - 2 * tf)); break;
                case FrameSectionShape.Pipe:
                case FrameSectionShape.Circle: j = iyy + izz; break;
                case FrameSectionShape.Rect:
                    {
                        double lo = Math.Min(b, d), hi = Math.Max(b, d);
                        j = hi * lo * lo * lo * (1.0 / 3 - 0.21 * lo / hi * (1 - Math.Pow(lo / hi, 4) / 12));
                        break;
                    }
                default: j = (2 * b * tf * tf * tf + (d - 2 * tf) * tw * tw * tw) / 3 * (s.Shape == FrameSectionShape.DoubleChannel ? 2 : 1); break;
            }
            return new SectionProps { Area = m[0], I33 = iyy, I22 = izz, IMin = mean - half, J = j };
        }
    }
}
