/*
 * Keeps a list of user-defined "pending" sections that AMS does not have yet, gives them ids at or
 * above PendingIdBase, and offers them in the catalog alongside the real AMS sections. Sections
 * enter the list from the library picker or the create dialog. The list is saved as JSON in the
 * add-in settings. At Create, ReconcilePendingWithAms and ResolvePendingSections map each pending
 * id to a real AMS id, and ApplyPendingMap rewrites every Section* integer in the Tower parameters
 * through RemapSections. After any change to the list, sectionCatalogLoaded and shapeCache are
 * reset so the catalog and preview shapes are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Shared;
using AMSPRO;
using Newtonsoft.Json;
using SectionLib = DRADEREX.AddIns.Shared.Sections;

namespace DRADEREX.AddIns.Tower.Ui
{
    internal sealed partial class TowerForm
    {
        /// <summary>Every section no longer editable by hand (model or placed pending) carries a
        /// Name:# tag. The box accepts either the name or the #number.</summary>
        private void CommitSectionNameBox(TextBox box,
                                          NumericUpDown nud,
                                          bool zeroIsAuto, bool allowZero)
        {
            // A box or control that is gone or already disposed is ignored, so the numeric
            // control's value stays as it was.
            if (box == null || nud == null || box.IsDisposed) return;
            // The previous id is captured first so that every rejection path can put the box back
            // to what it showed before the edit.
            int before = (int)nud.Value;
            string typed = box.Text ?? "";
            int resolved;
            // Text that resolves to no section shows a warning naming the trimmed input, then puts
            // the box back to the old id.
            if (!TryResolveSectionCellText(typed, zeroIsAuto, out resolved))
            {
                MessageBox.Show(this,
                    Strings.Format("Msg_SecNameUnknown", typed.Trim()),
                    Strings.Get("Tab_Sections"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshSectionNameBox(box, before);
                return;
            }
            // When allowZero is false, a result of zero or below (the "auto" value) is rejected
            // without any message.
            if (!allowZero && resolved <= 0)
            {
                RefreshSectionNameBox(box, before);
                return;
            }
            // The id is clamped to the control's range, so a pending id above Maximum ends up as
            // Maximum. When the clamped value equals the current one, ValueChanged does not fire,
            // so the box has to be refreshed here instead.
            decimal target = Math.Max(nud.Minimum, Math.Min(nud.Maximum, resolved));
            if (nud.Value != target)
                nud.Value = target;
                // ValueChanged runs the committed logic and refreshes the box
            else
                RefreshSectionNameBox(box, (int)nud.Value);
        }
        private int ReadSectionCell(DataGridView g, int row, string column)
        {
            // The section id is read from the cell itself through GetSectionCellId, not from the
            // text it shows.
            return GetSectionCellId(g.Rows[row].Cells[column]);
        }
        internal int ImportSectionInteractive(Action<int> onAdded = null)
        {
            // When section editing is unavailable, the user is told and 0 is returned, which
            // callers treat as "nothing added".
            if (!AmsSectionBridge.IsEditAvailable(api))
            {
                api.ShowMessage(Strings.Get("Msg_SecEditUnavailable"), Strings.Get("Title"), MessageBoxIcon.Information);
                return 0;
            }
            string libErr;
            // An empty or null library list is passed to the picker as null. libErr is not used
            // here.
            List<string> libs = AmsSectionBridge.TryGetSectionLibraries(api, out libErr);
            // Holds the id of the most recent section added while the dialog is open. The dialog
            // can add several sections, and only the last one is returned.
            int last = 0;
            using (SectionLib.SectionPickerForm dlg = new SectionLib.SectionPickerForm(
                Strings.Language, libs != null && libs.Count > 0 ? libs : null, lastPickLibrary, lastPickLabel, null))
            {
                // The handler runs once per pick. Returning null means nothing happened. A string
                // is a status message for the picker: either "not added" for a name already in
                // use, or "added as pending".
                dlg.AddHandler = delegate(SectionLib.LibrarySection sec)
                {
                    string name = (sec.Label ?? "").Trim();
                    string lib = (sec.Library ?? "").Trim();
                    if (name.Length == 0 || lib.Length == 0) return null;
                    // The library and label are remembered before the name check, so the next
                    // picker opens on this choice even if it was rejected.
                    lastPickLibrary = lib;
                    lastPickLabel = name;
                    if (SectionNameTaken(name))
                    {
                        MessageBox.Show(dlg, Strings.Format("Msg_SecNameExists", name),
                            Strings.Get("Import_Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return Strings.Format("Msg_SecNotAdded", name);
                    }
                    // The material id is resolved when the section is picked.
                    // ResolvePendingSections uses it later instead of resolving it again.
                    int mat = AmsSectionBridge.ResolveMaterialId(api, 0, out _);
                    // Library dimensions are converted to metres. Area is scaled by the square of
                    // the factor. For example, 10 cm² becomes 10 × 0.01 × 0.01 = 0.001 m².
                    double f = LengthFactor(sec.Units);
                    PendingSection p = new PendingSection
                    {
                        Name = name,
                        Source = PendingSection.SourceLibrary,
                        Library = lib,   // AMS library name (not the DLL's)
                        Shape = sec.Category == "STEEL_ANGLE" ? "L" : (string.IsNullOrEmpty(sec.Designation) ? sec.Category : sec.Designation),
                        Depth = sec.Depth * f,
                        Width = sec.Width * f,
                        Tf = sec.Tf * f,
                        Tw = sec.Tw * f,
                        Area = sec.Area * f * f,
                        Material = mat,
                    };
                    // AddPendingSection checks the name again and returns 0 on failure. In that
                    // case no id is recorded and onAdded is not called.
                    int id = AddPendingSection(p);
                    if (id <= 0) return null;
                    last = id;
                    if (onAdded != null) onAdded(id);
                    return Strings.Format("Msg_SecAddedPending", name);
                };
                dlg.ShowDialog(this);
            }
            return last;
        }
        private static double LengthFactor(string units)
        {
            // Units are matched after trimming, case-insensitively. An empty, null or unrecognised
            // unit counts as millimetres.
            string u = (units ?? "").Trim().ToLowerInvariant();
            if (u == "m") return 1.0;
            if (u == "cm") return 0.01;
            if (u == "in" || u == "inch") return 0.0254;
            if (u == "ft") return 0.3048;
            return 0.001;   // mm and anything unknown
        }
        internal int CreateSectionInteractive(Action<int> onAdded = null)
        {
            if (!AmsSectionBridge.IsEditAvailable(api))
            {
                api.ShowMessage(Strings.Get("Msg_SecEditUnavailable"), Strings.Get("Title"), MessageBoxIcon.Information);
                return 0;
            }
            // The create dialog does its own adding and calls onAdded. ResultSection is its final
            // id, or presumably 0 when cancelled.
            using (SectionCreateForm dlg = new SectionCreateForm(this, api, onAdded))
            {
                dlg.ShowDialog(this);
                return dlg.ResultSection;
            }
        }

        // ----------------------------- pending sections --------------------------

        internal List<PendingSection> PendingSections
        {
            get
            {
                // The list is loaded lazily on first access and cached from then on, even when it
                // is empty. A failed load is not tried again in this session.
                if (pendingSections == null)
                {
                    pendingSections = new List<PendingSection>();
                    try
                    {
                        string json = settings != null
                            ? settings.Get<string>(SettingPendingSections, null) : null;
                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            // Entries that are null, nameless, or have an id below PendingIdBase
                            // are dropped. This keeps IsPendingId true for every kept entry.
                            List<PendingSection> sl = JsonConvert.DeserializeObject<List<PendingSection>>(json);
                            if (sl != null)
                                pendingSections.AddRange(sl.Where(x => x != null && x.Id >= PendingIdBase
                                                               && !string.IsNullOrWhiteSpace(x.Name)));
                        }
                    }
                    catch (Exception) { }   // a broken blob must not lose the valid settings
                }
                return pendingSections;
            }
        }
        private void SavePendingSections()
        {
            // With no settings store the list lives only in memory. A failed save is logged as a
            // warning and is not raised.
            if (settings == null) return;
            try
            {
                settings.Set<string>(SettingPendingSections, JsonConvert.SerializeObject(PendingSections));
                settings.Save();
            }
            catch (Exception ex)
            {
                if (api != null) api.Log("Tower: could not save pending sections: " + ex.Message, AMSPRO.LogLevel.Warning);
            }
        }
        /// <summary>
        /// Ids at or above PendingIdBase refer to pending entries. Lower ids are AMS section
        /// numbers.
        /// </summary>
        internal static bool IsPendingId(int id) { return id >= PendingIdBase; }

        internal PendingSection FindPending(int id)
        {
            return PendingSections.FirstOrDefault(p => p.Id == id);
        }
        internal bool SectionNameTaken(string name)
        {
            // A blank name is never reported as taken. The AMS catalog is checked first, then
            // pending names, compared trimmed and case-insensitively.
            string n = (name ?? "").Trim();
            if (n.Length == 0) return false;
            List<SectionEntry> ams = AmsCatalog(false);
            if (ams != null && AmsSectionCatalog.FindIdByName(ams, n).HasValue) return true;
            return PendingSections.Any(p => string.Equals((p.Name ?? "").Trim(), n, StringComparison.OrdinalIgnoreCase));
        }
        internal int AddPendingSection(PendingSection s)
        {
            // A section that is null, unnamed or already taken is refused with 0. Callers treat 0
            // or less as failure.
            if (s == null || string.IsNullOrWhiteSpace(s.Name) || SectionNameTaken(s.Name)) return 0;
            s.Name = s.Name.Trim();
            // An area that is missing, zero, negative or NaN is replaced by the value computed
            // from the dimensions.
            if (!(s.Area > 0)) s.Area = PendingArea(s);   // couplings / mods don't carry an area
            // The new id is one above the highest existing pending id and never below
            // PendingIdBase. For example, with ids Base and Base+2 present, the new id is Base+3.
            // Ids freed by deletion are not reused while a higher id remains.
            int next = PendingIdBase;
            foreach (PendingSection p in PendingSections) next = Math.Max(next, p.Id + 1);
            s.Id = next;
            PendingSections.Add(s);
            // The list is saved at once, and the catalog and shape cache are reset so the new
            // entry shows up in both.
            SavePendingSections();
            sectionCatalogLoaded = false;   // pending is part of the catalog
            shapeCache.Clear();
            return s.Id;
        }
        private IEnumerable<SectionEntry> PendingEntries(List<SectionEntry> ams)
        {
            // Entries are produced lazily. A pending name that AMS already has is skipped, so the
            // catalog does not list the same section twice.
            foreach (PendingSection p in PendingSections)
            {
                if (ams != null && AmsSectionCatalog.FindIdByName(ams, p.Name).HasValue) continue;
                // A library pick is passed through. Every other source value is reported as
                // SourceCreated.
                yield return new SectionEntry
                {
                    Index = p.Id,
                    Name = p.Name,
                    Shape = p.Shape ?? "",
                    Dimensions = PendingDimensions(p),
                    Area = p.Area > 0 ? p.Area : PendingArea(p),
                    Source = p.Source == PendingSection.SourceLibrary ? SectionEntry.SourceLibrary : SectionEntry.SourceCreated,
                };
            }
        }
        private static string PendingDimensions(PendingSection p)
        {
            Func<double, string> f = v => v.ToString("0.####", CultureInfo.CurrentCulture);
            string sh = p.Shape ?? "";
            if (sh == "Pipe") return "⌀" + f(p.Depth) + " × " + f(p.Wall);
            if (sh == "Circle") return "⌀" + f(p.Depth);
            List<string> d = new List<string>();
            if (p.Depth > 0) d.Add(f(p.Depth));
            if (p.Width > 0) d.Add(f(p.Width));
            if (sh == "Tube" && p.Wall > 0) d.Add(f(p.Wall));
            else if (p.Tf > 0 && sh != "Rect") d.Add(f(p.Tf));
            string s = string.Join(" × ", d);
            if ((sh == "I" || sh == "Channel") && p.Tw > 0 && Math.Abs(p.Tw - p.Tf) > 1e-12) s = s + " / " + f(p.Tw);
            return s;
        }
        /// <summary>Bucket any AMS shape into the geometry the area functions understand.</summary>
        private static string ShapeKind(string shape)
        {
            // The checks run in order, so the first bucket that matches wins. A name containing
            // "ANGLE" is always L. A shape that matches no bucket is returned upper-cased, and
            // PendingArea and PendingShape then give 0 or null for it.
            string s = (shape ?? "").Trim().ToUpperInvariant();
            if (s == "ANGLE" || s == "UNEQUALANGLE" || s == "L" || s.Contains("ANGLE")) return "L";
            if (s == "I" || s.Contains("I_SECTION") || s == "W" || s == "H") return "I";
            if (s == "CHANNEL" || s == "C" || s == "U" || s.Contains("CHANNEL")) return "C";
            if (s == "PIPE" || s.Contains("PIPE")) return "PIPE";
            if (s == "TUBE" || s.Contains("TUBE") || s.Contains("BOX")) return "TUBE";
            if (s == "CIRCLE" || s.Contains("ROUND")) return "CIRCLE";
            if (s == "RECT" || s.Contains("RECT")) return "RECT";
            if (s == "TEE" || s == "T") return "T";
            return s;
        }
        /// <summary>
        /// Computes a gross area from the stored dimensions, in the same units as the dimensions.
        /// Any missing dimension gives 0. When Tw is not set, Tf is used in its place.
        /// </summary>
        internal static double PendingArea(PendingSection p)
        {
            if (p == null) return 0;
            double depth = p.Depth, width = p.Width, tf = p.Tf,
                   tw = p.Tw > 0 ? p.Tw : p.Tf, wall = p.Wall;
            double area = 0;
            string k = ShapeKind(p.Shape);
            switch (k)
            {
                case "L":
                    // An angle uses the larger of its two thicknesses. For 100 × 75 × 8: 8 × (100
                    // + 75 − 8) = 1336.
                    double t = Math.Max(p.Tf, p.Tw);   // re-imports are stored as Tf = Tw
                    if (depth > 0 && width > 0 && t > 0) area = t * (depth + width - t);
                    break;
                case "I":
                    // Two flanges plus the web between them. For depth 300, width 200, tf 10, tw
                    // 6: 4000 + 280 × 6 = 5680. Channels use the same formula.
                    if (depth > 0 && width > 0 && tf > 0)
                        area = 2 * width * tf + Math.Max(0, depth - 2 * tf) * tw;
                    break;
                case "C":
                    if (depth > 0 && width > 0 && tf > 0)
                        area = 2 * width * tf + Math.Max(0, depth - 2 * tf) * tw;
                    break;
                case "T":
                    if (depth > 0 && width > 0 && tf > 0)
                        area = width * tf + Math.Max(0, depth - tf) * tw;
                    break;
                case "PIPE":
                    // Outer disc minus inner disc, with the inner diameter floored at 0. For
                    // diameter 100 and wall 5: π/4 × (10000 − 8100) ≈ 1492.3.
                    if (depth > 0 && wall > 0)
                    {
                        double inner = Math.Max(0, depth - 2 * wall);
                        area = Math.PI / 4.0 * (depth * depth - inner * inner);
                    }
                    break;
                case "TUBE":
                    // Outer rectangle minus the hollow. For 100 × 50 with wall 5: 5000 − 90 × 40 =
                    // 1400.
                    if (depth > 0 && width > 0 && wall > 0)
                        area = depth * width - Math.Max(0, depth - 2 * wall) * Math.Max(0, width - 2 * wall);
                    break;
                case "CIRCLE":
                    if (depth > 0) area = Math.PI / 4.0 * depth * depth;
                    break;
                case "RECT":
                    if (depth > 0 && width > 0) area = depth * width;
                    break;
            }
            // A result that is NaN, infinite or not positive is returned as 0, which callers read
            // as "no area".
            return area > 0 && !double.IsNaN(area) && !double.IsInfinity(area) ? area : 0;
        }
        /// <summary>
        /// Builds a preview outline for a pending id. It returns null when the entry is missing,
        /// has no depth, has an unsupported kind, or the builder fails or gives fewer than three
        /// points.
        /// </summary>
        private SectionShape PendingShape(int section)
        {
            PendingSection p = FindPending(section);
            if (p == null || p.Depth <= 0) return null;
            string k = ShapeKind(p.Shape);
            double wall = Math.Max(p.Tf, p.Tw);   // L / I / C share one flange/web thickness
            try
            {
                List<Vec2> prof = null;
                switch (k)
                {
                    case "L":
                        if (p.Width > 0 && wall > 0) prof = SectionProfileBuilder.BuildAngle(p.Width, p.Depth, wall);
                        break;
                    case "I":
                        if (p.Width > 0 && p.Tf > 0)
                            prof = SectionProfileBuilder.BuildI(p.Width, p.Depth, p.Tf, p.Tw > 0 ? p.Tw : p.Tf);
                        break;
                    case "PIPE":
                    case "CIRCLE":
                        // Pipes and circles are both drawn as a 48-point circle. Their reported
                        // width is the diameter, and thickness is taken from Wall.
                        prof = SectionProfileBuilder.BuildCircle(p.Depth, 48);
                        wall = p.Wall;
                        break;
                    case "TUBE":
                    case "RECT":
                    case "C":
                    case "T":
                        // Channels and tees are drawn only as their bounding rectangle. Only TUBE
                        // takes its thickness from Wall. RECT, C and T keep the larger of Tf and
                        // Tw.
                        if (p.Width > 0) prof = SectionProfileBuilder.BuildRect(p.Width, p.Depth);
                        if (k == "TUBE") wall = p.Wall;
                        break;
                }
                if (prof == null || prof.Count < 3) return null;
                return new SectionShape
                {
                    Profile = prof,
                    Designation = k,
                    Name = p.Name,
                    FromModel = false,
                    Depth = p.Depth,
                    Width = (k == "PIPE" || k == "CIRCLE") ? p.Depth : p.Width,
                    Thickness = wall,
                };
            }
            catch (Exception) { return null; }
        }
        /// <summary>Writes every pending section into the AMS library right now, so Create works.
        /// Raises with the reason when one of them cannot be written — those must not silently
        /// disappear from the assignment.</summary>
        internal Dictionary<int, int> ResolvePendingSections(IAMSApi target, List<string> log)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            // The map object is published before any write. Because entries are added to it one at
            // a time, a caller can still see which sections were written if a later one throws.
            pendingPartialMap = map;   // shared reference -> updated entry by entry
            if (PendingSections.Count == 0) return map;
            string pendingReadErr;
            // The target's catalog is read once. A name found there with a positive id is reused,
            // and nothing is written for it.
            var ams = AmsSectionCatalog.Read(target, out pendingReadErr);
            foreach (PendingSection p in PendingSections.ToList())
            {
                int? existing = ams != null ? AmsSectionCatalog.FindIdByName(ams, p.Name) : null;
                if (existing.HasValue && existing.Value > 0)
                {
                    map[p.Id] = existing.Value;
                    if (log != null)
                        log.Add("section '" + p.Name + "' already in AMS (#"
                                + existing.Value.ToString() + "), reused");
                    continue;
                }
                // The material stored on the entry is used when set. Otherwise it is resolved in
                // the target.
                int mat = p.Material > 0 ? p.Material
                                         : AmsSectionBridge.ResolveMaterialId(target, 0, out _);
                string why;
                // SourceLibrary means the section came from a library pick and is imported by library
                // and name. Any other source is created numerically from the stored dimensions.
                int? newId = p.Source == PendingSection.SourceLibrary
                    ? AmsSectionBridge.TryImportFromLibrary(target, p.Library, p.Name, mat, out why)
                    : AmsSectionBridge.TryEnsureFrameSection(target, p.Name, p.Shape,
                        p.Depth, p.Width, p.Tf, p.Tw, p.Wall, mat, p.Mirror, out why);
                // The first failure is logged and then raised, which stops the loop. Entries after
                // it are neither written nor mapped.
                if (newId.HasValue && newId.Value > 0)
                {
                    map[p.Id] = newId.Value;
                    if (log != null) log.Add("section '" + p.Name + "' written (#" + newId.Value.ToString() + ")");
                }
                else
                {
                    if (log != null) log.Add("section '" + p.Name + "' could not be written: " + (why ?? "?"));
                    throw new InvalidOperationException("'" + p.Name + "': " + (why ?? "?"));
                }
            }
            return map;
        }
        /// <summary>After Create: point the Tower at the real section numbers and forget the
        /// pending ones — they are in the AMS library now.</summary>
        private void ApplyPendingMap(Dictionary<int, int> map)
        {
            // An empty map changes nothing. This also means the pending list is not saved again.
            if (map == null || map.Count == 0) return;
            try
            {
                // The parameters are read back, every mapped Section* id is rewritten, and the
                // result is written back. A failure here is only logged, and the group assignments
                // and pending list are still updated.
                TowerParameters tp = ReadParametersLoose();
                if (tp != null)
                {
                    RemapSections(tp, map, 0);
                    WriteParameters(tp);
                }
            }
            catch (Exception ex)
            {
                api.Log("Tower: could not remap pending section numbers: " + ex.Message, LogLevel.Warning);
            }
            // Group assignments that point at a mapped pending id are moved to the real id. The
            // keys are copied first because the dictionary is changed while looping.
            foreach (string k in groupSections.Keys.ToList())
            {
                int nv;
                if (map.TryGetValue(groupSections[k], out nv)) groupSections[k] = nv;
            }
            // Only entries that got a real id are removed. Unmapped pending sections stay in the
            // list.
            PendingSections.RemoveAll(x => map.ContainsKey(x.Id));
            SavePendingSections();
            sectionCatalogLoaded = false;   // the section is in the library now — show it once
            shapeCache.Clear();
            try { RefreshDefaultSectionNames(); } catch (Exception) { }
            SaveSettings();
        }
        /// <summary>Shape string for AMS "Create Numerically" from a pending entry, normalized so
        /// it never reaches the wire as a variant AMS rejects as "Invalid input".</summary>
        internal static string PendingCreateShape(PendingSection p)
        {
            // A null entry gives an empty shape. Otherwise the shape is normalised using its depth
            // and width.
            return p == null ? "" :
                AmsSectionBridge.NormalizeCreateShape(p.Shape, p.Depth, p.Width);
        }
        /// <summary>What one more Create attempt would send into a project: every pending section
        /// that was never written, as "'name' (shape): reason".</summary>
        internal static string PendingPreflight(IEnumerable<PendingSection> pending)
        {
            List<string> issues = new List<string>();
            // Library picks are skipped because AMS imports them by name. Null is returned when
            // nothing fails, and otherwise one line per failing section.
            foreach (PendingSection p in pending ?? Enumerable.Empty<PendingSection>())
            {
                if (p == null || p.Source == PendingSection.SourceLibrary) continue;   // imported library sections are AMS's own
                string shape = PendingCreateShape(p);
                string reason;
                if (!AmsSectionBridge.ValidateCreateDims(shape, p.Depth, p.Width, p.Tf, p.Tw, p.Wall, out reason))
                    issues.Add("'" + p.Name + "' (" + shape + "): " + reason);
            }
            return issues.Count == 0 ? null : string.Join(Environment.NewLine, issues);
        }
        internal string SafeSectionName(int id)
        {
            // Any failure in resolving the display name falls back to the id as text in the
            // current culture.
            try { return SectionDisplayName(id); }
            catch (Exception) { return id.ToString(CultureInfo.CurrentCulture); }
        }
        /// <summary>AMS is the source of truth: a pending section that later exists in AMS under the
        /// same name (user-created, or imported elsewhere) is re-pointed at the real id — one shared
        /// member then covers it. Runs at the start of Create.</summary>
        internal void ReconcilePendingWithAms()
        {
            // Nothing happens without pending entries or with an empty AMS catalog. Otherwise
            // every pending name that AMS now has is moved onto the real id.
            if (PendingSections.Count == 0) return;
            var ams = AmsCatalog(true);
            if (ams == null || ams.Count == 0) return;
            Dictionary<int, int> map = PendingToAmsMap(PendingSections, ams);
            if (map.Count > 0) ApplyPendingMap(map);
        }
        /// <summary>Pending id → AMS id for every pending entry whose name already exists in AMS.</summary>
        internal static Dictionary<int, int> PendingToAmsMap(
            IEnumerable<PendingSection> pending, IEnumerable<SectionEntry> ams)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            foreach (PendingSection p in pending)
            {
                string nm = (p.Name ?? "").Trim();
                if (nm.Length == 0) continue;
                // Only positive ids below the pending range count as matches, so a pending entry
                // never matches itself. Names are trimmed and compared case-insensitively, and the
                // first match wins.
                SectionEntry hit = ams.FirstOrDefault(x => x.Index > 0 && !IsPendingId(x.Index)
                                   && string.Equals((x.Name ?? "").Trim(), nm, StringComparison.OrdinalIgnoreCase));
                if (hit != null) map[p.Id] = hit.Index;
            }
            return map;
        }
        internal bool DeletePendingSectionInteractive(IWin32Window owner, int id)
        {
            // Ids below the pending range, and pending ids with no entry, are refused with a
            // message.
            PendingSection p = IsPendingId(id) ? FindPending(id) : null;
            if (p == null)
            {
                MessageBox.Show(owner, Strings.Get("Msg_SecDeleteNotPending"), Strings.Get("Title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;   // real sections cannot be deleted from the add-in
            }
            TowerParameters tp = null;
            int refs = 0;
            // The reference count is only shown to the user. If reading the parameters fails, it
            // stays 0 and deletion can still go ahead. The parameters read here are passed on so
            // they are not read twice.
            try { tp = ReadParametersLoose(); refs = CountSectionRefs(tp, id, 0); }
            catch (Exception) { }
            // The default button is No, so pressing Enter does not delete.
            if (MessageBox.Show(owner,
                Strings.Format("Msg_SecDeleteConfirm", p.Name, refs),
                Strings.Get("Title"), MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
                return false;
            DeletePending(id, tp);
            return true;
        }
        /// <summary>Removes a pending section and falls every reference back onto the model rule.</summary>
        internal void DeletePending(int id, TowerParameters tp)
        {
            if (!IsPendingId(id)) return;
            // Mapping the id to 0 sends every reference back to the spreadsheet section rule.
            // Group assignments using it are removed rather than remapped.
            Dictionary<int, int> none = new Dictionary<int, int> { { id, 0 } };
            foreach (string k in groupSections.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
                groupSections.Remove(k);
            try
            {
                if (tp == null) tp = ReadParametersLoose();
                if (tp != null)
                {
                    RemapSections(tp, none, 0);   // id -> 0 = spreadsheet section rule
                    WriteParameters(tp);
                }
            }
            catch (Exception ex)
            {
                api.Log("Tower: could not clear references to deleted section: " + ex.Message, LogLevel.Warning);
            }
            // The entry is removed even if clearing the references failed, and that failure is
            // only logged.
            PendingSections.RemoveAll(x => x.Id == id);
            SavePendingSections();
            sectionCatalogLoaded = false;
            shapeCache.Clear();
            try { RefreshDefaultSectionNames(); } catch (Exception) { }
            SaveSettings();
            try { SchedulePreview(); } catch (Exception) { }
        }
        /// <summary>Counts object references to the given section id across every Tower object.</summary>
        internal static int CountSectionRefs(object o, int id, int depth)
        {
            // Walks the object graph by reflection down to depth 8. Lists are entered item by
            // item. Objects outside the add-in's Tower namespace are skipped, and so are
            // dictionaries and other collections that are not an IList.
            if (o == null || depth > 8) return 0;
            Type t = o.GetType();
            if (t.IsPrimitive || o is string || t.IsEnum) return 0;
            int n = 0;
            System.Collections.IList il = o as System.Collections.IList;
            if (il != null)
            {
                foreach (object v in il) n += CountSectionRefs(v, id, depth + 1);
                return n;
            }
            if (t.Namespace == null || !t.Namespace.StartsWith("DRADEREX.AddIns.Tower", StringComparison.Ordinal))
                return 0;
            foreach (var pr in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (pr.GetIndexParameters().Length != 0 || !pr.CanRead) continue;
                if (pr.PropertyType == typeof(int))
                {
                    // Only writable int properties whose names start with "Section" are counted.
                    // The same rule is used in RemapSections, so every reference counted here is
                    // one that remapping can change.
                    if (pr.CanWrite && pr.Name.StartsWith("Section", StringComparison.Ordinal)
                        && (int)pr.GetValue(o, null) == id) n++;
                }
                else if (!pr.PropertyType.IsValueType && pr.PropertyType != typeof(string))
                    n += CountSectionRefs(pr.GetValue(o, null), id, depth + 1);
            }
            foreach (var fi in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Public fields follow the same rule as properties. Readonly int fields are left
                // out because they cannot be remapped.
                if (fi.FieldType == typeof(int))
                {
                    if (!fi.IsInitOnly && fi.Name.StartsWith("Section", StringComparison.Ordinal)
                        && (int)fi.GetValue(o) == id) n++;
                }
                else if (!fi.FieldType.IsValueType && fi.FieldType != typeof(string))
                    n += CountSectionRefs(fi.GetValue(o), id, depth + 1);
            }
            return n;
        }
        /// <summary>
        /// Rewrites every Section* int whose value is a key in the map, in place, using the same
        /// walk, depth limit and namespace filter as CountSectionRefs. Values not in the map are
        /// left alone.
        /// </summary>
        internal static void RemapSections(object o, Dictionary<int, int> map, int depth)
        {
            if (o == null || depth > 8) return;
            Type t = o.GetType();
            if (t.IsPrimitive || o is string || t.IsEnum) return;
            System.Collections.IList il = o as System.Collections.IList;
            if (il != null)
            {
                foreach (object v in il) RemapSections(v, map, depth + 1);
                return;
            }
            if (t.Namespace == null || !t.Namespace.StartsWith("DRADEREX.AddIns.Tower", StringComparison.Ordinal))
                return;
            foreach (var pr in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (pr.GetIndexParameters().Length != 0 || !pr.CanRead) continue;
                if (pr.PropertyType == typeof(int))
                {
                    if (pr.CanWrite && pr.Name.StartsWith("Section", StringComparison.Ordinal))
                    {
                        int cur = (int)pr.GetValue(o, null), nv;
                        // Each member is looked up once. Because the new value is never checked
                        // again, a chain such as 5→7, 7→9 moves 5 only to 7.
                        if (map.TryGetValue(cur, out nv)) pr.SetValue(o, nv, null);
                    }
                }
                else if (!pr.PropertyType.IsValueType && pr.PropertyType != typeof(string))
                    RemapSections(pr.GetValue(o, null), map, depth + 1);
            }
            foreach (var fi in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (fi.FieldType == typeof(int))
                {
                    if (!fi.IsInitOnly && fi.Name.StartsWith("Section", StringComparison.Ordinal))
                    {
                        int cur = (int)fi.GetValue(o), nv;
                        if (map.TryGetValue(cur, out nv)) fi.SetValue(o, nv);
                    }
                }
                else if (!fi.FieldType.IsValueType && fi.FieldType != typeof(string))
                    RemapSections(fi.GetValue(o), map, depth + 1);
            }
        }

        /// <summary>Point-load panel (optional, in a separate tab). Merges into the Tower solve.</summary>
        private TowerLoadInput loadInput = new TowerLoadInput();

        /// <summary>
        /// Preview shapes keyed by section id. The cache is cleared whenever the pending list
        /// changes, so stale outlines are not drawn.
        /// </summary>
        private readonly Dictionary<int, SectionShape> shapeCache = new Dictionary<int, SectionShape>();
        /// <summary>
        /// Group name to section id, with names matched case-insensitively. Entries are remapped or
        /// removed as pending ids are resolved or deleted.
        /// </summary>
        private readonly Dictionary<string, int> groupSections =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The picker opens on this library and label. Both are updated on every pick, including
        /// picks that are rejected.
        /// </summary>
        private string lastPickLibrary = "AISC14M";
        private string lastPickLabel = "";

        public TowerForm(IAMSApi api, IAddInSettings settings)
        {
            // The api is required. The settings store may be null, and then nothing is loaded or
            // saved.
            if (api == null) throw new ArgumentNullException("api");
            this.api = api;
            this.settings = settings;
            Strings.Language = api.CurrentLanguage;

            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(1000, 680);
            Size = new Size(1380, 820);
            StartPosition = FormStartPosition.CenterParent;

            // The Tick handler stops the timer before refreshing, so each start of the timer
            // produces a single refresh 350 ms later.
            previewTimer = new Timer { Interval = 350 };
            previewTimer.Tick += delegate { previewTimer.Stop(); RefreshPreview(); };

            BuildUi();

            // The controls must exist before the parameters are written. Reconciliation comes
            // after the write because remapping reads the parameters back and rewrites them. Any
            // failure there is ignored so the form still opens.
            TowerParameters initial = LoadLastParameters() ?? TowerPresets.Standard();
            WriteParameters(initial);
            try { ReconcilePendingWithAms(); }   // pending names already present in AMS → real id
            catch (Exception) { }
            SyncPresetSelection(initial);

            if (settings != null) chkClearModel.Checked = settings.Get(SettingClearModel, true);
            if (settings != null) chkNestOffsets.Checked = settings.Get(SettingNestOffsets, true);
            RefreshPreview();

            api.LanguageChanged += OnAmsLanguageChanged;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The form unsubscribes from the language event so the api no longer calls into
                // the disposed form.
                api.LanguageChanged -= OnAmsLanguageChanged;
                if (previewTimer != null) previewTimer.Dispose();
                if (tips != null) tips.Dispose();
                if (errorProvider != null) errorProvider.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
