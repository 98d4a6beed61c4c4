/*
 * Holds the tower design settings that are serialised with XmlSerializer, together with one
 * section rule and one connection template per design category. The field initialisers fill
 * Sections and Connections with a default for each TowerDesignCategory. Section and Connection
 * look up a category's entry and fall back to a fresh default when none is stored. Normalize
 * repairs a loaded instance: it restores one entry per category in enum order, keeping the last
 * stored entry, and pulls the numeric limits back into range. PipeLegs edits the leg rule found
 * through Section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>
    /// Design settings: target ratio, slenderness limits, library selection
    /// and one section rule / connection template per design category.
    /// </summary>
    public sealed class TowerDesignParams
    {
        public const double DefaultSteelDensity = 7850.0;

        public double TargetRatio = 0.95;
        public bool SameSectionPerGroup = true;
        public bool WebNotLargerThanChord = true;
        public double SlenderCompression = 200.0;
        public double SlenderTension = 300.0;
        public int MaxLoops = 3;
        public double SteelDensityFallback = DefaultSteelDensity;
        public string LibraryName = "";
        public string LibraryType = "";
        public int LibraryMaxPerGroup = 12;
        public bool AnalyseFirst = true;
        public List<TowerSectionRule> Sections = DefaultSections();
        public List<TowerConnSettings> Connections = DefaultConnections();

        /// <summary>
        /// Not serialised, so it stays null after loading until it is set at run time.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> LibraryLists;

        /// <summary>
        /// Every value of TowerDesignCategory in enum order, as a new array on each call.
        /// </summary>
        public static TowerDesignCategory[] Categories
        {
            get { return (TowerDesignCategory[])Enum.GetValues(typeof(TowerDesignCategory)); }
        }

        public static List<TowerSectionRule> DefaultSections()
        {
            // Every category uses the ANGLE family; only Other is left out of optimisation.
            return Categories.Select(c => new TowerSectionRule
            {
                Category = c,
                Families = "ANGLE",
                Optimize = c != TowerDesignCategory.Other,
            }).ToList();
        }

        public static List<TowerConnSettings> DefaultConnections()
        {
            var list = new List<TowerConnSettings>();
            foreach (TowerDesignCategory cat in Categories)
            {
                var s = new TowerConnSettings
                {
                    Category = cat,
                    Type = "Bolted",
                    Leg = "Long",
                    AngleLeg = "Long",
                };
                // A length of 0 for Bracing and Horizontals, and the unset length for Arms, both
                // mean ConnTags writes no length tag, since it only writes positive values.
                switch (cat)
                {
                    case TowerDesignCategory.Legs:
                        s.Enabled = true;
                        s.Holes = 2;
                        s.HoleDiaMm = 22.0;
                        s.LengthMm = 70.0;
                        break;
                    case TowerDesignCategory.Bracing:
                    case TowerDesignCategory.Horizontals:
                        s.Enabled = true;
                        s.Holes = 1;
                        s.HoleDiaMm = 18.0;
                        s.LengthMm = 0.0;
                        break;
                    case TowerDesignCategory.Arms:
                        s.Enabled = true;
                        s.Holes = 1;
                        s.HoleDiaMm = 18.0;
                        break;
                    default:
                        s.Enabled = false;
                        break;
                }
                list.Add(s);
            }
            return list;
        }

        public TowerSectionRule Section(TowerDesignCategory c)
        {
            // The first matching entry wins here, while Normalize keeps the last one; after
            // Normalize there is only one. A missing entry yields a new default that is not stored
            // in Sections, so changes made to it are not kept.
            return (Sections ?? new List<TowerSectionRule>()).FirstOrDefault(x => x != null && x.Category == c)
                ?? DefaultSections().First(x => x.Category == c);
        }

        public TowerConnSettings Connection(TowerDesignCategory c)
        {
            return (Connections ?? new List<TowerConnSettings>()).FirstOrDefault(x => x != null && x.Category == c)
                ?? DefaultConnections().First(x => x.Category == c);
        }

        /// <summary>One rule and one connection per category, in category
        /// order, and every limit within its range.</summary>
        public TowerDesignParams Normalize()
        {
            if (Sections == null) Sections = new List<TowerSectionRule>();
            if (Connections == null) Connections = new List<TowerConnSettings>();
            foreach (TowerDesignCategory c in Categories)
            {
                // Fill each missing category first, so the Last calls below always find a match.
                if (!Sections.Any(x => x != null && x.Category == c))
                    Sections.Add(DefaultSections().First(x => x.Category == c));
                if (!Connections.Any(x => x != null && x.Category == c))
                    Connections.Add(DefaultConnections().First(x => x.Category == c));
            }
            // Rebuild in enum order, keeping the last entry per category. XmlSerializer adds the
            // stored entries after the defaults the field initialisers made, so the last one is
            // the saved one. Duplicates and null entries are dropped here.
            Sections = Categories.Select(c => Sections.Last(x => x != null && x.Category == c)).ToList();
            Connections = Categories.Select(c => Connections.Last(x => x != null && x.Category == c)).ToList();

            // NaN or out-of-range values reset to defaults, so a TargetRatio of 2.5 becomes 0.95,
            // not 2.0. MaxLoops, by contrast, is clamped into 1..10.
            if (double.IsNaN(TargetRatio) || TargetRatio <= 0 || TargetRatio > 2.0) TargetRatio = 0.95;
            if (double.IsNaN(SteelDensityFallback) || SteelDensityFallback <= 0) SteelDensityFallback = DefaultSteelDensity;
            if (MaxLoops < 1) MaxLoops = 1;
            if (MaxLoops > 10) MaxLoops = 10;
            if (double.IsNaN(SlenderCompression) || SlenderCompression <= 0) SlenderCompression = 200.0;
            if (double.IsNaN(SlenderTension) || SlenderTension <= 0) SlenderTension = 300.0;
            return this;
        }

        /// <summary>
        /// The change is kept only if Sections holds a Legs rule, which Normalize ensures.
        /// </summary>
        public void PipeLegs(bool pipe)
        {
            Section(TowerDesignCategory.Legs).Families = pipe ? "PIPE" : "ANGLE";
        }
    }
}
