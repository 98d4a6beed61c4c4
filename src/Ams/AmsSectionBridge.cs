/*
 * Reads the project's frame sections into sorted catalog entries with display dimension text, and
 * creates, imports or mirrors sections through an edit interface found at run time by reflection.
 * AmsSectionCatalog.Read pulls the section list, then for each section tries the profile and the
 * raw section data, and Dimensions turns these into text such as "0.075 × 0.05 × 0.006".
 * AmsSectionBridge locates IAMSSectionEditApi, the FrameSectionShape and FrameSectionDimensions
 * types, and the EnsureFrameSection and ImportSectionFromLibrary overloads by name, so a host that
 * lacks them yields an error string. A create call normalizes the shape name, validates the
 * dimensions, builds the shape and dimension objects, then invokes the matching overload;
 * WriteSectionInTransaction wraps such a call and commits only on a positive id. The material
 * helpers list materials, pick a default list position and resolve an id, falling back to steel,
 * then the first material, then a created one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Static helpers that turn the AMS section list into SectionEntry rows and format profile
    /// dimensions; nothing is cached between calls.
    /// </summary>
    public static class AmsSectionCatalog
    {
        /// <summary>Lee TODAS las secciones del proyecto actual por API 2.7 (GetSectionList),
        /// enriquecidas con SectionData (API 2.9: D/BF/TF/TW) y la descripción TEDDS
        /// (GetSectionProfile). Best effort por sección. Nunca lanza.</summary>
        public static List<SectionEntry> Read(IAMSApi api, out string error)
        {
            // A null return means the list could not be read, with error set; an empty list means
            // the API returned no sections or a null list.
            error = null;
            if (api == null) { error = "No AMS connection."; return null; }
            IReadOnlyList<SectionInfo> list;
            try { list = api.GetSectionList(); }
            catch (Exception ex) { error = ex.Message; return null; }

            // The profile lookup needs IAMSSectionApi; without it, entries carry only index, name
            // and area, and HasProfile is not set.
            var sectionApi = api as IAMSSectionApi;
            var result = new List<SectionEntry>();
            if (list == null) return result;
            // Cleared by the first profile lookup that throws, so the remaining sections skip the
            // lookup instead of failing one after another.
            bool profilesAvailable = sectionApi != null;
            foreach (var s in list)
            {
                if (s == null) continue;
                // A null name is stored as an empty string, so entry names are never null.
                var e = new SectionEntry { Index = s.Index, Name = s.Name ?? "", Area = s.Area };
                if (profilesAvailable)
                {
                    try
                    {
                        SectionProfileInfo info;
                        if (sectionApi.TryGetSectionProfile(s.Index, out info) && info != null)
                        {
                            // The designation is preferred for Shape; the type name is used only
                            // when the designation is null or empty.
                            e.Shape = string.IsNullOrEmpty(info.Designation)
                                ? (info.TypeName ?? "") : info.Designation;
                            double[] data = null;
                            // Raw D, BF, TF and TW come from the concrete AMSAPI type, not the
                            // interface; if the cast fails, TryGetSection returns false or it
                            // throws, data stays null and Dimensions works from the profile alone.
                            var root = api as AMSAPI;
                            if (root != null)
                            {
                                try
                                {
                                    var sd = default(AMSPRO.SectionData);
                                    if (root.TryGetSection(s.Index, ref sd))
                                        data = new[] { sd.D, sd.BF, sd.TF, sd.TW };
                                }
                                catch (Exception) { }
                            }
                            e.Dimensions = Dimensions(info, data);
                            e.HasProfile = true;
                        }
                    }
                    catch (Exception)
                    {
                        profilesAvailable = false;
                    }
                }
                result.Add(e);
            }
            // Ordered by section index ascending, whatever order the API returned.
            result.Sort((a, b) => a.Index.CompareTo(b.Index));
            return result;
        }

        /// <summary>
        /// Returns the Index of the first entry whose trimmed name equals the trimmed input
        /// ignoring case, e.g. " hea200 " matches "HEA200"; entries with blank names never match,
        /// and a blank input or no match gives null.
        /// </summary>
        public static int? FindIdByName(IList<SectionEntry> catalog, string name)
        {
            if (catalog == null || string.IsNullOrWhiteSpace(name)) return null;
            string wanted = name.Trim();
            for (int i = 0; i < catalog.Count; i++)
            {
                var entry = catalog[i];
                if (entry == null) continue;
                string entryName = (entry.Name ?? "").Trim();
                if (entryName.Length != 0 && string.Equals(entryName, wanted, StringComparison.OrdinalIgnoreCase))
                    return entry.Index;
            }
            return null;
        }

        /// <summary>
        /// Profile-only formatting: angles then use Depth, Width or OuterDiameter, and the larger
        /// of Tf and Tw.
        /// </summary>
        public static string Dimensions(SectionProfileInfo info)
        {
            return Dimensions(info, null);
        }

        /// <summary>
        /// An angle is a designation of exactly L or 2L after trimming, or a type name containing
        /// ANGLE in any case; info must be non-null here.
        /// </summary>
        public static bool IsAngle(SectionProfileInfo info)
        {
            string designation = (info.Designation ?? "").Trim().ToUpperInvariant();
            string typeName = (info.TypeName ?? "").ToUpperInvariant();
            return designation == "L" || designation == "2L" || typeName.Contains("ANGLE");
        }

        /// <summary>
        /// With mm set the value is taken as millimetres and divided by 1000, otherwise it is kept.
        /// NaN, infinity, zero and negatives give 0, so the caller falls back to profile values.
        /// Example: 75 in millimetres becomes 0.075, while 0.075 in metres stays 0.075.
        /// </summary>
        private static double Metres(double v, bool mm)
        {
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) return 0;
            return mm ? v / 1000 : v;
        }

        public static string Dimensions(SectionProfileInfo info, double[] sectionData)
        {
            if (info == null) return "";
            // Up to four decimals in the current culture, so 0.075 prints as "0,075" under a
            // comma-decimal culture and 0.00004 prints as "0".
            Func<double, string> fmt = v => v.ToString("0.####", CultureInfo.CurrentCulture);
            if (IsAngle(info))
            {
                double leg1 = 0, leg2 = 0, thickness = 0;
                // For angles, D and BF are read as the two legs and the larger of TF and TW as the
                // thickness. The legs tell the unit: a leg above 5 means all four values are
                // millimetres, so a thin leg of 5 or less is converted with them. Example: data
                // {75, 50, 6, 5} gives "0.075 × 0.05 × 0.006", and {50, 50, 5, 5} "0.05 × 0.05 × 0.005".
                if (sectionData != null && sectionData.Length >= 4)
                {
                    bool mm = sectionData[0] > 5 || sectionData[1] > 5;
                    leg1 = Metres(sectionData[0], mm);
                    leg2 = Metres(sectionData[1], mm);
                    thickness = Math.Max(Metres(sectionData[2], mm), Metres(sectionData[3], mm));
                }
                // Any value still 0 after the section data falls back to the profile: leg1 to
                // Depth, leg2 to Width or else OuterDiameter, thickness to the larger of Tf and
                // Tw.
                if (leg1 <= 0) leg1 = info.Depth;
                if (leg2 <= 0) leg2 = info.Width > 0 ? info.Width : info.OuterDiameter;
                if (thickness <= 0) thickness = Math.Max(info.Tf, info.Tw);
                // A missing second leg repeats the first, as for an equal angle; without a first
                // leg nothing is shown at all.
                if (leg2 <= 0) leg2 = leg1;
                if (leg1 <= 0) return "";
                // The thickness is left off when no source gave a positive value, e.g. "0.05 ×
                // 0.05".
                return fmt(leg1) + " × " + fmt(leg2) + (thickness > 0 ? " × " + fmt(thickness) : "");
            }

            string designation = (info.Designation ?? "").Trim().ToUpperInvariant();
            // Any profile with a positive outer diameter is formatted as round, e.g. OuterDiameter
            // 0.1 and Tw 0.005 give "⌀0.1 × 0.005".
            if (info.OuterDiameter > 0)
                return "⌀" + fmt(info.OuterDiameter) + (info.Tw > 0 ? " × " + fmt(info.Tw) : "");
            // Only when depth and width are both non-positive is the text empty; otherwise both
            // are printed, even if one of them is 0.
            if (info.Depth <= 0 && info.Width <= 0) return "";
            string text = fmt(info.Depth) + " × " + fmt(info.Width);
            bool angle = designation == "L" || designation == "2L";
            double flange = angle ? Math.Max(info.Tf, info.Tw) : info.Tf;
            if (flange > 0) text = text + " × " + fmt(flange);
            // The web thickness follows a slash only when it differs from the flange, e.g. Depth
            // 0.2, Width 0.1, Tf 0.008 and Tw 0.0056 give "0.2 × 0.1 × 0.008 / 0.0056".
            if (info.Tw > 0 && !angle && Math.Abs(info.Tw - info.Tf) > 1e-12)
                text = text + " / " + fmt(info.Tw);
            return text;
        }
    }

    /// <summary>
    /// Reaches the section-editing members only through reflection, so each entry point returns
    /// null or false with an error text when the host lacks them.
    /// </summary>
    internal static class AmsSectionBridge
    {
        /// <summary>
        /// Two legs closer than this count as equal when choosing between Angle and UnequalAngle.
        /// </summary>
        public const double LegTolerance = 1e-06;

        /// <summary>
        /// Shape names listed for creation; each one is a value NormalizeCreateShape can return and
        /// has a factory case in TryBuildShapeDims.
        /// </summary>
        public static readonly string[] CreateShapes = { "Angle", "UnequalAngle", "I", "Channel", "Pipe", "Tube", "Rect", "Circle" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsEditAvailable(IAMSApi api)
        {
            // True exactly when the connection object implements an interface whose full name is
            // AMSPRO.IAMSSectionEditApi.
            return GetEditInterface(api) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsMirrorAvailable(IAMSApi api)
        {
            if (api == null) return false;
            try
            {
                // Mirroring needs both the FrameSectionMirror enum and the five-argument
                // EnsureFrameSection; a type or member that fails to load counts as unavailable.
                return FindMirrorEnum(api) != null && FindEnsureMirrorOverload(api) != null;
            }
            catch (TypeLoadException) { return false; }
            catch (MissingMethodException) { return false; }
        }

        private static Type GetEditInterface(IAMSApi api)
        {
            if (api == null) return null;
            try
            {
                // The interface is matched by full name, not by a compile-time type, and its Type
                // is returned so callers can find members on it by name.
                return api.GetType().GetInterfaces().FirstOrDefault(t => t.FullName == "AMSPRO.IAMSSectionEditApi");
            }
            catch (TypeLoadException) { return null; }
            catch (MissingMethodException) { return null; }
        }

        private static Type FindMirrorEnum(object api)
        {
            if (api == null) return null;
            // The enum is searched first in the assembly of the connection's own type, then in the
            // assembly defining the edit interface; passing false makes GetType return null
            // instead of throwing.
            var mirror = api.GetType().Assembly.GetType("AMSPRO.FrameSectionMirror", false);
            if (mirror != null) return mirror;
            var edit = GetEditInterface(api as IAMSApi);
            if (edit != null)
            {
                mirror = edit.Assembly.GetType("AMSPRO.FrameSectionMirror", false);
                if (mirror != null) return mirror;
            }
            return null;
        }

        private static MethodInfo FindEnsureMirrorOverload(object api)
        {
            if (api == null) return null;
            // Interface methods are searched first, then the public instance methods of the
            // concrete type; in both cases the overload is recognised by five parameters whose
            // last type has the simple name FrameSectionMirror.
            foreach (var iface in api.GetType().GetInterfaces())
            {
                if (iface.FullName != "AMSPRO.IAMSSectionEditApi") continue;
                foreach (var method in iface.GetMethods())
                {
                    if (method.Name != "EnsureFrameSection") continue;
                    var pars = method.GetParameters();
                    if (pars.Length == 5 && pars[4].ParameterType.Name == "FrameSectionMirror")
                        return method;
                }
            }
            foreach (var method in api.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (method.Name != "EnsureFrameSection") continue;
                var pars = method.GetParameters();
                if (pars.Length == 5 && pars[4].ParameterType.Name == "FrameSectionMirror")
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Takes the first EnsureFrameSection with four parameters, without checking their types.
        /// </summary>
        private static MethodInfo FindEnsure4(Type edit)
        {
            if (edit == null) return null;
            foreach (var method in edit.GetMethods())
            {
                if (method.Name == "EnsureFrameSection" && method.GetParameters().Length == 4)
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Returns the first ImportSectionFromLibrary with argc parameters, or null.
        /// </summary>
        private static MethodInfo FindImport(Type edit, int argc)
        {
            if (edit == null) return null;
            foreach (var method in edit.GetMethods())
            {
                if (method.Name == "ImportSectionFromLibrary" && method.GetParameters().Length == argc)
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Maps aliases to canonical shape names ignoring case; unknown names come back trimmed
        /// with their casing kept. For angles, a width of 0 or within LegTolerance of the depth
        /// gives Angle, e.g. (75, 50) gives UnequalAngle and (50, 50) gives Angle.
        /// </summary>
        public static string NormalizeCreateShape(string shapeName, double depth, double width)
        {
            string trimmed = (shapeName ?? "").Trim();
            string upper = trimmed.ToUpperInvariant();
            if (upper == "ANGLE" || upper == "UNEQUALANGLE" || upper == "L" || upper == "EQUALANGLE")
            {
                if (width > 0 && Math.Abs(width - depth) > LegTolerance)
                    return "UnequalAngle";
                return "Angle";
            }
            if (upper == "I" || upper == "W" || upper == "H" || upper == "HE" || upper == "IPE") return "I";
            if (upper == "C" || upper == "U" || upper == "UPN" || upper == "CHANNEL") return "Channel";
            if (upper == "T" || upper == "TEE") return "Tee";
            if (upper == "TUBE" || upper == "BOX" || upper == "RHS" || upper == "SHS") return "Tube";
            if (upper == "PIPE" || upper == "CHS") return "Pipe";
            if (upper == "CIRCLE" || upper == "ROUND" || upper == "ROD") return "Circle";
            if (upper == "RECT" || upper == "RECTANGLE" || upper == "BAR") return "Rect";
            return trimmed;
        }

        public static bool ValidateCreateDims(string shapeName, double depth, double width, double flangeThickness, double webThickness, double wallThickness, out string error)
        {
            error = null;
            double tf = flangeThickness;
            // For these checks a web or wall thickness of 0 or less is replaced by the flange
            // thickness.
            double tw = webThickness > 0 ? webThickness : flangeThickness;
            double wall = wallThickness > 0 ? wallThickness : flangeThickness;
            // Rejects zero, negatives, NaN and infinity.
            Func<double, bool> positive = v => v > 0 && !double.IsNaN(v) && !double.IsInfinity(v);
            // Case-sensitive on canonical names, so the shape should already be normalized; a name
            // with no case below passes without any check.
            switch (shapeName)
            {
                case "Angle":
                case "UnequalAngle":
                case "DoubleAngle":
                    {
                        // The angle thickness is the flange thickness, else the web thickness, and
                        // the second leg defaults to the first; e.g. legs 75 and 50 pass with
                        // thickness 6 but fail with 50.
                        double thickness = tf > 0 ? tf : webThickness;
                        double leg2 = width > 0 ? width : depth;
                        if (!positive(depth) || !positive(thickness))
                            error = "depth and thickness must be > 0";
                        else if (thickness >= Math.Min(depth, leg2))
                            error = "thickness must be smaller than both legs";
                        break;
                    }
                case "I":
                case "Channel":
                case "DoubleChannel":
                    if (!positive(depth) || !positive(width) || !positive(tf) || !positive(tw))
                        error = "depth, width, tf and tw must be > 0";
                    else if (2 * tf >= depth || tw >= width)
                        error = "flanges/web too thick for the depth/width";
                    break;
                case "Tee":
                    if (!positive(depth) || !positive(width) || !positive(tf) || !positive(tw))
                        error = "depth, width, tf and tw must be > 0";
                    else if (tf >= depth || tw >= width)
                        error = "flange/web too thick for the depth/width";
                    break;
                case "Pipe":
                    if (!positive(depth) || !positive(wall))
                        error = "diameter and wall must be > 0";
                    else if (2 * wall >= depth)
                        error = "wall too thick for the diameter";
                    break;
                case "Tube":
                    if (!positive(depth) || !positive(width) || !positive(wall))
                        error = "depth, width and wall must be > 0";
                    else if (2 * wall >= Math.Min(depth, width))
                        error = "wall too thick for the depth/width";
                    break;
                case "Rect":
                    if (!positive(depth) || !positive(width))
                        error = "depth and width must be > 0";
                    break;
                case "Circle":
                    if (!positive(depth))
                        error = "diameter must be > 0";
                    break;
            }
            return error == null;
        }

        /// <summary>
        /// Builds the boxed FrameSectionShape value and a FrameSectionDimensions object from the
        /// host assembly's static factories; the name must already be canonical, because the
        /// factory switch is case-sensitive.
        /// </summary>
        public static bool TryBuildShapeDims(Type edit, string shapeName, double depth, double width, double flangeThickness, double webThickness, double wallThickness, out object shape, out object dims, out string error)
        {
            shape = null;
            dims = null;
            error = null;
            if (edit == null) { error = "IAMSSectionEditApi not available"; return false; }
            var shapeType = edit.Assembly.GetType("AMSPRO.FrameSectionShape", false);
            var dimsType = edit.Assembly.GetType("AMSPRO.FrameSectionDimensions", false);
            if (shapeType == null || dimsType == null)
            {
                error = "FrameSectionShape/Dimensions missing (API 2.9)";
                return false;
            }
            string name = (shapeName ?? "").Trim();
            try
            {
                // Parse ignores case, so a name the enum accepts can still miss every case below
                // and end in the unsupported-shape error.
                shape = Enum.Parse(shapeType, name, true);
            }
            catch (Exception)
            {
                error = "Unknown shape: " + name;
                return false;
            }
            try
            {
                MethodInfo factory;
                object[] args;
                switch (name)
                {
                    case "Angle":
                    case "UnequalAngle":
                    case "DoubleAngle":
                        factory = dimsType.GetMethod("Angle", new[] { typeof(double), typeof(double), typeof(double) });
                        // Angles pass two legs and one thickness: the flange thickness, or the web
                        // thickness when that is 0 or less.
                        args = new object[] { depth, width, flangeThickness > 0 ? flangeThickness : webThickness };
                        break;
                    case "I":
                    case "Channel":
                    case "Tee":
                    case "DoubleChannel":
                        factory = dimsType.GetMethod("Flanged", new[] { typeof(double), typeof(double), typeof(double), typeof(double) });
                        args = new object[] { depth, width, flangeThickness, webThickness };
                        break;
                    case "Pipe":
                        factory = dimsType.GetMethod("Pipe", new[] { typeof(double), typeof(double) });
                        // For a pipe depth is the diameter; pipe and tube walls default to the
                        // flange thickness.
                        args = new object[] { depth, wallThickness > 0 ? wallThickness : flangeThickness };
                        break;
                    case "Tube":
                        factory = dimsType.GetMethod("Tube", new[] { typeof(double), typeof(double), typeof(double) });
                        args = new object[] { depth, width, wallThickness > 0 ? wallThickness : flangeThickness };
                        break;
                    case "Rect":
                        factory = dimsType.GetMethod("Rect", new[] { typeof(double), typeof(double) });
                        args = new object[] { depth, width };
                        break;
                    case "Circle":
                        factory = dimsType.GetMethod("Circle", new[] { typeof(double) });
                        args = new object[] { depth };
                        break;
                    default:
                        error = "Shape not supported for create: " + name;
                        return false;
                }
                if (factory == null)
                {
                    error = "FrameSectionDimensions factory missing for " + name;
                    return false;
                }
                // The factory is static, so the target is null; an exception it throws arrives
                // wrapped, and its inner message becomes the error.
                dims = factory.Invoke(null, args);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int? TryEnsureUnequalAngle(IAMSApi api, string name, double depth, double width, double thickness, int materialId, out string error)
        {
            // Both thicknesses get the leg thickness, and the wall is 0 because angles do not use
            // it.
            return TryEnsureFrameSection(api, name, "UnequalAngle", depth, width, thickness, thickness, 0, materialId, false, out error);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int? TryEnsureMirroredUnequalAngle(IAMSApi api, string name, double depth, double width, double thickness, int materialId, out string error)
        {
            // Same as TryEnsureUnequalAngle but asks for the ReflectAbout2 mirror, which needs the
            // five-argument overload.
            return TryEnsureFrameSection(api, name, "UnequalAngle", depth, width, thickness, thickness, 0, materialId, true, out error);
        }

        /// <summary>
        /// Runs name check, edit interface lookup, normalize, validate, build shape and dimensions,
        /// then EnsureFrameSection; the first failing step returns null with error set, and the
        /// host's result is converted to int.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int? TryEnsureFrameSection(IAMSApi api, string name, string shapeName, double depth, double width, double flangeThickness, double webThickness, double wallThickness, int materialId, bool reflectAbout2, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(name)) { error = "Section name is required"; return null; }
            var edit = GetEditInterface(api);
            if (edit == null) { error = "IAMSSectionEditApi not available"; return null; }
            shapeName = NormalizeCreateShape(shapeName, depth, width);
            if (!ValidateCreateDims(shapeName, depth, width, flangeThickness, webThickness, wallThickness, out error))
                return null;
            object shape, dims;
            if (!TryBuildShapeDims(edit, shapeName, depth, width, flangeThickness, webThickness, wallThickness, out shape, out dims, out error))
                return null;
            try
            {
                if (reflectAbout2)
                {
                    var mirrorType = FindMirrorEnum(api);
                    if (mirrorType == null)
                    {
                        error = "FrameSectionMirror type not found (API 2.11)";
                        return null;
                    }
                    // This Parse is case-sensitive and throws if the enum has no ReflectAbout2
                    // member; the general catch turns that into the error text.
                    object mirror = Enum.Parse(mirrorType, "ReflectAbout2");
                    var ensureMirror = FindEnsureMirrorOverload(api);
                    if (ensureMirror == null)
                    {
                        error = "EnsureFrameSection mirror overload missing (API 2.11)";
                        return null;
                    }
                    // The name is trimmed before it reaches the host, so surrounding spaces never
                    // become part of the section name.
                    return Convert.ToInt32(ensureMirror.Invoke(api, new object[] { name.Trim(), shape, dims, materialId, mirror }));
                }
                var ensure = FindEnsure4(edit);
                if (ensure == null)
                {
                    error = "EnsureFrameSection(4) missing (API 2.9)";
                    return null;
                }
                return Convert.ToInt32(ensure.Invoke(api, new object[] { name.Trim(), shape, dims, materialId }));
            }
            catch (TargetInvocationException ex)
            {
                // Exceptions thrown inside the host method arrive wrapped, so the inner message is
                // reported when present.
                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> TryGetSectionLibraries(IAMSApi api, out string error)
        {
            error = null;
            var edit = GetEditInterface(api);
            if (edit == null) { error = "IAMSSectionEditApi not available"; return null; }
            try
            {
                // GetMethod by name alone throws AmbiguousMatchException when there are overloads;
                // the general catch reports that as the error.
                var method = edit.GetMethod("GetSectionLibraries");
                if (method == null)
                {
                    error = "GetSectionLibraries missing (API 2.9)";
                    return null;
                }
                var names = new List<string>();
                // Any enumerable result is accepted and each non-null item is turned into text
                // with Convert.ToString; a result that is not enumerable yields an empty list.
                var items = method.Invoke(api, null) as IEnumerable;
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        if (item != null) names.Add(Convert.ToString(item));
                    }
                }
                return names;
            }
            catch (TargetInvocationException ex)
            {
                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int? TryImportFromLibrary(IAMSApi api, string libraryName, string sectionName, int materialId, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(libraryName)) { error = "Library name is required"; return null; }
            if (string.IsNullOrWhiteSpace(sectionName)) { error = "Section name is required"; return null; }
            var edit = GetEditInterface(api);
            if (edit == null) { error = "IAMSSectionEditApi not available"; return null; }
            try
            {
                // A positive material id prefers the three-argument overload, otherwise the
                // two-argument one, and the other count is tried if the preferred one is absent;
                // the three-argument form without a positive id is given material 1.
                var import = materialId > 0 ? FindImport(edit, 3) : FindImport(edit, 2);
                if (import == null)
                    import = FindImport(edit, 2) ?? FindImport(edit, 3);
                if (import == null)
                {
                    error = "ImportSectionFromLibrary missing (API 2.9)";
                    return null;
                }
                var args = import.GetParameters().Length == 3
                    ? new object[] { libraryName.Trim(), sectionName.Trim(), materialId > 0 ? materialId : 1 }
                    : new object[] { libraryName.Trim(), sectionName.Trim() };
                return Convert.ToInt32(import.Invoke(api, args));
            }
            catch (TargetInvocationException ex)
            {
                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int? WriteSectionInTransaction(IAMSApi api, string transactionName, Func<int?> action, out string error)
        {
            error = null;
            if (api == null) { error = "No AMS connection."; return null; }
            if (action == null) { error = "No write action."; return null; }
            IAMSTransaction transaction = null;
            try
            {
                // A blank transaction name falls back to a fixed label.
                transaction = api.BeginTransaction(string.IsNullOrWhiteSpace(transactionName) ? "Tower sections" : transactionName);
                int? id = action();
                if (!id.HasValue || id.Value <= 0)
                {
                    // Disposed without Commit; exceptions from Dispose are swallowed so that the
                    // null result still reaches the caller.
                    try { transaction.Dispose(); } catch { }
                    return null;
                }
                transaction.Commit();
                return id;
            }
            catch (Exception ex)
            {
                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                try
                {
                    if (transaction != null) transaction.Dispose();
                }
                catch { }
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<AmsMaterialChoice> ListMaterials(IAMSApi api)
        {
            var edit = api == null ? null : GetEditInterface(api);
            if (edit == null) return null;
            try
            {
                var method = edit.GetMethod("GetMaterials", Type.EmptyTypes);
                var items = method != null ? method.Invoke(api, null) as IEnumerable : null;
                if (items == null) return null;
                var result = new List<AmsMaterialChoice>();
                foreach (var item in items)
                {
                    if (item == null) continue;
                    var type = item.GetType();
                    var indexProp = type.GetProperty("Index");
                    var nameProp = type.GetProperty("Name");
                    var steelProp = type.GetProperty("IsSteel");
                    if (indexProp == null) continue;
                    object steel = steelProp != null ? steelProp.GetValue(item, null) : null;
                    result.Add(new AmsMaterialChoice
                    {
                        Index = Convert.ToInt32(indexProp.GetValue(item, null)),
                        Name = nameProp != null ? Convert.ToString(nameProp.GetValue(item, null)) : null,
                        IsSteel = steel is bool && (bool)steel,
                    });
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first steel material wins; previous is matched against Index only when none is
        /// steel, and position 0 is the fallback. E.g. [concrete #1, steel #2] with previous 1
        /// gives 1, the steel row; a null or empty list gives -1.
        /// </summary>
        public static int DefaultMaterialPosition(IList<AmsMaterialChoice> list, int previous)
        {
            if (list == null || list.Count == 0) return -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].IsSteel) return i;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (previous > 0 && list[i].Index == previous) return i;
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ResolveMaterialId(IAMSApi api, int preferred, out string note)
        {
            note = null;
            var edit = GetEditInterface(api);
            if (edit == null) return preferred > 0 ? preferred : 1;
            try
            {
                var getMaterials = edit.GetMethod("GetMaterials");
                var ensureMaterial = edit.GetMethod("EnsureMaterial");
                var materials = getMaterials != null ? getMaterials.Invoke(api, null) as IEnumerable : null;
                if (preferred > 0 && materials != null)
                {
                    foreach (var m in materials)
                    {
                        // Index and IsSteel are read by reflection on each item's runtime type; an
                        // item without them makes the lookup throw, which lands in the catch.
                        if (m != null && Convert.ToInt32(m.GetType().GetProperty("Index").GetValue(m, null)) == preferred)
                            return preferred;
                    }
                }
                if (materials != null)
                {
                    object steel = null;
                    object first = null;
                    foreach (var m in materials)
                    {
                        if (m == null) continue;
                        if (first == null) first = m;
                        object isSteel = m.GetType().GetProperty("IsSteel").GetValue(m, null);
                        if (isSteel is bool && (bool)isSteel)
                        {
                            steel = m;
                            break;
                        }
                    }
                    var chosen = steel ?? first;
                    if (chosen != null)
                        return Convert.ToInt32(chosen.GetType().GetProperty("Index").GetValue(chosen, null));
                }
                if (ensureMaterial != null)
                {
                    // Reached only when GetMaterials gave no usable item; the fixed arguments are
                    // passed by position, so the host method must take six parameters in this
                    // order.
                    int id = Convert.ToInt32(ensureMaterial.Invoke(api, new object[] { "Steel S355", 2.1e11, 0.3, 7850d, 3.55e8, 5.1e8 }));
                    note = "created material Steel S355";
                    return id;
                }
                return preferred > 0 ? preferred : 1;
            }
            catch (Exception ex)
            {
                note = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return preferred > 0 ? preferred : 1;
            }
        }
    }

    /// <summary>
    /// One material row for selection lists; Index is the host's material id, which
    /// ResolveMaterialId and the create methods use.
    /// </summary>
    public sealed class AmsMaterialChoice
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool IsSteel { get; set; }

        public override string ToString()
        {
            // Shows the name, or "#" plus Index when the name is empty, and marks non-steel
            // materials with a trailing asterisk, e.g. "#3 *".
            return (string.IsNullOrEmpty(Name) ? "#" + Index : Name) + (IsSteel ? "" : " *");
        }
    }
}
