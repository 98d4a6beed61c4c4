/*
 * Holds the full input model of a mast. MainLevel rows describe each level, AdditionalLevel rows
 * sit at a relative height inside a segment, and TowerParameters carries the tower-wide settings,
 * the per-segment lists and the monopole, guyed, cross-arm and open-leg options. Per-segment lists
 * are expected to hold one entry fewer than MainLevels, while AdditionalLevels holds one list per
 * main level. Each Clone method builds fresh lists, so list edits on a copy do not reach the
 * source. TowerPresets builds named starting configurations from an id, and TowerRotation holds
 * fixed rotations in degrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>Ein Hauptlevel des Masts.</summary>
    public sealed class MainLevel
    {
        /// <summary>
        /// Absolute level height. The validator requires each level to lie at least MinSpacing
        /// above the previous one, and level 0 is the base that OpenLegTransitionZ and the open-leg
        /// checks measure from.
        /// </summary>
        public double Height { get; set; }
        /// <summary>
        /// Width at this level; the validator accepts MinWidth to MaxDimension.
        /// </summary>
        public double Width { get; set; }
        public bool AddRingBeam { get; set; }
        /// <summary>
        /// On a 3-leg tower for which TowerEngine.IsExtended holds, the validator adds a note for
        /// each level that sets this.
        /// </summary>
        public bool AddCrossBracing { get; set; }
        public bool AddDiamondBracing { get; set; }
        public bool AddPlusBracing { get; set; }
        /// <summary>
        /// Enables the stiffeners listed in TriangleStiffeningHeights inside the segment above this
        /// level. The top level has no segment above it, so there the validator only warns.
        /// </summary>
        public bool AddTriangleStiffening { get; set; }
        /// <summary>
        /// If any level sets this, the validator enforces HipFraction within 0.1 to 0.45.
        /// </summary>
        public bool AddHipBracing { get; set; }

        /// <summary>Standard-Anschlusshöhe der Dreiecksaussteifung.</summary>
        public double ConnectionHeight { get; set; }   // [m]

        /// <summary>Anschlusshöhe der Dreiecksaussteifung k; ohne Eintrag ConnectionHeight, sofern > 0, sonst null.</summary>
        public double? TriangleConnection(int k)
        {
            // Uses the per-triangle entry only when k indexes an existing slot that holds a value.
            // Example with Standard's {0.0, 0.2, 0.5}: k = 0 returns 0.0 even though it is zero,
            // while k = 5 falls through to ConnectionHeight.
            if (TriangleConnectionHeights != null && k >= 0 && k < TriangleConnectionHeights.Count && TriangleConnectionHeights[k].HasValue)
                return TriangleConnectionHeights[k];
            // Fallback when no per-triangle entry applies. A ConnectionHeight of 0 or below means
            // no connection height, so the result is null: 0.1 is returned as 0.1, and 0 gives
            // null.
            return ConnectionHeight > 0 ? ConnectionHeight : (double?)null;
        }

        /// <summary>
        /// Per-level section overrides. 0 keeps the tower-wide section; any other value must lie in
        /// 1 to MaxSectionNumber and, when the caller can check it, must exist.
        /// </summary>
        public int SectionMainChordOverride    { get; set; }
        public int SectionBracingOverride      { get; set; }
        public int SectionRingBeamOverride     { get; set; }
        public int SectionCrossBracingOverride { get; set; }
        public int SectionDiamondBracingOverride { get; set; }
        public int SectionPlusBracingOverride    { get; set; }
        public int SectionTriangleStiffeningOverride { get; set; }

        /// <summary>
        /// Relative stiffener heights inside the segment above, one per triangle. Values outside
        /// 0..1 draw a warning and are clamped. A value on a panel boundary of X, XHorizontal, V or
        /// SingleAlternating bracing produces no members.
        /// </summary>
        public List<double> TriangleStiffeningHeights { get; set; } = new List<double>();
        /// <summary>
        /// Paired with TriangleStiffeningHeights by index. A null entry falls back through
        /// TriangleConnection; a set value must lie in 0..1 and differ from its stiffener height.
        /// </summary>
        public List<double?> TriangleConnectionHeights { get; set; } = new List<double?>();

        /// <summary>
        /// Deep copy. MemberwiseClone takes over all scalar settings, then both lists are replaced
        /// by new lists so the copy and the source can be edited independently; a null list becomes
        /// an empty one.
        /// </summary>
        public MainLevel Clone()
        {
            MainLevel c = (MainLevel)MemberwiseClone();
            c.TriangleStiffeningHeights = TriangleStiffeningHeights == null
                ? new List<double>() : new List<double>(TriangleStiffeningHeights);
            c.TriangleConnectionHeights = TriangleConnectionHeights == null
                ? new List<double?>() : new List<double?>(TriangleConnectionHeights);
            return c;
        }
    }

    /// <summary>Ein zusätzliches Level, relativ innerhalb eines Segments.</summary>
    public sealed class AdditionalLevel
    {
        /// <summary>
        /// Values of exactly 0 or 1 coincide with a main level and draw a validator warning.
        /// </summary>
        public double RelativeHeight { get; set; }   // 0..1 innerhalb des Segments
        public bool AddRingBeam { get; set; }
        public bool AddCrossBracing { get; set; }
        public bool AddDiamondBracing { get; set; }
        public bool AddPlusBracing { get; set; }

        /// <summary>
        /// Same convention as the MainLevel overrides: 0 uses the general section.
        /// </summary>
        public int SectionRingBeamOverride      { get; set; }
        public int SectionCrossBracingOverride  { get; set; }
        public int SectionDiamondBracingOverride { get; set; }
        public int SectionPlusBracingOverride   { get; set; }

        /// <summary>
        /// All properties are value types, so a memberwise copy is already independent of the
        /// source.
        /// </summary>
        public AdditionalLevel Clone() => (AdditionalLevel)MemberwiseClone();
    }

    /// <summary>Vollständige Parametrisierung des Masts.</summary>
    public sealed class TowerParameters
    {
        // --- Hauptstruktur ---
        public List<MainLevel> MainLevels { get; set; } = new List<MainLevel>();
        /// <summary>
        /// One list per main level; index i holds the rows placed in the segment above level i. The
        /// count must equal the number of main levels, and a null inner list means none. Rows in
        /// the top level's list sit on the top level itself.
        /// </summary>
        public List<List<AdditionalLevel>> AdditionalLevels { get; set; }

        // --- Profile & Gruppen ---
        public int SectionMainChord { get; set; } = 1;        // Hauptgurt
        /// <summary>
        /// Like SectionMainChord, these tower-wide sections must lie in 1 to MaxSectionNumber, so 0
        /// is an error here, unlike for the overrides.
        /// </summary>
        public int SectionBracing { get; set; } = 2;          // Aussteifung
        public int SectionHorizontal { get; set; } = 3;       // Horizontale
        public int SectionAdditional { get; set; } = 4;
        /// <summary>
        /// The validator generates on a copy with this forced to Legacy, so the caller's choice is
        /// left untouched.
        /// </summary>
        public RotationMode RotationMode { get; set; }

        // --- MainChords (allgemeingültig) ---
        public BaseSupport Support { get; set; } = BaseSupport.Pinned;
        /// <summary>
        /// Any other count is an error that also stops the remaining extended checks.
        /// </summary>
        public int LegCount { get; set; } = 4;                 // 3 oder 4
        /// <summary>
        /// One value per segment, each 0 to 3; entries beyond the segment count are not checked.
        /// </summary>
        public List<int> RedundantLevelsPerSection { get; set; } = new List<int>();      // pro Segment
        public List<bool> RedundantDiagonalsPerSection { get; set; } = new List<bool>(); // pro Segment
        /// <summary>
        /// An empty list means no extensions. Otherwise there must be exactly one value per leg,
        /// each 0 to MaxMast, with a warning when a value is longer than the first segment.
        /// </summary>
        public List<double> LegExtensions { get; set; } = new List<double>();
        /// <summary>
        /// Checked only when MastHeight is positive; Example sets 2 for a mast and 1 otherwise.
        /// </summary>
        public int MastSegments { get; set; } = 1;
        /// <summary>
        /// Validated only when some level has AddHipBracing; the default 0.3 lies inside the
        /// accepted 0.1 to 0.45.
        /// </summary>
        public double HipFraction { get; set; } = 0.3;
        /// <summary>
        /// Heights outside the span from the first to the last main level draw a warning.
        /// </summary>
        public List<double> AttachmentHeights { get; set; } = new List<double>();
        public GroupGranularity GroupGranularity { get; set; } = GroupGranularity.RoleSegment;
        public bool WriteGroups { get; set; } = true;
        /// <summary>
        /// Must pass TowerGroups.IsValidPrefix.
        /// </summary>
        public string GroupPrefix { get; set; } = TowerGroups.DefaultPrefix;
        /// <summary>
        /// Keys must be unique ignoring case. Blank keys are skipped, and a section of 0 means no
        /// explicit section.
        /// </summary>
        public List<GroupSection> GroupSections { get; set; } = new List<GroupSection>();

        /// <summary>
        /// Each arm's attach height plus root depth must stay within the body span. Both Clone and
        /// the validator skip null entries.
        /// </summary>
        public List<CrossArm> CrossArms { get; set; } = new List<CrossArm>();   // Leitungstraeger-Ausleger
        public TowerType TowerType { get; set; }
        public MonopoleParameters Monopole { get; set; }
        /// <summary>
        /// ShouldSerializeX methods follow the naming pattern that .NET serializers such as
        /// XmlSerializer use to decide whether property X is written. Here TowerType is left out
        /// for lattice towers.
        /// </summary>
        public bool ShouldSerializeTowerType() => TowerType != Engine.TowerType.Lattice;
        /// <summary>
        /// Each type-specific block is written only for its own tower type and only when it is
        /// present.
        /// </summary>
        public bool ShouldSerializeMonopole() => TowerType == Engine.TowerType.Monopole && Monopole != null;
        public GuyedParameters Guyed { get; set; }
        public bool ShouldSerializeGuyed() => TowerType == Engine.TowerType.Guyed && Guyed != null;


        // --- Gittermast & Stuetzenmast ---
        public double MastHeight { get; set; }                  // 0 = kein Gittermast
        /// <summary>
        /// Optional sections: 0 means automatic, and anything else must be a valid, existing
        /// number.
        /// </summary>
        public int SectionRedundant { get; set; }               // Redundante Stäbe
        public int SectionMast { get; set; }                    // Masthauptgurt
        public int SectionHip { get; set; }                     // hip bracing

        // --- Open Leg (unsupported tower leg) ---
        public bool OpenLegEnabled { get; set; }            // master switch for the unsupported bottom section
        /// <summary>
        /// Measured from MainLevels[0].Height; the validator requires it to fall exactly on a panel
        /// boundary of the body.
        /// </summary>
        public double OpenLegHeight { get; set; }                 // [m] Free height above the foundation pads
        /// <summary>
        /// The open-leg settings are written only while the feature is enabled.
        /// </summary>
        public bool ShouldSerializeOpenLegEnabled() => OpenLegEnabled;
        public bool ShouldSerializeOpenLegHeight() => OpenLegEnabled;
        /// <summary>Aussteifung des offenen Beinabschnitts.</summary>
        public OpenLegStiffening OpenLegStiffening { get; set; } = OpenLegStiffening.Stub;
        public bool ShouldSerializeOpenLegStiffening() => OpenLegEnabled;
        /// <summary>Übergangsebene: Höhe des untersten Hauptlevels + OpenLegHeight.
        /// Nur lesbar, wird nicht serialisiert.</summary>
        public double OpenLegTransitionZ
        {
            get
            {
                // A null or empty level list counts as base 0.
                double h0 = (MainLevels != null && MainLevels.Count > 0) ? MainLevels[0].Height : 0.0;
                // Example: a base at 0 m and an OpenLegHeight of 3.5 give a transition at 3.5 m.
                return h0 + OpenLegHeight;
            }
        }
        /// <summary>
        /// The value is derived, so it is never written.
        /// </summary>
        public bool ShouldSerializeOpenLegTransitionZ() => false;
        /// <summary>
        /// Open-leg sections, checked only when OpenLegEnabled is set; 0 means automatic.
        /// </summary>
        public int SectionOpenLeg { get; set; }            // Open-leg post
        public int SectionOpenLegBracing { get; set; }     // Bracing in open-leg section
        public int SectionOpenLegDiaphragm { get; set; }   // Diaphragm at open-leg top
        public bool ShouldSerializeSectionOpenLeg() => OpenLegEnabled;
        public bool ShouldSerializeSectionOpenLegBracing() => OpenLegEnabled;
        public bool ShouldSerializeSectionOpenLegDiaphragm() => OpenLegEnabled;
        /// <summary>Gipfelhöhe über dem Kopf; 0 = kein Aufsatz.</summary>
        public double PeakHeight { get; set; }
        /// <summary>
        /// Checked only when PeakHeight is positive.
        /// </summary>
        public int SectionPeak { get; set; }              // Peak-element profile

        public TowerParameters Clone()
        {
            // Each property is copied explicitly. Lists go into new lists, with null turning into
            // empty. Null CrossArms or GroupSections entries are dropped, and the remaining ones
            // are cloned.
            TowerParameters c = new TowerParameters
            {
                SectionMainChord = SectionMainChord,
                SectionBracing = SectionBracing,
                SectionHorizontal = SectionHorizontal,
                SectionAdditional = SectionAdditional,
                RotationMode = RotationMode,
                Support = Support,
                LegCount = LegCount,
                RedundantLevelsPerSection = new List<int>(RedundantLevelsPerSection ?? new List<int>()),
                RedundantDiagonalsPerSection = new List<bool>(RedundantDiagonalsPerSection ?? new List<bool>()),
                LegExtensions = new List<double>(LegExtensions ?? new List<double>()),
                MastHeight = MastHeight,
                MastSegments = MastSegments,
                HipFraction = HipFraction,
                AttachmentHeights = new List<double>(AttachmentHeights ?? new List<double>()),
                SectionRedundant = SectionRedundant,
                SectionMast = SectionMast,
                SectionHip = SectionHip,
                CrossArms = (CrossArms ?? new List<CrossArm>()).Where(a => a != null).Select(a => a.Clone()).ToList(),
                PeakHeight = PeakHeight,
                SectionPeak = SectionPeak,
                TowerType = TowerType,
                Monopole = Monopole == null ? null : Monopole.Clone(),
                Guyed = Guyed == null ? null : Guyed.Clone(),
                OpenLegEnabled = OpenLegEnabled,
                OpenLegHeight = OpenLegHeight,
                OpenLegStiffening = OpenLegStiffening,
                SectionOpenLeg = SectionOpenLeg,
                SectionOpenLegBracing = SectionOpenLegBracing,
                SectionOpenLegDiaphragm = SectionOpenLegDiaphragm,
                GroupGranularity = GroupGranularity,
                WriteGroups = WriteGroups,
                GroupPrefix = GroupPrefix,
                GroupSections = (GroupSections ?? new List<GroupSection>()).Where(s => s != null).Select(s => s.Clone()).ToList(),
                SubDivisionsPerSection = new List<int>(SubDivisionsPerSection ?? new List<int>()),
                BracingTypesPerSection = new List<BracingType>(BracingTypesPerSection ?? new List<BracingType>()),
            };
            // The new object starts with an empty MainLevels list, so each level clone is appended
            // in the source order.
            foreach (MainLevel ml in (MainLevels ?? new List<MainLevel>())) c.MainLevels.Add(ml.Clone());
            // A null AdditionalLevels stays null on the copy.
            if (AdditionalLevels != null)
            {
                c.AdditionalLevels = new List<List<AdditionalLevel>>();
                foreach (List<AdditionalLevel> segLs in AdditionalLevels)
                {
                    // Null inner lists are kept as null placeholders so the indices still line up
                    // with the main levels.
                    if (segLs == null) { c.AdditionalLevels.Add(null); continue; }
                    List<AdditionalLevel> l = new List<AdditionalLevel>();
                    foreach (AdditionalLevel a in segLs) l.Add(a.Clone());
                    c.AdditionalLevels.Add(l);
                }
            }
            return c;
        }

        // --- Aussteifungen ---
        public List<int> SubDivisionsPerSection { get; set; } = new List<int>();
        /// <summary>
        /// One bracing type per segment; the validator warns on None.
        /// </summary>
        public List<BracingType> BracingTypesPerSection { get; set; } = new List<BracingType>();
    }

    /// <summary>Vordefinierte Mastformen (Vorlagen).</summary>
    public static class TowerPresets
    {
        /// <summary>
        /// Shorthand for one MainLevel row. The parameters are height, width, then the ring, cross,
        /// diamond, plus and triangle flags, and last the default connection height.
        /// </summary>
        private static MainLevel Level(double h, double w, bool ring, bool cross, bool diamond, bool plus, bool tri, double conn)
        {
            return new MainLevel
            {
                Height = h,
                Width = w,
                AddRingBeam = ring,
                AddCrossBracing = cross,
                AddDiamondBracing = diamond,
                AddPlusBracing = plus,
                AddTriangleStiffening = tri,
                ConnectionHeight = conn
            };
        }

        public static TowerParameters Create(string id)
        {
            // Ids are matched ignoring case via ToLowerInvariant, and null is treated as an empty
            // id. Any unknown id, "standard" included, returns Standard.
            switch ((id ?? "").ToLowerInvariant())
            {
                case "compact": return Compact();
                case "uniformcolumn": return UniformColumn();
                case "example30m4leg": return Example30m4Leg();
                case "example45m4leg": return Example45m4Leg();
                case "example60m4leg": return Example60m4Leg();
                case "example30m3leg": return Example30m3Leg();
                case "electrical132kv": return Electrical132kV();
                case "electrical132kvopenleg": return Electrical132kVOpenLeg();
                case "monopole30mtelecom": return Monopole30mTelecom();
                case "guyedmast60m": return GuyedMast60m();
                default: return Standard();
            }
        }

        /// <summary>
        /// Six levels from 0 to 30 m, narrowing from 4.0 to 1.2 m, hence five segments in the
        /// per-segment lists below.
        /// </summary>
        public static TowerParameters Standard()
        {
            TowerParameters p = new TowerParameters();
            p.MainLevels.Add(Level(0, 4.0, true, true, false, false, false, 0.1));
            p.MainLevels.Add(Level(6, 3.2, true, false, true, false, false, 0));
            p.MainLevels.Add(Level(12, 2.5, true, true, false, true, false, 0));
            p.MainLevels.Add(Level(18, 1.8, true, false, true, false, false, 0));
            p.MainLevels.Add(Level(24, 1.5, true, false, false, false, false, 0));
            p.MainLevels.Add(Level(30, 1.2, true, false, false, false, false, 0));
            // Triangle stiffening heights on the lowest level only.
            p.MainLevels[0].TriangleStiffeningHeights.AddRange(new double[] { 0.2, 0.5, 0.8 });
            // Paired by index with the stiffener heights: the triangle at 0.2 connects at 0.0, the
            // one at 0.5 at 0.2 and the one at 0.8 at 0.5, so none equals its own height.
            p.MainLevels[0].TriangleConnectionHeights.AddRange(new double?[] { 0.0, 0.2, 0.5 });

            // Segment 0 has a single X panel. The stiffeners at 0.2, 0.5 and 0.8 therefore fall at
            // 0.2, 0.5 and 0.8 panels, none on a boundary, so no panel-boundary warning arises.
            p.SubDivisionsPerSection.AddRange(new[] { 1, 3, 3, 3, 3 });
            p.BracingTypesPerSection.AddRange(new[] { BracingType.X, BracingType.V, BracingType.V, BracingType.V, BracingType.V });

            // One empty list per main level, then a single additional level at mid-height of
            // segment 0, which is 3 m between the 0 m and 6 m levels.
            p.AdditionalLevels = EmptyAdditional(p.MainLevels.Count);
            p.AdditionalLevels[0].Add(new AdditionalLevel { RelativeHeight = 0.5, AddRingBeam = true, AddCrossBracing = true, AddPlusBracing = true });
            return p;
        }

        /// <summary>
        /// Four levels up to 12 m, giving three segments of two panels each.
        /// </summary>
        public static TowerParameters Compact()
        {
            TowerParameters p = new TowerParameters();
            p.MainLevels.Add(Level(0, 2.4, true, false, false, false, false, 0));
            p.MainLevels.Add(Level(4, 1.8, true, false, false, false, false, 0));
            p.MainLevels.Add(Level(8, 1.4, true, false, false, false, false, 0));
            p.MainLevels.Add(Level(12, 1.0, true, true, false, false, false, 0));

            p.SubDivisionsPerSection.AddRange(new[] { 2, 2, 2 });
            p.BracingTypesPerSection.AddRange(new[] { BracingType.K, BracingType.X, BracingType.X });
            p.AdditionalLevels = EmptyAdditional(p.MainLevels.Count);
            return p;
        }

        /// <summary>Uniform 2 m wide column over the full 24 m height.</summary>
        public static TowerParameters UniformColumn()
        {
            TowerParameters p = new TowerParameters();
            // Five levels at 0, 6, 12, 18 and 24 m, giving four segments.
            for (int i = 0; i <= 4; i++)
            {
                p.MainLevels.Add(Level(i * 6.0, 2.0, true, i == 0 || i == 4, false, false, false, 0));
            }
            // Ring beam at every level; cross bracing only at the bottom and top levels.
            p.SubDivisionsPerSection.AddRange(new[] { 2, 2, 2, 2 });
            // A fresh array of four holds the enum's default value for every segment.
            p.BracingTypesPerSection.AddRange(new BracingType[4]);
            p.AdditionalLevels = EmptyAdditional(p.MainLevels.Count);
            return p;
        }

        /// <summary>
        /// Builds a lattice example from per-level heights and widths. subs, bracing and redundants
        /// must each hold one entry per segment, which is heights.Length - 1. Ring beams are set
        /// only on the bottom and top levels.
        /// </summary>
        private static TowerParameters Example(int legs, double[] heights, double[] widths, int[] subs, BracingType[] bracing, int[] redundants, double mast)
        {
            TowerParameters p = new TowerParameters();
            // Resets the tower-wide sections to the same values as the property defaults.
            p.SectionMainChord = 1;
            p.SectionBracing = 2;
            p.SectionHorizontal = 3;
            p.SectionAdditional = 4;
            p.LegCount = legs;
            for (int i = 0; i < heights.Length; i++)
            {
                p.MainLevels.Add(Level(heights[i], widths[i], i == 0 || i == heights.Length - 1, false, false, false, false, 0));
            }
            p.SubDivisionsPerSection.AddRange(subs);
            p.BracingTypesPerSection.AddRange(bracing);
            p.RedundantLevelsPerSection.AddRange(redundants);
            // Adds one false redundant-diagonal flag per redundant entry, which keeps both
            // per-segment lists the same length.
            foreach (int r in redundants) p.RedundantDiagonalsPerSection.Add(false);
            p.AdditionalLevels = EmptyAdditional(heights.Length);
            p.MastHeight = mast;
            // A positive mast height is split into two pieces; without a mast the count stays 1.
            p.MastSegments = mast > 0 ? 2 : 1;
            p.LegExtensions = new List<double>();
            return p;
        }

        /// <summary>30 m example tower with 4 legs.</summary>
        public static TowerParameters Example30m4Leg()
        {
            // Six levels 6 m apart and five segments; the 3 m mast gives MastSegments 2.
            TowerParameters p = Example(4,
                new double[] { 0.0, 6.0, 12.0, 18.0, 24.0, 30.0 },
                new double[] { 3.60, 3.00, 2.40, 1.80, 1.40, 1.40 },
                new[] { 2, 2, 3, 3, 3 },
                new[] { BracingType.XHorizontal, BracingType.XHorizontal, BracingType.X, BracingType.X, BracingType.SingleAlternating },
                new[] { 1, 1, 0, 0, 0 }, 3.0);
            p.MainLevels[2].AddHipBracing = true;
            p.MainLevels[4].AddHipBracing = true;
            // 27 m lies inside the 0 to 30 m body, so there is no AttachmentOutside warning.
            p.AttachmentHeights.AddRange(new[] { 27.0 });
            return p;
        }

        /// <summary>45 m example tower with 4 legs.</summary>
        public static TowerParameters Example45m4Leg()
        {
            TowerParameters p = Example(4,
                new double[] { 0.0, 9.0, 18.0, 27.0, 36.0, 45.0 },
                new double[] { 6.00, 5.00, 4.00, 3.00, 2.00, 1.80 },
                new[] { 2, 3, 3, 4, 4 },
                new[] { BracingType.KChevron, BracingType.XHorizontal, BracingType.X, BracingType.X, BracingType.SingleAlternating },
                new[] { 2, 1, 1, 0, 0 }, 4.0);
            // Hip bracing on the four inner levels, at 9, 18, 27 and 36 m.
            for (int i = 1; i <= 4; i++) p.MainLevels[i].AddHipBracing = true;
            p.AttachmentHeights.AddRange(new[] { 40.0, 43.0 });
            return p;
        }

        /// <summary>60 m example tower with 4 legs.</summary>
        public static TowerParameters Example60m4Leg()
        {
            TowerParameters p = Example(4,
                new double[] { 0.0, 10.0, 20.0, 30.0, 40.0, 50.0, 60.0 },
                new double[] { 8.00, 6.80, 5.60, 4.40, 3.20, 2.20, 2.00 },
                new[] { 2, 2, 3, 3, 4, 4 },
                new[] { BracingType.KChevron, BracingType.Diamond, BracingType.XHorizontal, BracingType.X, BracingType.X, BracingType.SingleAlternating },
                new[] { 2, 2, 1, 1, 0, 0 }, 4.0);
            // Hip bracing on levels 1 to 5, the inner levels between the base and the top.
            for (int i = 1; i <= 5; i++) p.MainLevels[i].AddHipBracing = true;
            // Index 0 exists because Example added one flag per redundant entry.
            p.RedundantDiagonalsPerSection[0] = true;
            return p;
        }

        /// <summary>30 m example tower with 3 legs.</summary>
        public static TowerParameters Example30m3Leg()
        {
            TowerParameters p = Example(3,
                new double[] { 0.0, 6.0, 12.0, 18.0, 24.0, 30.0 },
                new double[] { 3.60, 3.00, 2.40, 1.80, 1.40, 1.40 },
                new[] { 2, 2, 3, 3, 3 },
                new[] { BracingType.XHorizontal, BracingType.X, BracingType.X, BracingType.SingleAlternating, BracingType.SingleAlternating },
                new[] { 1, 0, 0, 0, 0 }, 3.0);
            p.MainLevels[2].AddHipBracing = true;
            return p;
        }

        /// <summary>Electrical 132 kV distribution tower: 4 legs, three cross arms
        /// and a 3 m peak.</summary>
        public static TowerParameters Electrical132kV()
        {
            // Eight levels up to 32 m and seven segments. There is no mast, so MastSegments is 1
            // and the 3 m peak does not trigger the peak-and-mast warning.
            TowerParameters p = Example(
                4,
                new double[] { 0.0, 7.0, 14.0, 20.0, 23.5, 27.0, 30.5, 32.0 },
                new double[] { 5.60, 4.20, 2.80, 1.60, 1.60, 1.60, 1.60, 1.60 },
                new[] { 2, 2, 2, 1, 1, 1, 1 },
                new[]
                {
                    BracingType.KChevron, BracingType.XHorizontal,
                    BracingType.X, BracingType.X, BracingType.X,
                    BracingType.X, BracingType.X,
                },
                new[] { 1, 1, 0, 0, 0, 0, 0 }, 0.0);
            p.MainLevels[2].AddHipBracing = true;
            p.MainLevels[3].AddHipBracing = true;
            // The arms attach at the 20, 23.5 and 27 m levels. Each arm's top stays below the 32 m
            // body top, as the arm check requires; for the highest arm, 27 + 1.6 = 28.6 m.
            p.CrossArms.Add(new CrossArm { AttachHeight = 20.0, Length = 3.6, RootDepth = 1.6, TipDepth = 0.3, Bracing = ArmBracing.Warren, BothSides = true });
            p.CrossArms.Add(new CrossArm { AttachHeight = 23.5, Length = 3.2, RootDepth = 1.6, TipDepth = 0.3, Bracing = ArmBracing.Warren, BothSides = true });
            p.CrossArms.Add(new CrossArm { AttachHeight = 27.0, Length = 2.8, RootDepth = 1.6, TipDepth = 0.3, Bracing = ArmBracing.Warren, BothSides = true });
            p.PeakHeight = 3.0;
            return p;
        }

        /// <summary>
        /// Segment 0 runs from 0 to 7 m in two panels, so its boundaries are at 0, 3.5 and 7 m. The
        /// 3.5 m open leg therefore lands on a boundary as the validator demands, and every arm
        /// sits above the 3.5 m transition.
        /// </summary>
        public static TowerParameters Electrical132kVOpenLeg()
        {
            TowerParameters p = Electrical132kV();
            p.OpenLegEnabled = true;
            p.OpenLegHeight = 3.5;
            p.OpenLegStiffening = OpenLegStiffening.Stub;
            p.Support = BaseSupport.Fixed;
            return p;
        }

        /// <summary>30 m telecom monopole with two platforms.</summary>
        public static TowerParameters Monopole30mTelecom()
        {
            // Starts from Standard, so the lattice lists stay filled. TowerType then sends
            // validation down the monopole path, which skips the level geometry checks.
            TowerParameters p = Standard();
            p.TowerType = TowerType.Monopole;
            p.Support = BaseSupport.Fixed;
            // The three segment rows match Segments = 3, as the validator requires whenever rows
            // are given.
            p.Monopole = new MonopoleParameters
            {
                Height = 30.0,
                BaseDiameter = 0.9,
                TopDiameter = 0.4,
                Shape = PoleShape.Polygon16,
                Segments = 3,
                DefaultThickness = 0.008,
                MaxMemberLength = 2.5,
                SegmentData = new List<MonopoleSegment>
                {
                    new MonopoleSegment { Thickness = 0.010 },
                    new MonopoleSegment { Thickness = 0.008 },
                    new MonopoleSegment { Thickness = 0.006 },
                },
            };
            // Both platforms lie below the 30 m pole top.
            p.Monopole.Platforms.Add(new MonopolePlatform { Height = 29.0, Kind = PlatformKind.Triangle, Radius = 1.5, Mounts = 3, Orientation = 90.0 });
            p.Monopole.Platforms.Add(new MonopolePlatform { Height = 25.0, Kind = PlatformKind.Ring, Radius = 1.2, Mounts = 3, Orientation = 90.0 });
            return p;
        }

        /// <summary>Guyed 3-leg mast with three guy levels.</summary>
        public static TowerParameters GuyedMast60m()
        {
            // Also based on Standard; only the Guyed block and TowerType make it a guyed mast.
            TowerParameters p = Standard();
            p.TowerType = TowerType.Guyed;
            p.Support = BaseSupport.Pinned;
            p.Guyed = new GuyedParameters
            {
                Height = 60.0,
                Legs = 3,
                Width = 0.8,
                PanelHeight = 1.0,
                Bracing = BracingType.X,
            };
            // Three guy levels, each with three directions and a 36 m anchor radius.
            foreach (double z in new[] { 22.0, 40.0, 57.0 })
            {
                p.Guyed.Levels.Add(new GuyLevel { Height = z, Directions = 3, AnchorRadius = 36.0, Orientation = 90.0 });
            }
            return p;
        }

        /// <summary>
        /// Display ids. Create lowercases its input, so each of these reaches its own case, and
        /// "Standard" reaches the default branch.
        /// </summary>
        public static readonly string[] Ids = new[]
        {
            "Standard", "Compact", "UniformColumn", "Example30m4Leg", "Example45m4Leg", "Example60m4Leg", "Example30m3Leg", "Electrical132kV", "Electrical132kVOpenLeg", "Monopole30mTelecom", "GuyedMast60m"
        };

        /// <summary>
        /// Returns count empty lists, the shape AdditionalLevels needs for count main levels.
        /// </summary>
        public static List<List<AdditionalLevel>> EmptyAdditional(int count)
        {
            List<List<AdditionalLevel>> l = new List<List<AdditionalLevel>>();
            for (int i = 0; i < count; i++) l.Add(new List<AdditionalLevel>());
            return l;
        }
    }

    /// <summary>Side rotations of a generated family (degrees).</summary>
    public static class TowerRotation
    {
        /// <summary>
        /// Fixed rotations in degrees, used as given.
        /// </summary>
        public const double InclinedChord = 255.0;
        public const double CrossBracing = 180.0;
        public const double PlusBracing = 180.0;
        public const double VBracing = 0.0;
        public const double KBracing = 0.0;

        /// <summary>
        /// Steps 90 degrees per corner: corner 0 gives -90, 1 gives 0, 2 gives 90 and 3 gives 180.
        /// </summary>
        public static double VerticalChord(int corner) => -90.0 + 90.0 * corner;

        /// <summary>Ring beams per side.</summary>
        public static readonly double[] RingBeamBySide = new[] { -90.0, -90.0, 180.0, 180.0 };

        /// <summary>Diamond bracing per side.</summary>
        public static readonly double[] DiamondBySide = new[] { -90.0, 180.0, 180.0, -90.0 };

        /// <summary>X bracing per side; forward sides are 0 by convention.</summary>
        public static readonly double[] XBracingForward = new[] { 0.0, 0.0, 0.0, 0.0 };
        /// <summary>X bracing per side, backward sides.</summary>
        public static readonly double[] XBracingBackward = new[] { 90.0, 180.0, 180.0, 90.0 };

        /// <summary>Triangle stiffeners per corner.</summary>
        public static readonly double[][] TriangleByCorner = new[]
        {
            new[] { 180.0, -90.0, -90.0, 180.0, 180.0 },
            new[] { 180.0, 180.0, 180.0, -90.0, 180.0 },
            new[] { 180.0, -90.0, -90.0, -90.0, 180.0 },
            new[] { -90.0, -90.0, -90.0, -180.0, -90.0 },
        };

        /// <summary>Additional levels chord.</summary>
        public const double AdditionalChord = 0.0;
    }
}
