using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// The defaults mean not available with a NaN total until Of fills them in.
    /// </summary>
    public sealed class TowerWeightResult
    {
        public bool Available;

        // Total mass in kilograms. NaN when any member could not be weighed, so a pass with one
        // unweighable member never compares as lighter than one that was fully weighed.
        public double TotalKg = double.NaN;

        /// <summary>Members with an assigned section at the time.</summary>
        public int Members;

        /// <summary>Members that could not be weighed; any of them makes <see cref="TotalKg"/> NaN.</summary>
        public int MissingArea;

        /// <summary>Weighed, but their material carries no density, so the working density was applied.</summary>
        public int FallbackDensity;

        /// <summary>The total covers every member and can be shown without qualification.</summary>
        public bool Complete { get { return Available && MissingArea == 0; } }
    }

    /// <summary>
    /// Member mass:
    ///
    ///   mass = cross-section * axial member length * density
    ///
    ///   cross-section   TryGetSectionProperties(sectionIndex).Area on the section interface.
    ///   length          GetFrameList() -> FrameData.Length, the member's axial length.
    ///   density         GetMaterials(): density is held per material, so the material a
    ///                   section is assigned is read across by its material index.
    /// </summary>
    public static class TowerWeight
    {
        /// <summary>Host interface names. Compared by FullName and matched by member rather than compiled against, so a build that lacks one degrades this to "not available" instead of failing to load.</summary>
        public const string SectionApi2Name = "AMSPRO.IAMSSectionApi2";
        public const string SectionEditName = "AMSPRO.IAMSSectionEditApi";

        private static Type Iface(object api, string name)
        {
            return api == null ? null : api.GetType().GetInterfaces().FirstOrDefault(t => t.FullName == name);
        }

        public static bool Available(object api) { return Iface(api, SectionApi2Name) != null; }

        /// <summary>
        /// Cross-section area of one assigned section, in the model's area unit, and its
        /// material index. NaN when the section cannot be read, so the library degrades to
        /// "members missing" rather than failing to weigh anything. Non-positive areas are
        /// treated as missing rather than weightless.
        /// </summary>
        public static double Area(object api, int section, out int material)
        {
            material = -1;
            Type t = Iface(api, SectionApi2Name);
            if (t == null) return double.NaN;
            var m = t.GetMethod("TryGetSectionProperties");
            if (m == null) return double.NaN;

            // The second slot receives the out parameter; reflection writes it back into this
            // array.
            object[] a = { section, null };
            // A false return or a null out value counts as unreadable.
            try { if (!(bool)m.Invoke(api, a) || a[1] == null) return double.NaN; }
            catch (Exception) { return double.NaN; }

            var props = a[1] as AMSPRO.SectionPropertiesInfo;
            if (props == null) return double.NaN;
            material = props.MaterialIndex;
            // A zero, negative or NaN area gives NaN, which counts the member as missing.
            return props.Area > 0 && !double.IsNaN(props.Area) ? props.Area : double.NaN;
        }

        /// <summary>
        /// Density of every material in the model, keyed by material index. Empty when the
        /// material list cannot be read, in which case every member falls back as if it had
        /// no density of its own.
        /// </summary>
        public static Dictionary<int, double> Densities(object api)
        {
            var result = new Dictionary<int, double>();
            Type t = Iface(api, SectionEditName);
            if (t == null) return result;
            // Only the parameterless overload is used.
            var m = t.GetMethod("GetMaterials", Type.EmptyTypes);
            if (m == null) return result;

            try
            {
                var list = m.Invoke(api, null) as IEnumerable;
                if (list == null) return result;
                foreach (object o in list)
                {
                    var mat = o as AMSPRO.MaterialInfo;
                    // On a duplicate index, the later material wins.
                    if (mat != null) result[mat.Index] = mat.Density;
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Weigh every member of <paramref name="frameSections"/>. A material without a positive
        /// density is weighed with <paramref name="fallbackDensity"/>; a frame list that cannot
        /// be read returns an unavailable result.
        /// </summary>
        public static TowerWeightResult Of(AMSPRO.IAMSApi api, IDictionary<int, int> frameSections, double fallbackDensity)
        {
            var r = new TowerWeightResult();
            if (api == null || frameSections == null || !Available(api)) return r;
            r.Available = true;

            Dictionary<int, double> lengths;
            // An unreadable frame list, including one with a duplicate index, makes the whole
            // result unavailable.
            try { lengths = api.GetFrameList().ToDictionary(f => f.Index, f => f.Length); }
            catch (Exception) { r.Available = false; return r; }

            Dictionary<int, double> densities = Densities(api);
            // Cached per section index, so members sharing a section read its properties once. An
            // unreadable section is cached as NaN too.
            var areaCache = new Dictionary<int, KeyValuePair<double, int>>();
            double totalKg = 0;

            foreach (var kv in frameSections)
            {
                // Counts every entry, weighed or not.
                r.Members++;
                KeyValuePair<double, int> got;
                if (!areaCache.TryGetValue(kv.Value, out got))
                {
                    int mat;
                    double a = Area(api, kv.Value, out mat);
                    got = new KeyValuePair<double, int>(a, mat);
                    areaCache[kv.Value] = got;
                }

                double len;
                // A missing or non-positive length also counts the member under MissingArea.
                if (double.IsNaN(got.Key) || !lengths.TryGetValue(kv.Key, out len) || len <= 0)
                { r.MissingArea++; continue; }

                double rho;
                // An unknown material index or a non-positive density uses the fallback and is
                // counted.
                if (!densities.TryGetValue(got.Value, out rho) || rho <= 0)
                {
                    rho = fallbackDensity;
                    r.FallbackDensity++;
                }

                // Area 0.002, length 5 and density 7850 add 78.5.
                totalKg += got.Key * len * rho;
            }

            // A part weighed before the first unweighable member is still inside totalKg, so
            // the total is withheld entirely rather than shown as the weight of just the
            // members that happened to be read.
            r.TotalKg = r.MissingArea > 0 ? double.NaN : totalKg;
            return r;
        }
    }
}
