/*
 * Checks TowerParameters before generation and collects the findings as keyed ValidationIssue
 * entries in a ValidationResult, each with a severity, editor area, row, field and format
 * arguments. Validate picks the checks by tower type. Guyed and monopole inputs get section, group
 * and type-specific checks. Lattice towers get level, segment, additional-level, arm and open-leg
 * checks, which index MainLevels only when the level count lies between 2 and MaxMainLevels. When
 * no error was collected, Validate generates the tower on a clone and turns the member count and
 * engine notes into further findings. Section existence is checked only when a sectionExists
 * callback is given, and EnglishMessages supplies the default text for each key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>
    /// Input validation plus a full generation run when no error was found.
    /// </summary>
    public static class TowerValidator
    {
        /// <summary>
        /// Limits for the lattice level count, the panels per segment and the generated members.
        /// </summary>
        public const int MaxMainLevels = 100;
        public const int MaxSubDivisions = 50;
        public const int MaxMembers = 100000;
        /// <summary>Minimum spacing between adjacent sub-levels / level heights / width [m].</summary>
        public const double MinSpacing = 0.02;
        /// <summary>
        /// Lowest accepted main-level width.
        /// </summary>
        public const double MinWidth = 0.02;
        /// <summary>
        /// Bound on absolute level heights and on widths, which also catches huge values.
        /// </summary>
        public const double MaxDimension = 100000.0;
        /// <summary>
        /// Highest accepted section number; every section check also rejects negatives.
        /// </summary>
        public const int MaxSectionNumber = 100000;

        /// <summary>Upper bound of earth-wire peak / mast height [m].</summary>
        public const double MaxMast = 200.0;
        /// <summary>Upper bound of the number of mast pieces.</summary>
        public const int MaxMastSegments = 50;

        /// <summary>Upper bound of a monopole pole diameter [m].</summary>
        public const double MaxMonoDiameter = 10.0;
        /// <summary>Upper bound of a monopole platform radius [m].</summary>
        public const double MaxPlatformRadius = 20.0;
        /// <summary>Minimum clear distance between a platform and the pole outside at its height [m].</summary>
        public const double MinPlatformClearance = 0.05;

        /// <summary>
        /// Every finding goes through here, so each carries its key, severity, editor area, row (-1
        /// when not tied to a row) and field. Args are stored as given; NameArg entries are
        /// resolved only when the message is formatted.
        /// </summary>
        static ValidationIssue Add(ValidationResult r, IssueSeverity sev, string key,
            IssueArea area, int row, string field, params object[] args)
        {
            var issue = new ValidationIssue { Severity = sev, Key = key, Area = area, Row = row, Field = field, Args = args };
            r.Issues.Add(issue);
            return issue;
        }

        /// <summary>
        /// Formats numbers for messages with at most three decimals in the current culture; for
        /// example, 1.23456 becomes 1.235 and 0.02 stays 0.02.
        /// </summary>
        static string Num(double v) { return v.ToString("0.###", CultureInfo.CurrentCulture); }

        /// <summary>
        /// Validates the parameters. <paramref name="sectionExists"/> lets the caller supply the set of
        /// existing AMS section numbers; when non-null each non-zero section number is checked for existence.
        /// If no error of any kind was found, the geometry is generated and member counts are reported.
        /// </summary>
        public static ValidationResult Validate(TowerParameters p, Func<int, bool> sectionExists, out TowerGeometry geometry)
        {
            // Cleared first, so an early return, an error or a failed generation leaves the caller
            // without a geometry.
            geometry = null;
            var r = new ValidationResult();
            // A null input yields one error and no further checks.
            if (p == null)
            {
                Add(r, IssueSeverity.Error, "NullParameters", IssueArea.General, -1, null);
                return r;
            }

            // Guyed and monopole towers skip the level, segment, extended, arm and open-leg
            // checks. Only the shared sections, the groups and their own block are checked.
            if (p.TowerType == TowerType.Guyed)
            {
                CheckSections(r, p, sectionExists);
                CheckGroups(r, p, sectionExists);
                CheckGuyed(r, p, sectionExists);
            }
            else if (p.TowerType == TowerType.Monopole)
            {
                CheckSections(r, p, sectionExists);
                CheckGroups(r, p, sectionExists);
                CheckMonopole(r, p, sectionExists);
            }
            else
            {
                // A null MainLevels counts as zero levels, which fails the two-level minimum.
                int levels = p.MainLevels == null ? 0 : p.MainLevels.Count;
                if (levels < 2) Add(r, IssueSeverity.Error, "TooFewLevels", IssueArea.MainLevels, -1, null);
                if (levels > MaxMainLevels)
                    Add(r, IssueSeverity.Error, "TooManyLevels", IssueArea.MainLevels, -1, null, MaxMainLevels, levels);

                // Checks that index MainLevels run only within 2..MaxMainLevels, so they never
                // read beyond the list. CheckSections, CheckExtended and CheckGroups run
                // regardless and guard their own indexing.
                if (levels >= 2 && levels <= MaxMainLevels)
                {
                    CheckLevels(r, p, levels);
                    CheckSegments(r, p, levels);
                    CheckAdditional(r, p, levels);
                }
                CheckSections(r, p, sectionExists);
                CheckExtended(r, p, levels, sectionExists);
                CheckGroups(r, p, sectionExists);
                if (levels >= 2 && levels <= MaxMainLevels)
                    CheckArms(r, p, levels, sectionExists);
                if (levels >= 2 && levels <= MaxMainLevels)
                    CheckOpenLeg(r, p, levels, sectionExists);
            }

            // Warnings do not block generation; any error does.
            if (!r.HasErrors)
            {
                try
                {
                    // Generation runs on a clone with RotationMode forced to Legacy, so the
                    // caller's parameters keep their own mode.
                    TowerParameters valParams = p.Clone();
                    valParams.RotationMode = RotationMode.Legacy;
                    var g = TowerEngine.Generate(valParams);
                    int memberCount = g.EffectiveMemberCount;
                    // Zero members and more than MaxMembers are errors. Only a count between 1 and
                    // MaxMembers hands the geometry back, so a non-null geometry always comes with
                    // a result that holds no errors.
                    if (memberCount == 0)
                        Add(r, IssueSeverity.Error, "NoMembers", IssueArea.General, -1, null);
                    else if (memberCount > MaxMembers)
                        Add(r, IssueSeverity.Error, "TooManyMembers", IssueArea.General, -1, null, memberCount, MaxMembers);
                    else
                    {
                        geometry = g;
                        // Group keys that the generated tower did not use are listed,
                        // comma-separated, in one warning.
                        if (g.UnusedGroupKeys.Count > 0)
                            Add(r, IssueSeverity.Warning, "GroupUnknown", IssueArea.Groups, -1, null,
                                string.Join(", ", g.UnusedGroupKeys));
                        // Merged joints are reported as a count in a warning in the segments area.
                        if (g.MergedJoints > 0)
                            Add(r, IssueSeverity.Warning, "JointsMerged", IssueArea.Segments, -1, null,
                                g.MergedJoints);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during generation becomes a single error carrying its message,
                    // and geometry stays null.
                    Add(r, IssueSeverity.Error, "GenerationFailed", IssueArea.General, -1, null, ex.Message);
                }
            }
            return r;
        }

        /// <summary>
        /// Checks each main level for a finite, increasing height, a width in range, and, on levels
        /// that enable them, the triangle stiffener settings.
        /// </summary>
        static void CheckLevels(ValidationResult r, TowerParameters p, int levels)
        {
            for (int i = 0; i < levels; i++)
            {
                MainLevel m = p.MainLevels[i];
                // A non-finite or out-of-range height skips the increasing test, so one bad value
                // is reported only once, on its own row.
                if (double.IsNaN(m.Height) || double.IsInfinity(m.Height) || Math.Abs(m.Height) > MaxDimension)
                    Add(r, IssueSeverity.Error, "HeightNotFinite", IssueArea.MainLevels, i, "Height", i + 1);
                else if (i > 0)
                {
                    double prev = p.MainLevels[i - 1].Height;
                    // Written as a negated >= so that a NaN difference, from a NaN previous
                    // height, also fails. Example: 0 m followed by 0.01 m gives a difference of
                    // 0.01, below MinSpacing 0.02, which is an error on the second level.
                    if (!(m.Height - prev >= MinSpacing))
                        Add(r, IssueSeverity.Error, "HeightNotIncreasing", IssueArea.MainLevels, i, "Height",
                            i + 1, Num(m.Height), Num(prev), Num(MinSpacing));
                }

                // NaN fails none of the comparisons, so it is tested explicitly.
                if (double.IsNaN(m.Width) || double.IsInfinity(m.Width) || m.Width < MinWidth || m.Width > MaxDimension)
                    Add(r, IssueSeverity.Error, "WidthInvalid", IssueArea.MainLevels, i, "Width",
                        i + 1, Num(m.Width), Num(MinWidth), Num(MaxDimension));

                if (m.AddTriangleStiffening)
                {
                    // The top level has no segment above it, so only a warning is given and its
                    // heights are not checked.
                    if (i == levels - 1)
                        Add(r, IssueSeverity.Warning, "TriangleOnTop", IssueArea.Triangles, i, "Heights", i + 1);
                    else
                    {
                        // Out-of-range stiffener heights only warn; the message states that they
                        // are clamped.
                        if (m.TriangleStiffeningHeights == null || m.TriangleStiffeningHeights.Count == 0)
                            Add(r, IssueSeverity.Warning, "TriangleEmpty", IssueArea.Triangles, i, "Heights", i + 1);
                        else foreach (double h in m.TriangleStiffeningHeights)
                                if (h < 0.0 || h > 1.0 || double.IsNaN(h))
                                    Add(r, IssueSeverity.Warning, "TriangleRange", IssueArea.Triangles, i, "Heights",
                                        i + 1, Num(h));
                        // Triangles ride on the next X/Xhor panel's diagonal rectangle edges. When a
                        // triangle's height falls exactly on a panel boundary (including the section
                        // ends) the diagonals meet at the leg and no triangle members are generated
                        // there.
                        if (m.TriangleStiffeningHeights != null && p.SubDivisionsPerSection != null
                            && i < p.SubDivisionsPerSection.Count && p.BracingTypesPerSection != null
                            && i < p.BracingTypesPerSection.Count)
                        {
                            // Only these four bracing types are tested, and subdivisions below 1
                            // count as 1.
                            BracingType br = p.BracingTypesPerSection[i];
                            int subs = Math.Max(1, p.SubDivisionsPerSection[i]);
                            if (br == BracingType.X || br == BracingType.XHorizontal ||
                                br == BracingType.V || br == BracingType.SingleAlternating)
                                foreach (double h in m.TriangleStiffeningHeights)
                                {
                                    // NaN heights were already warned about above.
                                    if (double.IsNaN(h))
                                        continue;
                                    // The height is clamped to 0..1 and scaled to panel units, and
                                    // a whole number means a boundary. Example with 3 panels: h =
                                    // 0.5 gives q = 1.5 and no warning. h = 0 or 1 gives q = 0 or
                                    // 3 and warns, because the section ends are boundaries too.
                                    double hh = Math.Max(0.0, Math.Min(1.0, h));
                                    double q = hh * subs;
                                    if (Math.Abs(q - Math.Round(q)) < 1e-6)
                                        Add(r, IssueSeverity.Warning, "TriangleOnPanelBoundary", IssueArea.Triangles,
                                            i, "Heights", i + 1, Num(h), new NameArg(br.ToString(), ""));
                                }
                        }
                        // Pairs stiffener and connection heights only up to the length of the
                        // shorter list. Null connection entries fall back to the default and are
                        // skipped. Example: a stiffener at 0.5 with a connection at 0.5 is an
                        // error, while a connection at 0.2 passes.
                        if (m.TriangleStiffeningHeights != null && m.TriangleConnectionHeights != null)
                            for (int k = 0; k < m.TriangleStiffeningHeights.Count && k < m.TriangleConnectionHeights.Count; k++)
                            {
                                double? conn = m.TriangleConnectionHeights[k];
                                if (!conn.HasValue)
                                    continue;
                                double stiff = m.TriangleStiffeningHeights[k];
                                // Unlike a stiffener height, a bad connection height is an error
                                // rather than a warning.
                                if (double.IsNaN(conn.Value) || conn.Value < 0.0 || conn.Value > 1.0)
                                    Add(r, IssueSeverity.Error, "TriangleConnRange", IssueArea.Triangles,
                                        i, "Heights", i + 1, Num(conn.Value), Num(stiff));
                                else if (Math.Abs(conn.Value - stiff) < 1e-9)
                                    Add(r, IssueSeverity.Error, "TriangleConnSame", IssueArea.Triangles,
                                        i, "Heights", i + 1, Num(stiff));
                            }
                        // The level-wide default connection height is checked only on non-top
                        // levels with triangles enabled, and it only warns.
                        if (m.ConnectionHeight < 0.0 || m.ConnectionHeight > 1.0 || double.IsNaN(m.ConnectionHeight))
                            Add(r, IssueSeverity.Warning, "ConnRange", IssueArea.MainLevels, i, "ConnHeight",
                                i + 1, Num(m.ConnectionHeight));
                    }
                }
            }
        }

        /// <summary>
        /// Per-segment lists must have exactly levels - 1 entries. The loops stop at the smaller
        /// count, so a short list is never indexed past its end.
        /// </summary>
        static void CheckSegments(ValidationResult r, TowerParameters p, int levels)
        {
            int segs = levels - 1;
            int subCount = p.SubDivisionsPerSection == null ? 0 : p.SubDivisionsPerSection.Count;
            int bracingCount = p.BracingTypesPerSection == null ? 0 : p.BracingTypesPerSection.Count;
            if (subCount != segs)
                Add(r, IssueSeverity.Error, "SubDivCount", IssueArea.Segments, -1, "Subdivisions", segs, subCount);
            if (bracingCount != segs)
                Add(r, IssueSeverity.Error, "BracingCount", IssueArea.Segments, -1, "Bracing", segs, bracingCount);

            for (int i = 0; i < Math.Min(subCount, segs); i++)
            {
                int s = p.SubDivisionsPerSection[i];
                if (s < 1 || s > MaxSubDivisions)
                    Add(r, IssueSeverity.Error, "SubDivRange", IssueArea.Segments, i, "Subdivisions",
                        i + 1, s, MaxSubDivisions);
                else
                {
                    // Panel spacing is the segment height divided by the panel count. A 6 m
                    // segment with 3 panels gives 2 m, while 0.05 m with 3 panels gives about
                    // 0.017 m, below MinSpacing.
                    double spacing = (p.MainLevels[i + 1].Height - p.MainLevels[i].Height) / s;
                    if (spacing < MinSpacing)
                        Add(r, IssueSeverity.Error, "SubDivSpacing", IssueArea.Segments, i, "Subdivisions",
                            i + 1, Num(spacing), Num(MinSpacing));
                }
            }
            // None is allowed but draws a warning.
            for (int i = 0; i < Math.Min(bracingCount, segs); i++)
                if (p.BracingTypesPerSection[i] == BracingType.None)
                    Add(r, IssueSeverity.Warning, "BracingNone", IssueArea.Segments, i, "Bracing", i + 1);
        }

        /// <summary>
        /// Checks the leg count, redundant levels, leg extensions, mast, hip fraction, attachment
        /// heights and the three optional sections.
        /// </summary>
        static void CheckExtended(ValidationResult r, TowerParameters p, int levels, Func<int, bool> exists)
        {
            if (p.LegCount != 3 && p.LegCount != 4)
            {
                Add(r, IssueSeverity.Error, "LegCountInvalid", IssueArea.Layout, -1, "LegCount", p.LegCount);
                return; // later rules assume a valid leg count's per-leg lists
            }
            // Computed by the engine; here it only gates the 3-leg cross-bracing note.
            bool ext = TowerEngine.IsExtended(p);

            // Only entries that belong to an existing segment are range-checked; the list length
            // itself is not enforced here.
            if (p.RedundantLevelsPerSection != null)
                for (int i = 0; i < p.RedundantLevelsPerSection.Count && i < levels - 1; i++)
                    if (p.RedundantLevelsPerSection[i] < 0 || p.RedundantLevelsPerSection[i] > 3)
                        Add(r, IssueSeverity.Error, "RedundantRange", IssueArea.Segments, i, "Redundant",
                            i + 1, p.RedundantLevelsPerSection[i]);

            // An empty list means no extensions and skips all extension checks.
            if (p.LegExtensions != null && p.LegExtensions.Count > 0)
            {
                if (p.LegExtensions.Count != p.LegCount)
                    Add(r, IssueSeverity.Error, "ExtensionCount", IssueArea.Layout, -1, "Extensions",
                        p.LegCount, p.LegExtensions.Count);
                // The first segment height serves as the soft limit for an extension; levels at 0
                // and 6 m make a 7 m extension warn.
                double first = levels >= 2 ? p.MainLevels[1].Height - p.MainLevels[0].Height : 0.0;
                for (int i = 0; i < p.LegExtensions.Count; i++)
                {
                    double e = p.LegExtensions[i];
                    // The hard limit is tested first; the length warning is considered only for
                    // values that passed it.
                    if (double.IsNaN(e) || e < 0 || e > MaxMast)
                        Add(r, IssueSeverity.Error, "ExtensionInvalid", IssueArea.Layout, i, "Extensions",
                            i + 1, Num(e), Num(MaxMast));
                    else if (first > 0 && e > first)
                        Add(r, IssueSeverity.Warning, "ExtensionLong", IssueArea.Layout, i, "Extensions",
                            i + 1, Num(e), Num(first));
                }
            }

            // 0 means no mast, so only negative, NaN and values above MaxMast fail.
            if (double.IsNaN(p.MastHeight) || p.MastHeight < 0 || p.MastHeight > MaxMast)
                Add(r, IssueSeverity.Error, "MastInvalid", IssueArea.Layout, -1, "MastHeight", Num(p.MastHeight), Num(MaxMast));
            // The piece count matters only when a mast exists.
            if (p.MastHeight > 0)
            {
                if (p.MastSegments < 1 || p.MastSegments > MaxMastSegments)
                    Add(r, IssueSeverity.Error, "MastSegmentsInvalid", IssueArea.Layout, -1, "MastSegments",
                        p.MastSegments, MaxMastSegments);
            }

            // Null level entries are ignored while searching for hip bracing.
            if (p.MainLevels != null && p.MainLevels.Exists(m => m != null && m.AddHipBracing))
            {
                if (double.IsNaN(p.HipFraction) || p.HipFraction < 0.1 || p.HipFraction > 0.45)
                    Add(r, IssueSeverity.Error, "HipFractionInvalid", IssueArea.Layout, -1, "HipFraction",
                        Num(p.HipFraction));
            }

            // Attachments outside the body draw a warning but are not rejected; NaN is caught
            // explicitly.
            if (levels >= 2 && p.AttachmentHeights != null)
                foreach (double h in p.AttachmentHeights)
                    if (double.IsNaN(h) || h < p.MainLevels[0].Height || h > p.MainLevels[levels - 1].Height)
                        Add(r, IssueSeverity.Warning, "AttachmentOutside", IssueArea.Layout, -1, "Attachments",
                            Num(h), Num(p.MainLevels[0].Height), Num(p.MainLevels[levels - 1].Height));

            if (ext && p.MainLevels != null)
                for (int i = 0; i < p.MainLevels.Count; i++)
                    if (p.LegCount == 3 && p.MainLevels[i].AddCrossBracing)
                        Add(r, IssueSeverity.Warning, "ThreeLegCrossNote", IssueArea.MainLevels, i, "Cross", i + 1);

            // Each of these accepts 0 (automatic); any other value is checked for range and
            // existence.
            CheckOptionalSection(r, "Redundant", p.SectionRedundant, exists, "SectionRedundant");
            CheckOptionalSection(r, "Mast", p.SectionMast, exists, "SectionMast");
            CheckOptionalSection(r, "Hip", p.SectionHip, exists, "SectionHip");
        }

        /// <summary>
        /// Group rules: the prefix must be valid (at most 24 characters), every group-section entry
        /// must be unique, and an explicit section number must be in range and, when existence is
        /// checkable via <paramref name="exists"/>, exist in the model.
        /// </summary>
        static void CheckGroups(ValidationResult r, TowerParameters p, Func<int, bool> exists)
        {
            // MaxPrefixLength is passed only as the length limit shown in the message.
            if (!TowerGroups.IsValidPrefix(p.GroupPrefix))
                Add(r, IssueSeverity.Error, "GroupPrefixInvalid", IssueArea.Groups, -1, "GroupPrefix", TowerGroups.MaxPrefixLength);
            // Without a GroupSections list, only the prefix is checked.
            if (p.GroupSections == null)
                return;
            // Case-insensitive, so "Leg" and "LEG" count as the same group; each repeat after the
            // first adds its own error.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var gs in p.GroupSections)
            {
                if (gs == null || string.IsNullOrWhiteSpace(gs.Key))
                    continue; // empty rows are skipped
                if (!seen.Add(gs.Key))
                    Add(r, IssueSeverity.Error, "GroupDuplicate", IssueArea.Groups, -1, null, gs.Key);
                // 0 means no explicit section and skips both the range and the existence checks.
                if (gs.Section != 0)
                {
                    if (gs.Section < 0 || gs.Section > MaxSectionNumber)
                        Add(r, IssueSeverity.Error, "GroupSectionInvalid", IssueArea.Groups, -1, null,
                            gs.Key, gs.Section, MaxSectionNumber);
                    else if (exists != null && !exists(gs.Section))
                        Add(r, IssueSeverity.Error, "GroupSectionMissing", IssueArea.Groups, -1, null,
                            gs.Key, gs.Section);
                }
            }
        }

        /// <summary>
        /// Cross arms: the depth rectangle (attach height + root depth) must stay within the tower
        /// body Z range (the tip may extend past it), the tip may not be deeper than the root, the
        /// orientation must be 0 or 90, overlapping arms on the same side produce touching members,
        /// and the attach height must be at least at the first main level.
        /// </summary>
        static void CheckArms(ValidationResult r, TowerParameters p, int levels, Func<int, bool> exists)
        {
            // Body span from the first to the last main level. CheckArms runs only for a valid
            // level count, so both indices exist.
            double bodyMin = p.MainLevels[0].Height, bodyMax = p.MainLevels[levels - 1].Height;
            // The peak is validated here even when there are no arms. A peak together with a mast
            // only warns.
            if (double.IsNaN(p.PeakHeight) || p.PeakHeight < 0 || p.PeakHeight > MaxMast)
                Add(r, IssueSeverity.Error, "PeakInvalid", IssueArea.Arms, -1, "Peak", Num(p.PeakHeight), Num(MaxMast));
            else if (p.PeakHeight > 0 && p.MastHeight > 0)
                Add(r, IssueSeverity.Warning, "PeakAndMast", IssueArea.Arms, -1, "Peak");
            // The peak section matters only when a peak exists.
            if (p.PeakHeight > 0 && p.SectionPeak != 0)
            {
                if (p.SectionPeak < 0 || p.SectionPeak > MaxSectionNumber)
                    Add(r, IssueSeverity.Error, "SectionOptionalInvalid", IssueArea.Arms, -1, "SecPeak",
                        new NameArg("Peak", ""), p.SectionPeak, MaxSectionNumber);
                else if (exists != null && !exists(p.SectionPeak))
                    Add(r, IssueSeverity.Error, "SectionMissing", IssueArea.Arms, -1, "SecPeak",
                        new NameArg("Peak", ""), p.SectionPeak);
            }
            // The arm checks stop here when there are no arms.
            if (p.CrossArms == null || p.CrossArms.Count == 0)
                return;
            // Too many arms is reported once, yet every arm is still checked.
            if (p.CrossArms.Count > TowerArms.MaxArms)
                Add(r, IssueSeverity.Error, "ArmCount", IssueArea.Arms, -1, null, TowerArms.MaxArms, p.CrossArms.Count);
            for (int i = 0; i < p.CrossArms.Count; i++)
            {
                CrossArm a = p.CrossArms[i];
                if (a == null)
                    continue;
                int n = i + 1;
                // depthOk gates the later comparisons that use RootDepth, so a bad root depth is
                // not reported again through the height and tip checks.
                bool depthOk = !double.IsNaN(a.RootDepth) && a.RootDepth > MinSpacing && a.RootDepth <= MaxMast;
                if (!depthOk)
                    Add(r, IssueSeverity.Error, "ArmRootDepth", IssueArea.Arms, i, "RootDepth", n, Num(a.RootDepth), Num(MaxMast));
                // The arm fails if it starts below the body, starts above the top, or, with a
                // valid depth, reaches past the body top. Example with a 0 to 32 m body and a 1.6
                // m depth: attach 27 ends at 28.6 and passes; attach 31 ends at 32.6 and fails.
                if (double.IsNaN(a.AttachHeight) || a.AttachHeight < bodyMin - 1e-9 ||
                    (depthOk && a.AttachHeight + a.RootDepth > bodyMax + 1e-9) || a.AttachHeight > bodyMax)
                    Add(r, IssueSeverity.Error, "ArmHeight", IssueArea.Arms, i, "AttachHeight",
                        n, Num(a.AttachHeight), Num(bodyMin), Num(bodyMax));
                // The length must be strictly greater than MinSpacing.
                if (double.IsNaN(a.Length) || a.Length <= MinSpacing || a.Length > MaxMast)
                    Add(r, IssueSeverity.Error, "ArmLength", IssueArea.Arms, i, "Length", n, Num(a.Length), Num(MaxMast));
                // The tip may have zero depth but may never be deeper than the root, within a 1e-9
                // tolerance.
                if (double.IsNaN(a.TipDepth) || a.TipDepth < 0 || (depthOk && a.TipDepth > a.RootDepth + 1e-9))
                    Add(r, IssueSeverity.Error, "ArmTipDepth", IssueArea.Arms, i, "TipDepth",
                        n, Num(a.TipDepth), Num(a.RootDepth));
                if (a.Orientation != 0 && a.Orientation != 90)
                    Add(r, IssueSeverity.Error, "ArmOrientation", IssueArea.Arms, i, "Orientation", n, a.Orientation);
                // automatic=0 always; an explicit number must exist in the AMS section library, same rule
                // as the other per-item overrides (when section existence is checkable)
                foreach (var def in new[] { new { Name = "Arm top chord", V = a.SectionTopChord },
                                             new { Name = "Arm bottom chord", V = a.SectionBottomChord },
                                             new { Name = "Arm bracing", V = a.SectionBracing } })
                    if (def.V != 0)
                    {
                        // Same rule as the other optional sections, with arm-specific keys and the
                        // 1-based arm number as the first argument.
                        if (def.V < 0 || def.V > MaxSectionNumber)
                            Add(r, IssueSeverity.Error, "ArmSectionInvalid", IssueArea.Arms, i, "Sec", n,
                                new NameArg(def.Name, ""), def.V, MaxSectionNumber);
                        else if (exists != null && !exists(def.V))
                            Add(r, IssueSeverity.Error, "ArmSectionMissing", IssueArea.Arms, i, "Sec", n,
                                new NameArg(def.Name, ""), def.V);
                    }
                // earlier arms that overlap this one on the same orientation/side
                for (int j = 0; j < i; j++)
                {
                    // Each pair is tested once, and the warning goes on the later arm's row.
                    CrossArm b = p.CrossArms[j];
                    // Only arms with the same Orientation are compared.
                    if (b == null || b.Orientation != a.Orientation)
                        continue;
                    // The half-open depth ranges [attach, attach + root) overlap when each starts
                    // before the other ends, and the tolerance lets ranges that merely touch pass.
                    // Example: 20 to 21.6 and 21 to 22.6 overlap, while 20 to 21.6 and 21.6 to
                    // 23.2 do not.
                    if (a.AttachHeight < b.AttachHeight + b.RootDepth - 1e-9 &&
                        b.AttachHeight < a.AttachHeight + a.RootDepth - 1e-9)
                        Add(r, IssueSeverity.Warning, "ArmOverlap", IssueArea.Arms, i, "AttachHeight", j + 1, n);
                }
            }
        }

        // ------------------------------------------------------------------
        // monopole
        // ------------------------------------------------------------------

        static void CheckMonopole(ValidationResult r, TowerParameters p, Func<int, bool> exists)
        {
            var m = p.Monopole;
            // Without monopole inputs nothing else in this block can be checked.
            if (m == null)
            {
                Add(r, IssueSeverity.Error, "MonoMissing", IssueArea.Monopole, -1, null);
                return;
            }
            // The ok flags keep one bad value from causing follow-up errors in the checks that
            // compare against it.
            bool heightOk = !double.IsNaN(m.Height) && m.Height > MinSpacing && m.Height <= MaxMast;
            if (!heightOk)
                Add(r, IssueSeverity.Error, "MonoHeight", IssueArea.Monopole, -1, "MonoHeight", Num(m.Height), Num(MaxMast));
            // Both diameters are checked together and reported in one error; the inverted-taper
            // warning needs both to be valid.
            bool diaOk = true;
            foreach (double d in new[] { m.BaseDiameter, m.TopDiameter })
                if (double.IsNaN(d) || d < MinSpacing || d > MaxMonoDiameter)
                    diaOk = false;
            if (!diaOk)
                Add(r, IssueSeverity.Error, "MonoDiameter", IssueArea.Monopole, -1, "MonoBaseD",
                    Num(m.BaseDiameter), Num(m.TopDiameter), Num(MaxMonoDiameter));
            else if (m.TopDiameter > m.BaseDiameter + 1e-9)
                Add(r, IssueSeverity.Warning, "MonoInverted", IssueArea.Monopole, -1, "MonoTopD",
                    Num(m.TopDiameter), Num(m.BaseDiameter));
            bool segsOk = m.Segments >= 1 && m.Segments <= MonopoleBuilder.MaxSegments;
            if (!segsOk)
                Add(r, IssueSeverity.Error, "MonoSegments", IssueArea.Monopole, -1, "MonoSegments", m.Segments, MonopoleBuilder.MaxSegments);
            int segDataCount = m.SegmentData == null ? 0 : m.SegmentData.Count;
            // Giving no segment rows is allowed; otherwise there must be exactly one row per
            // segment. The telecom preset has 3 segments and 3 rows.
            if (segsOk && segDataCount != 0 && segDataCount != m.Segments)
                Add(r, IssueSeverity.Error, "MonoSegmentData", IssueArea.Monopole, -1, null, m.Segments, segDataCount);
            // The upper bound is the pole height only when that height is valid; otherwise the
            // message shows MaxMast instead.
            if (double.IsNaN(m.MaxMemberLength) || m.MaxMemberLength < MonopoleBuilder.MinMemberLength ||
                (heightOk && m.MaxMemberLength > m.Height + 1e-9))
                Add(r, IssueSeverity.Error, "MonoMaxLength", IssueArea.Monopole, -1, "MonoMaxLength",
                    Num(m.MaxMemberLength), Num(MonopoleBuilder.MinMemberLength), Num(heightOk ? m.Height : MaxMast));
            // The default wall must be positive and thinner than half the smaller diameter; for
            // example, 0.008 against 0.4 / 2 = 0.2 passes.
            if (double.IsNaN(m.DefaultThickness) || m.DefaultThickness <= 0 ||
                (diaOk && m.DefaultThickness >= Math.Min(m.BaseDiameter, m.TopDiameter) / 2.0))
                Add(r, IssueSeverity.Error, "MonoDefaultThickness", IssueArea.Monopole, -1, "MonoThickness",
                    Num(m.DefaultThickness));
            // 0 means no explicit pole section.
            if (m.SectionPole != 0)
                CheckMonoSection(r, "Pole", -1, m.SectionPole, exists, "MonoSecPole");

            // Slenderness warnings (never blocking): diameter/thickness above 120 means a very thin
            // wall; a segment with its own explicit section is not checked for it.
            if (heightOk && diaOk && segsOk)
                for (int s = 0; s < m.Segments; s++)
                {
                    // A missing row, or an index beyond SegmentData, leaves seg null, so only the
                    // computed thickness is judged.
                    MonopoleSegment seg = m.SegmentData != null && s < m.SegmentData.Count ? m.SegmentData[s] : null;
                    // Segment s spans from Height * s / Segments to Height * (s + 1) / Segments;
                    // with 30 m and 3 segments, s = 1 covers 10 to 20 m.
                    double dTop = MonopoleBuilder.DiameterAt(m, m.Height * (s + 1) / m.Segments);
                    double dBottom = MonopoleBuilder.DiameterAt(m, m.Height * s / m.Segments);
                    // The effective wall thickness feeds the slenderness ratio, the larger end
                    // diameter over the thickness. For instance, 0.9 m over 0.006 m gives 150,
                    // which is compared against SlenderDt. Segments with their own positive
                    // Section are exempt.
                    double thick = MonopoleBuilder.ThicknessOf(m, s);
                    // A negative segment thickness is invalid regardless — never let it reach the engine.
                    if (seg != null && (double.IsNaN(seg.Thickness) || seg.Thickness < 0
                        || (seg.Thickness > 0 && seg.Thickness >= Math.Min(dTop, dBottom) / 2.0)))
                    {
                        // A row's own thickness of 0 means the default. NaN, a negative value, or
                        // a value at least half the smaller end diameter is an error, and the
                        // slenderness warning is then skipped for that segment.
                        Add(r, IssueSeverity.Error, "MonoThickness", IssueArea.Monopole, s, "Thickness",
                            s + 1, Num(seg.Thickness), Num(Math.Min(dTop, dBottom) / 2.0));
                    }
                    else if (thick > 0 && Math.Max(dTop, dBottom) / thick > MonopoleBuilder.SlenderDt && !(seg != null && seg.Section > 0))
                        Add(r, IssueSeverity.Warning, "MonoSlenderDt", IssueArea.Monopole, s, "Thickness",
                            s + 1, Num(Math.Round(Math.Max(dTop, dBottom) / thick)), Num(MonopoleBuilder.SlenderDt));
                    // A segment section other than 0 is checked for range and existence.
                    if (seg != null && seg.Section != 0)
                        CheckMonoSection(r, "Pole segment", s, seg.Section, exists, "Section");
                }
            // Pole slenderness is the height over the base diameter; the telecom preset gives 30 /
            // 0.9 ≈ 33.3, shown rounded as 33.
            if (heightOk && diaOk && segsOk && m.Height / m.BaseDiameter > MonopoleBuilder.SlenderPole)
                Add(r, IssueSeverity.Warning, "MonoSlenderPole", IssueArea.Monopole, -1, "MonoHeight",
                    Num(Math.Round(m.Height / m.BaseDiameter)), Num(MonopoleBuilder.SlenderPole));

            // the pole is a cantilever; without a fixed base it is a mechanism
            if (p.Support != BaseSupport.Fixed)
                Add(r, IssueSeverity.Warning, "MonoNotFixed", IssueArea.Monopole, -1, null);

            // A null platform list counts as empty. Too many platforms is an error, but each
            // platform is still checked.
            var plats = m.Platforms ?? new List<MonopolePlatform>();
            if (plats.Count > MonopoleBuilder.MaxPlatforms)
                Add(r, IssueSeverity.Error, "MonoPlatformCount", IssueArea.Monopole, -1, null, MonopoleBuilder.MaxPlatforms, plats.Count);
            for (int i = 0; i < plats.Count; i++)
            {
                MonopolePlatform pl = plats[i];
                if (pl == null)
                    continue;
                int n = i + 1;
                // The upper bound applies only when the pole height itself is valid.
                bool hOk = !double.IsNaN(pl.Height) && pl.Height > MinSpacing && (!heightOk || pl.Height <= m.Height + 1e-9);
                if (!hOk)
                    Add(r, IssueSeverity.Error, "MonoPlatformHeight", IssueArea.Monopole, i, "PlatHeight",
                        n, Num(pl.Height), Num(heightOk ? m.Height : MaxMast));
                // with a valid, positive pole diameter the platform must clear the pole outside
                double poleRadius = heightOk && diaOk && hOk ? MonopoleBuilder.DiameterAt(m, pl.Height) / 2.0 : 0.0;
                // The pole radius at the platform height counts only when the height, the
                // diameters and the platform height are all valid. Otherwise it is 0, and the
                // minimum falls back to MinPlatformClearance alone.
                if (double.IsNaN(pl.Radius) || pl.Radius < poleRadius + MinPlatformClearance ||
                    pl.Radius > MaxPlatformRadius)
                    Add(r, IssueSeverity.Error, "MonoPlatformRadius", IssueArea.Monopole, i, "PlatRadius",
                        n, Num(pl.Radius), Num(poleRadius + MinPlatformClearance), Num(MaxPlatformRadius));
                // The mount count is limited only for ring platforms.
                if (pl.Kind == PlatformKind.Ring && (pl.Mounts < 3 || pl.Mounts > 12))
                    Add(r, IssueSeverity.Error, "MonoPlatformMounts", IssueArea.Monopole, i, "PlatMounts", n, pl.Mounts);
                if (double.IsNaN(pl.Orientation) || double.IsInfinity(pl.Orientation))
                    Add(r, IssueSeverity.Error, "MonoPlatformOrientation", IssueArea.Monopole, i, "PlatOrientation", n);
                if (pl.Section != 0)
                    CheckMonoSection(r, "Platform", i, pl.Section, exists, "PlatSection");
                // An earlier platform closer than MinSpacing in height draws a warning on the
                // later one.
                for (int j = 0; j < i; j++)
                    if (plats[j] != null && Math.Abs(plats[j].Height - pl.Height) < MinSpacing)
                        Add(r, IssueSeverity.Warning, "MonoPlatformOverlap", IssueArea.Monopole, i, "PlatHeight",
                            j + 1, n);
            }
        }

        // ------------------------------------------------------------------
        // guyed mast
        // ------------------------------------------------------------------

        static void CheckGuyed(ValidationResult r, TowerParameters p, Func<int, bool> exists)
        {
            var g = p.Guyed;
            // Without guyed inputs nothing else here can be checked.
            if (g == null)
            {
                Add(r, IssueSeverity.Error, "GuyMissing", IssueArea.Guyed, -1, null);
                return;
            }
            // The height range comes from GuyedBuilder.MaxHeight rather than MaxMast.
            bool heightOk = !double.IsNaN(g.Height) && g.Height > MinSpacing && g.Height <= GuyedBuilder.MaxHeight;
            if (!heightOk)
                Add(r, IssueSeverity.Error, "GuyHeight", IssueArea.Guyed, -1, "GuyHeight", Num(g.Height), Num(GuyedBuilder.MaxHeight));
            if (g.Legs != 3 && g.Legs != 4)
                Add(r, IssueSeverity.Error, "GuyLegs", IssueArea.Guyed, -1, "GuyLegs", g.Legs);
            // The width shares the monopole diameter bound, MaxMonoDiameter.
            bool widthOk = !double.IsNaN(g.Width) && g.Width >= MinSpacing && g.Width <= MaxMonoDiameter;
            if (!widthOk)
                Add(r, IssueSeverity.Error, "GuyWidth", IssueArea.Guyed, -1, "GuyWidth", Num(g.Width), Num(MinSpacing), Num(MaxMonoDiameter));
            // A panel must be at least GuyedBuilder.MinPanel tall and, when the mast height is
            // valid, no taller than the mast.
            bool panelOk = !double.IsNaN(g.PanelHeight) && g.PanelHeight >= GuyedBuilder.MinPanel &&
                           (!heightOk || g.PanelHeight <= g.Height + 1e-9);
            if (!panelOk)
                Add(r, IssueSeverity.Error, "GuyPanel", IssueArea.Guyed, -1, "GuyPanel", Num(g.PanelHeight), Num(GuyedBuilder.MinPanel));
            // Catches numbers cast to BracingType that are not a member of the enum.
            if (!Enum.IsDefined(typeof(BracingType), g.Bracing))
                Add(r, IssueSeverity.Error, "GuyBracing", IssueArea.Guyed, -1, "GuyBracing");
            // A guyed mast with BaseSupport.None only warns.
            if (p.Support == BaseSupport.None)
                Add(r, IssueSeverity.Warning, "GuyNoSupport", IssueArea.Guyed, -1, null);

            // No guy levels is a warning. Too many is an error, but each level is still checked.
            var levels = g.Levels ?? new List<GuyLevel>();
            if (levels.Count == 0)
                Add(r, IssueSeverity.Warning, "GuyNone", IssueArea.Guyed, -1, null);
            if (levels.Count > GuyedBuilder.MaxLevels)
                Add(r, IssueSeverity.Error, "GuyLevelCount", IssueArea.Guyed, -1, null, GuyedBuilder.MaxLevels, levels.Count);
            // Anchors must lie at least 1 m out, or twice the mast width when that is larger and
            // valid; a width of 0.8 gives max(1, 1.6) = 1.6 m.
            double minRadius = Math.Max(1.0, 2.0 * (widthOk ? g.Width : 0.0) /* keep anchors outside the mast */);
            // Cleared by any invalid or duplicate level height, which disables the panel count
            // check below.
            bool levelsOk = true;
            for (int i = 0; i < levels.Count; i++)
            {
                GuyLevel l = levels[i];
                if (l == null)
                    continue;
                int n = i + 1;
                // The upper bound applies only with a valid mast height.
                bool lOk = !double.IsNaN(l.Height) && l.Height >= MinSpacing &&
                           (!heightOk || l.Height <= g.Height + 1e-9);
                if (!lOk)
                {
                    levelsOk = false;
                    Add(r, IssueSeverity.Error, "GuyLevelHeight", IssueArea.Guyed, i, "GuyLevelHeight",
                        n, Num(l.Height), Num(heightOk ? g.Height : GuyedBuilder.MaxHeight));
                }
                // Each earlier level closer than MinSpacing in height makes a duplicate error;
                // only a level with a valid height is compared.
                for (int k = 0; k < i; k++)
                    if (levels[k] != null && lOk && Math.Abs(levels[k].Height - l.Height) < MinSpacing)
                    {
                        levelsOk = false;
                        Add(r, IssueSeverity.Error, "GuyDuplicate", IssueArea.Guyed, i, "GuyLevelHeight", n, k + 1);
                    }
                if (l.Directions != 3 && l.Directions != 4)
                    Add(r, IssueSeverity.Error, "GuyDirections", IssueArea.Guyed, i, "GuyDirections", n, l.Directions);
                // The radius must lie between minRadius and GuyedBuilder.MaxAnchorRadius; the
                // preset's 36 m clears the 1.6 m lower bound.
                bool rOk = !double.IsNaN(l.AnchorRadius) && l.AnchorRadius >= minRadius &&
                           l.AnchorRadius <= GuyedBuilder.MaxAnchorRadius;
                if (!rOk)
                    Add(r, IssueSeverity.Error, "GuyRadius", IssueArea.Guyed, i, "GuyRadius",
                        n, Num(l.AnchorRadius), Num(minRadius), Num(GuyedBuilder.MaxAnchorRadius));
                if (double.IsNaN(l.Orientation) || double.IsInfinity(l.Orientation))
                    Add(r, IssueSeverity.Error, "GuyOrientation", IssueArea.Guyed, i, "GuyOrientation", n);
                // The approximate guy angle is computed only from a valid height, radius and
                // width, and outside MinAngle..MaxAngle it only warns.
                if (lOk && rOk && widthOk)
                {
                    double ang = GuyedBuilder.ApproxAngle(g, l);
                    if (ang < GuyedBuilder.MinAngle - 1e-9 || ang > GuyedBuilder.MaxAngle + 1e-9)
                        Add(r, IssueSeverity.Warning, "GuyAngle", IssueArea.Guyed, i, "GuyRadius",
                            n, Num(Math.Round(ang, 1)), Num(GuyedBuilder.MinAngle), Num(GuyedBuilder.MaxAngle));
                }
                // A level section other than 0 is checked for range and existence under the guyed
                // area.
                if (l.Section != 0)
                    CheckSectionIn(r, IssueArea.Guyed, "Guy level", i, l.Section, exists, "GuySection");
            }

            // total panel count; only meaningful when the heights and levels are valid
            if (heightOk && panelOk && levelsOk)
            {
                // Sums the panel counts from GuyedBuilder.Panels. With an invalid height, panel
                // height or level, the count would be meaningless, so it is skipped.
                int members = GuyedBuilder.Panels(g).Sum();
                if (members > GuyedBuilder.MaxPanels)
                    Add(r, IssueSeverity.Error, "GuyPanels", IssueArea.Guyed, -1, "GuyPanel", members, GuyedBuilder.MaxPanels);
            }
        }

        // ------------------------------------------------------------------
        static void CheckSectionIn(ValidationResult r, IssueArea area, string name, int row, int value,
            Func<int, bool> exists, string field)
        {
            // The row is shown 1-based after the name, so row 2 gives " (3)" and row -1 gives no
            // suffix. The single caller tests for 0 before calling.
            var arg = new NameArg(name, row >= 0 ? " (" + (row + 1).ToString(CultureInfo.CurrentCulture) + ")" : "");
            if (value < 0 || value > MaxSectionNumber)
                Add(r, IssueSeverity.Error, "SectionOptionalInvalid", area, row, field, arg, value, MaxSectionNumber);
            else if (exists != null && !exists(value))
                Add(r, IssueSeverity.Error, "SectionMissing", area, row, field, arg, value);
        }

        static void CheckMonoSection(ValidationResult r, string name, int row, int value,
            Func<int, bool> exists, string field)
        {
            // Same as CheckSectionIn with the area fixed to Monopole; every caller tests for 0
            // before calling.
            var arg = new NameArg(name, row >= 0 ? " (" + (row + 1).ToString(CultureInfo.CurrentCulture) + ")" : "");
            if (value < 0 || value > MaxSectionNumber)
                Add(r, IssueSeverity.Error, "SectionOptionalInvalid", IssueArea.Monopole, row, field, arg, value, MaxSectionNumber);
            else if (exists != null && !exists(value))
                Add(r, IssueSeverity.Error, "SectionMissing", IssueArea.Monopole, row, field, arg, value);
        }

        /// <summary>
        /// Open-leg base: the height must land exactly on a generated panel-boundary level so no
        /// panel is cut. Also warns about unsupported base configurations and about items whose
        /// panels would be dropped.
        /// </summary>
        static void CheckOpenLeg(ValidationResult r, TowerParameters p, int levels, Func<int, bool> exists)
        {
            // Nothing is checked while the open leg is disabled.
            if (!p.OpenLegEnabled)
                return;
            double z0 = p.MainLevels[0].Height;
            // The heights below are relative to the base level z0.
            double body = p.MainLevels[levels - 1].Height - z0;
            double ho = p.OpenLegHeight;
            // The height must be at least MinSpacing and leave at least MinSpacing of body above
            // it. An invalid value stops the open-leg checks, since everything after depends on
            // it.
            if (double.IsNaN(ho) || double.IsInfinity(ho) || ho < MinSpacing || ho > body - MinSpacing)
            {
                Add(r, IssueSeverity.Error, "OpenLegHeight", IssueArea.Layout, -1, "OpenLegHeight",
                    Num(ho), Num(body));
                return;
            }
            // Absolute transition height, compared with the arm and level heights.
            double hTrans = z0 + ho;
            // panel-boundary levels of the body, relative to z0
            var stations = new List<double>();
            // Collects every panel boundary relative to z0, both segment ends included, so a
            // shared level height appears twice. A missing subdivision count, or one of zero,
            // counts as one panel.
            for (int i = 0; i < levels - 1; i++)
            {
                int s = p.SubDivisionsPerSection != null && i < p.SubDivisionsPerSection.Count
                    ? Math.Max(1, p.SubDivisionsPerSection[i]) : 1;
                for (int j = 0; j <= s; j++)
                    stations.Add(p.MainLevels[i].Height + (p.MainLevels[i + 1].Height - p.MainLevels[i].Height) * j / s - z0);
            }
            // Example: levels at 0 and 7 m with 2 panels give stations at 0, 3.5 and 7. A height
            // of 3.5 passes, while 3.0 fails and reports 0 and 3.5 as the nearest boundaries.
            if (!stations.Any(x => Math.Abs(x - ho) < 1e-6))
            {
                // Without a station on one side, the bounds default to 0 and the body height.
                double lower = stations.Where(x => x < ho).DefaultIfEmpty(0.0).Max();
                double upper = stations.Where(x => x > ho).DefaultIfEmpty(body).Min();
                Add(r, IssueSeverity.Error, "OpenLegNotOnPanel", IssueArea.Layout, -1, "OpenLegHeight",
                    Num(ho), Num(lower), Num(upper));
            }
            // Any arm that starts below the transition is an error.
            if (p.CrossArms != null)
                for (int i = 0; i < p.CrossArms.Count; i++)
                    if (p.CrossArms[i] != null && p.CrossArms[i].AttachHeight < hTrans - 1e-9)
                        Add(r, IssueSeverity.Error, "OpenLegArmBelow", IssueArea.Arms, i, "AttachHeight",
                            i + 1, Num(p.CrossArms[i].AttachHeight), Num(hTrans));
            // Having no stiffening only warns, with a different key when the support is not fixed.
            if (p.OpenLegStiffening == OpenLegStiffening.None)
            {
                if (p.Support != BaseSupport.Fixed)
                    Add(r, IssueSeverity.Warning, "OpenLegUnstable", IssueArea.Layout, -1, "OpenLegStiffening");
                else
                    Add(r, IssueSeverity.Warning, "OpenLegFlexible", IssueArea.Layout, -1, "OpenLegStiffening");
            }
            // Open legs taller than 40% of the body warn; a 32 m body allows 12.8 m.
            if (ho > 0.4 * body + 1e-9)
                Add(r, IssueSeverity.Warning, "OpenLegTall", IssueArea.Layout, -1, "OpenLegHeight", Num(ho), Num(40));
            // triangles and additional levels below the transition are dropped
            bool dropsItems =
                Enumerable.Range(0, levels - 1).Any(i =>
                {
                    MainLevel m = p.MainLevels[i];
                    // Levels at or above the transition lose nothing; lower levels drop their
                    // triangles and additional levels.
                    if (m.Height >= hTrans - 1e-9)
                        return false;
                    bool tris = m.AddTriangleStiffening && m.TriangleStiffeningHeights != null && m.TriangleStiffeningHeights.Count > 0;
                    bool added = p.AdditionalLevels != null && i < p.AdditionalLevels.Count &&
                                 p.AdditionalLevels[i] != null && p.AdditionalLevels[i].Count > 0;
                    return tris || added;
                });
            // One warning covers all dropped items.
            if (dropsItems)
                Add(r, IssueSeverity.Warning, "OpenLegDropsItems", IssueArea.Layout, -1, "OpenLegHeight", Num(hTrans));
            // optional own sections
            foreach (var nm in new[] { new { S = "Open leg", V = p.SectionOpenLeg }, new { S = "Leg stub", V = p.SectionOpenLegBracing },
                                        new { S = "Transition diaphragm", V = p.SectionOpenLegDiaphragm } })
                CheckOptionalSection(r, nm.S, nm.V, exists, "Sec" + nm.S.Replace(" ", ""));
        }

        /// <summary>
        /// An optional per-item section (redundant/mast/hip/open leg) must be 0 (automatic) or an existing number.
        /// </summary>
        static void CheckOptionalSection(ValidationResult r, string name, int value,
            Func<int, bool> exists, string field)
        {
            // 0 means automatic and passes.
            if (value == 0)
                return;
            if (value < 0 || value > MaxSectionNumber)
            {
                Add(r, IssueSeverity.Error, "SectionOptionalInvalid", IssueArea.Layout, -1, field,
                    new NameArg(name, ""), value, MaxSectionNumber);
                return;
            }
            if (exists != null && !exists(value))
                Add(r, IssueSeverity.Error, "SectionMissing", IssueArea.Layout, -1, field,
                    new NameArg(name, ""), value);
        }

        /// <summary>
        /// Checks the additional-level lists against the main levels, numbering rows across all
        /// lists in order, so idx is a 1-based count over every row.
        /// </summary>
        static void CheckAdditional(ValidationResult r, TowerParameters p, int levels)
        {
            if (p.AdditionalLevels == null)
                return;
            // A count mismatch stops the check, since the lists can no longer be tied to levels.
            if (p.AdditionalLevels.Count != levels)
            {
                Add(r, IssueSeverity.Error, "AdditionalCount", IssueArea.AdditionalLevels, -1, null,
                    levels, p.AdditionalLevels.Count);
                return;
            }
            int idx = 0;
            for (int lv = 0; lv < levels; lv++)
            {
                var list = p.AdditionalLevels[lv];
                // Null inner lists are skipped without using up row numbers.
                if (list == null)
                    continue;
                foreach (AdditionalLevel a in list)
                {
                    idx++;
                    // An out-of-range height is an error; the edge and no-member findings are
                    // given only for in-range values.
                    if (double.IsNaN(a.RelativeHeight) || a.RelativeHeight < 0 || a.RelativeHeight > 1)
                        Add(r, IssueSeverity.Error, "AdditionalRelRange", IssueArea.AdditionalLevels, idx - 1,
                            "RelativeHeight", idx, Num(a.RelativeHeight));
                    else
                    {
                        // Rows on the top level warn regardless of height. Elsewhere, rows warn
                        // when exactly 0 or 1, where they coincide with a main level.
                        if (lv == levels - 1)
                            Add(r, IssueSeverity.Warning, "AdditionalTopLevel", IssueArea.AdditionalLevels, idx - 1, "LevelIndex", idx);
                        else if (a.RelativeHeight == 0.0 || a.RelativeHeight == 1.0)
                            Add(r, IssueSeverity.Warning, "AdditionalRelEdge", IssueArea.AdditionalLevels, idx - 1,
                                "RelativeHeight", idx, Num(a.RelativeHeight));
                        // A row with no horizontal system selected only warns.
                        if (!a.AddRingBeam && !a.AddCrossBracing && !a.AddDiamondBracing && !a.AddPlusBracing)
                            Add(r, IssueSeverity.Warning, "AdditionalNoMembers", IssueArea.AdditionalLevels, idx - 1, null, idx);
                    }
                }
            }
        }

        // ------------------------------------------------------------------

        static void CheckSectionNumber(ValidationResult r, string name, int value, Func<int, bool> exists,
            IssueArea area, int row, string field)
        {
            // Required sections reject 0 as well, unlike overrides and optional sections.
            if (value < 1 || value > MaxSectionNumber)
            {
                Add(r, IssueSeverity.Error, "SectionInvalid", area, row, field, new NameArg(name, ""), value, MaxSectionNumber);
                return;
            }
            if (exists != null && !exists(value))
                Add(r, IssueSeverity.Error, "SectionMissing", area, row, field, new NameArg(name, ""), value);
        }

        /// <summary>
        /// 0 falls back to the general section. Any other value is checked for range and existence,
        /// and a missing section shows the level number as a name suffix.
        /// </summary>
        static void CheckOverride(ValidationResult r, string name, int levelNumber, int value, Func<int, bool> exists,
            IssueArea area, int row, string field)
        {
            if (value == 0)
                return; // general
            if (value < 0 || value > MaxSectionNumber)
            {
                Add(r, IssueSeverity.Error, "SectionOverrideInvalid", area, row, field,
                    levelNumber, new NameArg(name, ""), value, MaxSectionNumber);
                return;
            }
            if (exists != null && !exists(value))
                Add(r, IssueSeverity.Error, "SectionMissing", area, row, field,
                    new NameArg(name, " (" + levelNumber + ")"), value);
        }

        static void CheckSections(ValidationResult r, TowerParameters p, Func<int, bool> exists)
        {
            // The four tower-wide sections are required for every tower type.
            CheckSectionNumber(r, "Chord", p.SectionMainChord, exists, IssueArea.General, -1, "SectionMainChord");
            CheckSectionNumber(r, "Bracing", p.SectionBracing, exists, IssueArea.General, -1, "SectionBracing");
            CheckSectionNumber(r, "Horizontal", p.SectionHorizontal, exists, IssueArea.General, -1, "SectionHorizontal");
            CheckSectionNumber(r, "Additional", p.SectionAdditional, exists, IssueArea.General, -1, "SectionAdditional");

            // The main-level overrides are checked for every level, even when the level count
            // itself is invalid.
            if (p.MainLevels != null)
                for (int i = 0; i < p.MainLevels.Count; i++)
                {
                    MainLevel m = p.MainLevels[i];
                    CheckOverride(r, "Chord", i + 1, m.SectionMainChordOverride, exists, IssueArea.MainLevels, i, "SecChord");
                    CheckOverride(r, "Bracing", i + 1, m.SectionBracingOverride, exists, IssueArea.MainLevels, i, "SecBracing");
                    CheckOverride(r, "Ring beam", i + 1, m.SectionRingBeamOverride, exists, IssueArea.MainLevels, i, "SecRing");
                    CheckOverride(r, "Cross", i + 1, m.SectionCrossBracingOverride, exists, IssueArea.MainLevels, i, "SecCross");
                    CheckOverride(r, "Diamond", i + 1, m.SectionDiamondBracingOverride, exists, IssueArea.MainLevels, i, "SecDiamond");
                    CheckOverride(r, "Plus", i + 1, m.SectionPlusBracingOverride, exists, IssueArea.MainLevels, i, "SecPlus");
                    CheckOverride(r, "Triangle", i + 1, m.SectionTriangleStiffeningOverride, exists, IssueArea.MainLevels, i, "SecTriangle");
                }
            if (p.AdditionalLevels != null)
            {
                // Rows are numbered across the lists in the same order as in CheckAdditional, so
                // row indices match in both.
                int idx = 0;
                for (int lv = 0; lv < p.AdditionalLevels.Count; lv++)
                {
                    if (p.AdditionalLevels[lv] == null)
                        continue;
                    foreach (AdditionalLevel a in p.AdditionalLevels[lv])
                    {
                        idx++;
                        CheckOverride(r, "Ring beam", idx, a.SectionRingBeamOverride, exists, IssueArea.AdditionalLevels, idx - 1, "SecRing");
                        CheckOverride(r, "Cross", idx, a.SectionCrossBracingOverride, exists, IssueArea.AdditionalLevels, idx - 1, "SecCross");
                        CheckOverride(r, "Diamond", idx, a.SectionDiamondBracingOverride, exists, IssueArea.AdditionalLevels, idx - 1, "SecDiamond");
                        CheckOverride(r, "Plus", idx, a.SectionPlusBracingOverride, exists, IssueArea.AdditionalLevels, idx - 1, "SecPlus");
                    }
                }
            }
        }

        /// <summary>English text for every warning/error key.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> EnglishMessages =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "NullParameters", "No parameters were supplied." },
                { "TooFewLevels", "At least two main levels are required." },
                { "TooManyLevels", "At most {0} main levels are supported (found {1})." },
                { "HeightNotFinite", "Level {0}: the height is not a valid number." },
                { "HeightNotIncreasing", "Level {0}: the height ({1}) must be greater than the previous level's height ({2}) by at least {3}." },
                { "WidthInvalid", "Level {0}: the width ({1}) must be between {2} and {3}." },
                { "SubDivCount", "{0} sub-division values are required (one per segment) but {1} were given." },
                { "SubDivRange", "Segment {0}: sub-divisions ({1}) must be between 1 and {2}." },
                { "SubDivSpacing", "Segment {0}: the sub-level spacing ({1}) is below the minimum {2}." },
                { "BracingCount", "{0} bracing types are required (one per segment) but {1} were given." },
                { "BracingNone", "Segment {0} has no bracing (None)." },
                { "AdditionalCount", "An additional-level list is required for each main level ({0}) but {1} were given." },
                { "AdditionalLevelIndex", "Additional level {0}: the main level index ({1}) does not exist." },
                { "AdditionalRelRange", "Additional level {0}: the relative height ({1}) must be between 0 and 1." },
                { "AdditionalRelEdge", "Additional level {0}: the relative height {1} coincides with a main level." },
                { "AdditionalTopLevel", "Additional level {0}: the top main level has no segment above it, so the level is placed at the top level itself." },
                { "AdditionalNoMembers", "Additional level {0} has no horizontal system selected, so it only creates the chord pieces." },
                { "TriangleOnTop", "Level {0}: triangle stiffeners need a segment above the level, but this is the top level." },
                { "TriangleEmpty", "Level {0}: triangle stiffeners are enabled but no stiffener height is given." },
                { "TriangleRange", "Level {0}: stiffener height {1} is outside 0..1 and will be clamped." },
                { "ConnRange", "Level {0}: the connection height ({1}) is outside 0..1 and will be clamped." },
                { "TriangleConnRange", "Level {0}: the connection height {1} of the triangle at {2} must be between 0 and 1." },
                { "TriangleConnSame", "Level {0}: the connection height of the triangle at {1} must differ from its height." },
                { "SectionInvalid", "{0}: the section number ({1}) must be between 1 and {2}." },
                { "SectionOverrideInvalid", "Level {0}, {1}: the section override ({2}) must be 0 (use general) or between 1 and {3}." },
                { "SectionMissing", "{0}: section number {1} does not exist in the AMS model." },
                { "TooManyMembers", "The tower would contain {0} members; the limit is {1}." },
                { "GenerationFailed", "The geometry could not be generated: {0}" },
                { "NoMembers", "The tower would not contain any member." },
                { "LegCountInvalid", "The number of legs ({0}) must be 3 or 4." },
                { "RedundantRange", "Segment {0}: redundant levels ({1}) must be between 0 and 3." },
                { "ExtensionCount", "{0} leg extension values are required (one per leg) but {1} were given." },
                { "ExtensionInvalid", "Leg {0}: the extension ({1}) must be between 0 and {2}." },
                { "GroupPrefixInvalid", "The group name prefix must be at most {0} characters without control characters, quotes or '|'." },
                { "GroupDuplicate", "Group {0} has more than one section entry." },
                { "GroupSectionInvalid", "Group {0}: section number {1} must be between 1 and {2}." },
                { "GroupSectionMissing", "Group {0}: section number {1} does not exist in the AMS model." },
                { "GroupUnknown", "Saved section choices for groups that no longer exist are ignored: {0}." },
                { "JointsMerged", "{0} joint(s) came closer than the AMS merge tolerance and were merged; the geometry near them is slightly irregular. Consider fewer redundant levels or other panel counts." },
                { "ExtensionLong", "Leg {0}: the extension ({1}) is longer than the first segment ({2}); check the leg slope below the base." },
                { "MastInvalid", "The mast height ({0}) must be between 0 and {1}." },
                { "MastSegmentsInvalid", "The number of mast pieces ({0}) must be between 1 and {1}." },
                { "HipFractionInvalid", "The hip bracing position ({0}) must be between 0.1 and 0.45." },
                { "AttachmentOutside", "Attachment height {0} is outside the tower body ({1} to {2}) and is ignored." },
                { "ThreeLegCrossNote", "Level {0}: on a 3-leg tower plan cross bracing joins the corners to the centre." },
                { "TriangleOnPanelBoundary", "Level {0}: the triangle at {1} lies exactly on a panel boundary of the {2} bracing, where the diagonals meet at the leg; no triangle members are generated there. Move it inside a panel." },
                { "ArmCount", "At most {0} cross-arm levels are supported (found {1})." },
                { "ArmHeight", "Cross-arm {0}: the attach height {1} plus the root depth must lie within the tower body ({2} to {3})." },
                { "ArmLength", "Cross-arm {0}: the length ({1}) must be greater than 0 and at most {2}." },
                { "ArmRootDepth", "Cross-arm {0}: the root depth ({1}) must be greater than 0 and at most {2}." },
                { "ArmTipDepth", "Cross-arm {0}: the tip depth ({1}) must be between 0 and the root depth ({2})." },
                { "ArmOrientation", "Cross-arm {0}: the orientation ({1}) must be 0 or 90 degrees." },
                { "ArmSectionInvalid", "Cross-arm {0}, {1}: the section number ({2}) must be 0 (automatic) or between 1 and {3}." },
                { "ArmSectionMissing", "Cross-arm {0}, {1}: section number {2} does not exist in the AMS model." },
                { "ArmOverlap", "Cross-arms {0} and {1} overlap on the same side of the tower." },
                { "PeakInvalid", "The earth-wire peak height ({0}) must be between 0 and {1}." },
                { "OpenLegHeight", "Open-leg base: the open-leg height ({0}) must be greater than 0 and less than the tower height ({1})." },
                { "OpenLegNotOnPanel", "Open-leg base: the open-leg height ({0}) must be at a panel boundary so no panel is cut; the nearest boundaries are {1} and {2}." },
                { "OpenLegArmBelow", "Cross-arm {0}: the attach height {1} is inside the open-leg zone (below {2}). Move the arm above the transition." },
                { "OpenLegUnstable", "Open-leg base without leg stiffening and without fixed supports is unstable (a mechanism): each leg is a single member. Choose 'Leg stub' or fixed supports." },
                { "OpenLegFlexible", "Open-leg base without leg stiffening: the base is held only by the bending of the legs at the fixed supports and may be very flexible. 'Leg stub' is recommended." },
                { "OpenLegTall", "Open-leg base: the open legs ({0}) are taller than {1}% of the tower body; long unbraced legs may buckle." },
                { "OpenLegDropsItems", "Open-leg base: triangles or additional levels below the transition ({0}) are not generated." },
                { "MonoMissing", "Monopole: the monopole inputs are missing." },
                { "MonoHeight", "Monopole: the pole height ({0}) must be greater than 0 and at most {1}." },
                { "MonoDiameter", "Monopole: the base ({0}) and top ({1}) diameters must be greater than 0 and at most {2}." },
                { "MonoInverted", "Monopole: the top diameter ({0}) is larger than the base diameter ({1})." },
                { "MonoSegments", "Monopole: the number of segments ({0}) must be between 1 and {1}." },
                { "MonoSegmentData", "Monopole: {0} segments but {1} segment rows; give one row per segment or none." },
                { "MonoMaxLength", "Monopole: the max member length ({0}) must be between {1} and the pole height ({2})." },
                { "MonoDefaultThickness", "Monopole: the default wall thickness ({0}) must be greater than 0 and less than half the smallest diameter." },
                { "MonoThickness", "Monopole segment {0}: the wall thickness ({1}) must be 0 (default) or greater than 0 and less than {2}." },
                { "MonoSlenderDt", "Monopole segment {0}: diameter / thickness = {1} is above {2}; the wall is very thin (local buckling)." },
                { "MonoSlenderPole", "Monopole: height / base diameter = {0} is above {1}; the pole is very slender." },
                { "MonoNotFixed", "Monopole: the base support is not Fixed; a pole on a pinned (or no) support is unstable. Choose Fixed." },
                { "MonoPlatformCount", "Monopole: at most {0} platforms are supported (found {1})." },
                { "MonoPlatformHeight", "Platform {0}: the height ({1}) must be greater than 0 and at most the pole height ({2})." },
                { "MonoPlatformRadius", "Platform {0}: the radius ({1}) must be at least {2} (outside the pole) and at most {3}." },
                { "MonoPlatformMounts", "Platform {0}: a ring needs 3 to 12 mounts (found {1})." },
                { "MonoPlatformOrientation", "Platform {0}: the orientation must be a number." },
                { "MonoPlatformOverlap", "Platforms {0} and {1} are at the same height." },
                { "GuyMissing", "Guyed mast: the guyed mast inputs are missing." },
                { "GuyHeight", "Guyed mast: the mast height ({0}) must be greater than 0 and at most {1}." },
                { "GuyLegs", "Guyed mast: the mast must have 3 (triangular) or 4 (square) legs (found {0})." },
                { "GuyWidth", "Guyed mast: the mast width ({0}) must be between {1} and {2}." },
                { "GuyPanel", "Guyed mast: the panel height ({0}) must be at least {1} and at most the mast height." },
                { "GuyPanels", "Guyed mast: the mast would have {0} panels; the limit is {1}. Increase the panel height." },
                { "GuyBracing", "Guyed mast: unknown bracing type." },
                { "GuyNoSupport", "Guyed mast: the mast base has no support; a pinned base is recommended." },
                { "GuyNone", "Guyed mast: no guy levels are defined; the mast stands on its base support only." },
                { "GuyLevelCount", "Guyed mast: at most {0} guy levels are supported (found {1})." },
                { "GuyLevelHeight", "Guy level {0}: the height ({1}) must be greater than 0 and at most the mast height ({2})." },
                { "GuyDuplicate", "Guy level {0}: it is at the same height as guy level {1}; merge them into one level." },
                { "GuyDirections", "Guy level {0}: the number of guy directions ({1}) must be 3 or 4." },
                { "GuyRadius", "Guy level {0}: the anchor radius ({1}) is too small or too large; it must be between {2} and {3}." },
                { "GuyOrientation", "Guy level {0}: the orientation must be a number." },
                { "AngleMirror", "{0} unequal-angle member(s) are mirror-handed for their position: no rotation aligns both legs (AMS keeps its own joint order, members are not reversed). Use an equal angle or check these members." },
                { "AngleSectionFix", "{0} unequal-angle member(s) will use a new section (Swap b↔h or true mirror) with a fitted rotation so both legs align." },
                { "GuyAngle", "Guy level {0}: the guy angle from the ground is about {1}°, outside the recommended {2}–{3}°; change the anchor radius." },
                { "PeakAndMast", "Both a mast and an earth-wire peak are set; they share the top of the tower." },
                { "SectionOptionalInvalid", "{0}: the section number ({1}) must be 0 (automatic) or between 1 and {2}." }
            };
    }
}
