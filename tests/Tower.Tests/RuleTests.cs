/*
 * Pins the pure rules beneath the engine jobs. It covers how element roles map to design
 * categories, how connection settings become tags, how old parameter files are back-filled and
 * cloned, how group keys and names are built, and how section designations are classified. Each
 * test calls a static rule directly, with no form or host, so a failure points at the rule itself
 * rather than at the UI or the writer.
 */
using System.Collections.Generic;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Shared;
using Xunit;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>Rules the engine jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Role names are trimmed before matching. When both a role and a generic role are given,
        /// the result follows the generic role ("brace" gives Bracing). A null or empty role leaves
        /// the generic role to decide, itself trimmed (" Column " gives Legs), and "WEB" gives
        /// Arms. Anything unmatched gives Other.
        /// </summary>
        [Theory]
        [InlineData("MainChord", null, TowerDesignCategory.Legs)]
        [InlineData(" PlusBracing ", null, TowerDesignCategory.Horizontals)]
        [InlineData("mainchord", "brace", TowerDesignCategory.Bracing)]
        [InlineData(null, " Column ", TowerDesignCategory.Legs)]
        [InlineData("", "WEB", TowerDesignCategory.Arms)]
        [InlineData("Unknown", null, TowerDesignCategory.Other)]
        public void DesignRules_CategoryFromRoleOrGenericRole(string role, string generic, TowerDesignCategory expected)
        {
            Assert.Equal(expected, TowerDesignRules.CategoryOf(role, generic));
        }

        [Fact]
        public void DesignRules_ConnTagsKeepOnlySetValuesInOneSpelling()
        {
            // Disabled settings give no tags at all, even with a type set.
            Assert.Empty(TowerDesignRules.ConnTags(new TowerConnSettings { Enabled = false, Type = "Bolted" }));
            // On the enabled path, spellings are normalised ("bolted" to "Bolted", "SHORT" to
            // "Short") and the unknown leg value "sideways" is dropped. Zero holes and a negative
            // gap count as unset and are left out. Millimetres become metres as text: 22 mm gives
            // "0.022" and 12.5 mm gives "0.0125".
            var tags = TowerDesignRules.ConnTags(new TowerConnSettings
            {
                Enabled = true, Type = "bolted", Leg = "sideways", AngleLeg = "SHORT",
                Holes = 0, HoleDiaMm = 22, SpacingMm = 12.5, GapMm = -1,
            });
            Assert.Equal(new Dictionary<string, string>
            {
                { TowerDesignRules.KConnType, "Bolted" },
                { TowerDesignRules.KAngleLeg, "Short" },
                { TowerDesignRules.KConnHoleDia, "0.022" },
                { TowerDesignRules.KAngleSpacing, "0.0125" },
            }, tags);
        }

        [Fact]
        public void Parameters_OldFileIsBackFilled_CloneDropsNullEntries()
        {
            // A schema-1 file with a zero leg count, a zero hip fraction, a group entry with no
            // key and a level whose list is null; loading must repair each of these.
            TowerParameters p = TowerFile.FromJson("{\"schemaVersion\": 1, \"parameters\": {\"LegCount\": 0, \"HipFraction\": 0," +
                " \"GroupSections\": [{\"Section\": 3}, {\"Key\": \"LEG\", \"Section\": 2}]," +
                " \"MainLevels\": [{\"Height\": 0, \"TriangleStiffeningHeights\": null}]}}");
            // Zero values are back-filled to the defaults of 4 legs and a 0.3 hip fraction.
            Assert.Equal(4, p.LegCount);
            Assert.Equal(0.3, p.HipFraction);
            // The keyless group entry is discarded, and only the "LEG" entry survives.
            Assert.Equal("LEG", Assert.Single(p.GroupSections).Key);
            // Null lists, and lists absent from the file, come back as empty collections, so
            // callers need not check for null.
            Assert.NotNull(p.MainLevels[0].TriangleStiffeningHeights);
            Assert.NotNull(p.RedundantLevelsPerSection);

            // Clone drops null entries from the lists it copies and gives the clone its own nested
            // lists, so adding to the clone's level list leaves the original empty.
            p.CrossArms.Add(null);
            p.GroupSections.Add(null);
            TowerParameters c = p.Clone();
            Assert.Empty(c.CrossArms);
            Assert.Single(c.GroupSections);
            c.MainLevels[0].TriangleStiffeningHeights.Add(0.5);
            Assert.Empty(p.MainLevels[0].TriangleStiffeningHeights);
        }

        [Fact]
        public void Parameters_TriangleConnectionFallsBackToLevelDefault()
        {
            // A null triangle entry, or an index past the list, falls back to the level's
            // ConnectionHeight, while an explicit 0.0 is kept.
            var level = new MainLevel { ConnectionHeight = 0.1, TriangleConnectionHeights = { null, 0.0 } };
            Assert.Equal(0.1, level.TriangleConnection(0));
            Assert.Equal(0.0, level.TriangleConnection(1));
            Assert.Equal(0.1, level.TriangleConnection(5));
            level.ConnectionHeight = 0;
            // With a level default of 0, the fallback is null rather than 0, so zero means unset
            // at the level but set at a triangle.
            Assert.Null(level.TriangleConnection(0));
        }

        [Fact]
        public void Groups_KeysAndNamesAreStable()
        {
            // Section index 2 and point 0 give "LEG-S3-P1", both one-based in the key. A negative
            // section yields the bare role key, with point 4 not appearing in it.
            Assert.Equal("LEG-S3-P1", TowerGroups.KeyOf(GroupRole.Legs, 2, 0));
            Assert.Equal("DIAG", TowerGroups.KeyOf(GroupRole.FaceDiagonals, -1, 4));
            // The prefix is trimmed and joined with a hyphen, and a blank prefix falls back to
            // "Tower".
            Assert.Equal("T1-LEG", TowerGroups.NameOf("  T1 ", "LEG"));
            Assert.Equal("Tower-LEG", TowerGroups.NameOf(" ", "LEG"));
            // The empty prefix is allowed; a pipe character, or one character more than
            // MaxPrefixLength, is not.
            Assert.True(TowerGroups.IsValidPrefix(""));
            Assert.False(TowerGroups.IsValidPrefix("a|b"));
            Assert.False(TowerGroups.IsValidPrefix(new string('x', TowerGroups.MaxPrefixLength + 1)));
        }

        /// <summary>
        /// A lone L, an L before digits in either case, or the Russian word for angle counts as an
        /// angle; a word that merely starts with L does not.
        /// </summary>
        [Theory]
        [InlineData("L80x8", true)]
        [InlineData("l", true)]
        [InlineData("УГОЛ 50", true)]
        [InlineData("PIPE", false)]
        [InlineData("LIPPED", false)]
        public void Sections_AngleDesignationIsRecognised(string designation, bool angle)
        {
            Assert.Equal(angle, SectionProfileBuilder.IsAngleDesignation(designation));
        }

        [Fact]
        public void Sections_UnnamedSectionIsPipeOnlyWhenDiameterFitsItsSize()
        {
            // An unnamed section with diameter 0.10 is a pipe beside sizes of 0.11, or with no
            // sizes at all. "GENERAL" with sizes of 0.2 is not a pipe, and neither is an angle
            // designation, even with no sizes.
            Assert.True(SectionProfileBuilder.IsPipeDesignation("", 0.10, 0.11, 0.11));
            Assert.False(SectionProfileBuilder.IsPipeDesignation("GENERAL", 0.10, 0.2, 0.2));
            Assert.True(SectionProfileBuilder.IsPipeDesignation("", 0.10, 0, 0));
            Assert.False(SectionProfileBuilder.IsPipeDesignation("L50", 0.10, 0, 0));
        }
    }
}
