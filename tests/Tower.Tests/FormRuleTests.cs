/*
 * Checks the rules behind the main form's jobs directly, without running a whole job. These are
 * the triangle height text, section cell text, warning and result messages, the preflight of
 * pending sections, and section id counting and remapping. The first two tests open a TowerForm on
 * a TestHost and reach its private members through FormDriver's Call and Get. The rest call static
 * members of TowerForm with hand-built inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Draderex;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Ui;
using Xunit;
using static DRADEREX.AddIns.Tower.Tests.FormDriver;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>Rules the main form's jobs rest on.</summary>
    public class FormRuleTests
    {
        [Fact]
        public void TriangleText_PairsGroupsAndArabicSeparators()
        {
            using (TowerForm form = Open(new TestHost()))
            {
                // ParseTriangles needs a grid cell and a ReadResult to report into, so the first
                // Heights cell and an instance of the private nested ReadResult type are supplied.
                DataGridViewCell cell = Get<DataGridView>(form, "gridTriangles").Rows[0].Cells["Heights"];
                object read = Activator.CreateInstance(typeof(TowerForm).GetNestedType("ReadResult", BindingFlags.NonPublic), true);
                // Each parsed pair is printed as first/second in invariant culture, and a missing
                // second value prints as nothing. So "3/ 6/ 9/" means three groups of one height
                // each.
                Func<string, string> parse = text => string.Join(" ",
                    ((List<double?[]>)Call(form, "ParseTriangles", text, 0, cell, read)).Select(p => FormattableString.Invariant($"{p[0]}/{p[1]}")));
                // When there is no semicolon, commas split groups and a space pairs two heights:
                // "3 6" is one pair and "3, 6, 9" is three single heights.
                Assert.Equal("3/6", parse("3 6"));
                Assert.Equal("3/ 6/ 9/", parse("3, 6, 9"));
                // With a semicolon, semicolons split groups and a comma pairs heights: "0.2; 0.5,
                // 0.3" gives (0.2) and (0.5, 0.3). The Arabic semicolon U+061B and comma U+060C
                // act the same.
                Assert.Equal("0.2/ 0.5/0.3", parse("0.2; 0.5, 0.3"));
                Assert.Equal("0.2/ 0.5/0.3", parse("0.2\u061b 0.5\u060c 0.3"));
                // Blank text gives no pairs, and none of the calls so far has added to
                // ParseErrors.
                Assert.Equal("", parse("  "));
                Assert.Empty(Get<List<string>>(read, "ParseErrors"));
                // "1, 2, 3" is a group of three and "x" is not a number, so both are dropped and
                // reported. Only 0.4 survives, and the two errors come from this last call.
                Assert.Equal("0.4/", parse("1, 2, 3; 0.4; x"));
                Assert.Equal(2, Get<List<string>>(read, "ParseErrors").Count);
            }
        }

        [Fact]
        public void SectionCellText_ZeroTokensNumbersAndCatalogueNames()
        {
            using (TowerForm form = Open(new TestHost()))
            {
                int id;
                // Blank text, "0", and the Auto or Default word in any language, including the
                // Russian and Arabic entries from Strings, all resolve to id 0.
                foreach (string zero in new[] { "", "0", "auto", "Default", Strings.GetFor(AmsLanguage.RuRu, "Sec_Auto"), Strings.GetFor(AmsLanguage.ArSa, "Sec_Default") })
                {
                    Assert.True(form.TryResolveSectionCellText(zero, true, out id));
                    Assert.Equal(0, id);
                }
                // A negative number gives 0 and a positive one is taken as the id. A catalogue
                // name matches ignoring case and surrounding spaces, here to id 2. An unknown name
                // fails.
                Assert.True(form.TryResolveSectionCellText("-4", false, out id) && id == 0);
                Assert.True(form.TryResolveSectionCellText("77", false, out id) && id == 77);
                Assert.True(form.TryResolveSectionCellText(" l64x64x6.4 ", false, out id) && id == 2);
                Assert.False(form.TryResolveSectionCellText("L999", false, out id));
            }
        }

        /// <summary>
        /// A warning code reads "Key:arg1;arg2". The part before the colon picks the string, and
        /// the tail split on ';' fills its arguments. An unknown or empty code falls back to
        /// Loads_WarnNoGeometry with no arguments.
        /// </summary>
        [Theory]
        [InlineData("NoLevel:12.5", "Loads_WarnNoLevel", "12.5", "")]
        [InlineData("ComboLine:3", "Loads_WarnComboLine", "3", "")]
        [InlineData("Sp20Simple:0.8;1.2", "Wi_WarnSp20Simple", "0.8", "1.2")]
        [InlineData("Sp20Dyn:0.8", "Wi_WarnSp20Dyn", "0.8", "")]
        [InlineData("WiNoLattice", "Wi_WarnNoLattice", "", "")]
        [InlineData("Whatever:1", "Loads_WarnNoGeometry", "", "")]
        [InlineData("", "Loads_WarnNoGeometry", "", "")]
        public void WarningText_KeyBeforeTheColonTailAfterIt(string warning, string key, string a, string b)
        {
            Assert.Equal(Strings.Format(key, a, b), TowerForm.WarningText(warning));
        }

        [Fact]
        public void LoadsAndForcesText_FirstStateWinsThenTheSummaryLines()
        {
            // The first state that applies wins: Unavailable is reported alone even though NoTower
            // is also set.
            Assert.Equal(Strings.Get("Loads_Unavailable"), TowerForm.LoadsResultText(new TowerLoadsResult { Unavailable = true, NoTower = true }));
            var loads = new TowerLoadsResult { Patterns = 3, TcSet = 2, Error = "boom", RolledBack = true };
            // Otherwise the summary lines are joined with newlines. They are the pattern count
            // with zeros for the unset counts, the line from TcSet, then the error with its
            // rolled-back note.
            Assert.Equal(string.Join(Environment.NewLine, Strings.Format("Loads_Done", 3, 0, 0, 0), Strings.Format("Loads_DoneTc", 2, 0),
                Strings.Format("Loads_ErrorRolledBack", "boom")), TowerForm.LoadsResultText(loads));
            var forces = new TowerForcesReport { Status = "Done", TcStale = true };
            // TcStale marks a Done run as not current. Once an error is added, it replaces that
            // text.
            Assert.Equal(Strings.Format("Forces_NotCurrent", "Done"), TowerForm.ForcesSummary(forces));
            forces.Errors.Add("no results");
            Assert.Equal(Strings.Format("Forces_Error", "no results"), TowerForm.ForcesSummary(forces));
        }

        [Fact]
        public void PendingPreflight_NamesCreatedSectionsThatCannotBeMade()
        {
            // The bad angle has a flange thickness of 0.06 on legs of 0.05. Library entries carry
            // no outline and are passed over. Preflight returns null when all entries pass, and
            // otherwise a message led by the quoted name and shape.
            var bad = new PendingSection { Name = "L50x5", Source = PendingSection.SourceCreated, Shape = "L", Depth = 0.05, Width = 0.05, Tf = 0.06 };
            var library = new PendingSection { Name = "L89X89X6.4", Source = PendingSection.SourceLibrary };
            var good = new PendingSection { Name = "L60x6", Source = PendingSection.SourceCreated, Shape = "L", Depth = 0.06, Width = 0.06, Tf = 0.006 };
            Assert.Null(TowerForm.PendingPreflight(new[] { library, good }));
            Assert.StartsWith("'L50x5' (Angle): ", TowerForm.PendingPreflight(new[] { library, bad, good }));
        }

        [Fact]
        public void SectionReferences_CountedAndRemappedAcrossTheParameters()
        {
            // Four references to 90001 are placed in different parts of the parameters: bracing, a
            // ring beam override, an arm's top chord and a group section. The monopole segment
            // holds 90002.
            TowerParameters p = TowerPresets.Create("Electrical132kV");
            p.SectionBracing = 90001;
            p.MainLevels[1].SectionRingBeamOverride = 90001;
            p.CrossArms[0].SectionTopChord = 90001;
            p.GroupSections.Add(new GroupSection { Key = "LEG-S1", Section = 90001 });
            p.Monopole = new MonopoleParameters { SegmentData = { new MonopoleSegment { Section = 90002 } } };
            Assert.Equal(4, TowerForm.CountSectionRefs(p, 90001, 0));

            // Each reference is remapped once, not chained. The four 90001 references become 90002
            // and stay there although 90002 maps on to 7, while the segment's original 90002
            // becomes 7.
            TowerForm.RemapSections(p, new Dictionary<int, int> { { 90001, 90002 }, { 90002, 7 } }, 0);
            Assert.Equal(0, TowerForm.CountSectionRefs(p, 90001, 0));
            Assert.Equal(4, TowerForm.CountSectionRefs(p, 90002, 0));
            Assert.Equal(7, p.Monopole.SegmentData[0].Section);
        }
    }
}
