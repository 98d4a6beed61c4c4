/*
 * Exercises the tower engine without the form. Presets are generated and checked for a response to
 * level edits, and the validator is run on good and flat levels. Tower files are round-tripped and
 * fed malformed text, and the bill and groups are checked against the members. Angle rotation is
 * applied to a legacy-rotated geometry. Each test builds its own parameters from TowerPresets, so
 * the tests share no state and may run in any order. AngleShape is handed to both Generate and
 * TowerAngles.Apply, so both see the same outlines.
 */
using System;
using System.IO;
using System.Linq;
using DRADEREX.AddIns.Tower.Engine;
using DRADEREX.AddIns.Tower.Shared;
using Xunit;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>One test per engine job, driven as the form drives it.</summary>
    public class EngineTests
    {
        /// <summary>Angle outlines as the form's ShapeOf gives them: section 1 an equal angle,
        /// every other section an unequal one.</summary>
        private static SectionShape AngleShape(int section)
        {
            // Section 1 gets an outline of 0.1 by 0.1, and every other section gets 0.09 deep by
            // 0.06 wide, all 0.008 thick. These unequal outlines are what later give Apply swaps,
            // mirrors and section actions to report.
            double d = section == 1 ? 0.1 : 0.09, w = section == 1 ? 0.1 : 0.06, t = 0.008;
            // The name is "#" plus the section number, so section 3 is named "#3".
            return new SectionShape
            {
                Profile = SectionProfileBuilder.FromDesignation("L", w, d, t, t, 0),
                Designation = "L", Name = "#" + section, FromModel = true,
                Depth = d, Width = w, Thickness = t,
            };
        }

        /// <summary>
        /// There is one case per tower family. The edit below branches by family because monopoles
        /// and guyed masts are edited through their platforms and guy levels rather than through
        /// section subdivisions.
        /// </summary>
        [Theory]
        [InlineData("Example30m4Leg")]
        [InlineData("Example30m3Leg")]
        [InlineData("Electrical132kVOpenLeg")]
        [InlineData("Monopole30mTelecom")]
        [InlineData("GuyedMast60m")]
        public void Generate_PresetGivesGeometry_CountFollowsLevels(string id)
        {
            TowerParameters p = TowerPresets.Create(id);
            TowerGeometry g = TowerEngine.Generate(p);
            Assert.NotEmpty(g.Nodes);
            Assert.NotEmpty(g.Members);

            // Dropping the first platform or guy level, or adding one subdivision to the first
            // section, must change the member count. Equal counts would mean Generate ignored the
            // edited list.
            if (p.TowerType == TowerType.Monopole) p.Monopole.Platforms.RemoveAt(0);
            else if (p.TowerType == TowerType.Guyed) p.Guyed.Levels.RemoveAt(0);
            else p.SubDivisionsPerSection[0]++;
            // Generate runs again on the edited p while g still holds the first result, so the two
            // counts compare the geometry before and after the edit.
            Assert.NotEqual(g.Members.Count, TowerEngine.Generate(p).Members.Count);
        }

        [Fact]
        public void Validate_GoodParametersPass_FlatLevelIsReported()
        {
            TowerParameters p = TowerPresets.Standard();
            TowerGeometry g;
            // Validate also builds the geometry and hands it back through g when there are no
            // errors.
            ValidationResult r = TowerValidator.Validate(p, null, out g);
            Assert.False(r.HasErrors);
            Assert.NotNull(g);

            // Making level 2 as high as level 1 must raise exactly one HeightNotIncreasing issue,
            // as an error on row 2. The error also leaves g null.
            p.MainLevels[2].Height = p.MainLevels[1].Height;
            r = TowerValidator.Validate(p, null, out g);
            ValidationIssue issue = Assert.Single(r.Issues, i => i.Key == "HeightNotIncreasing");
            Assert.Equal(IssueSeverity.Error, issue.Severity);
            Assert.Equal(2, issue.Row);
            Assert.Null(g);
        }

        [Fact]
        public void TowerFile_RoundTripKeepsParameters()
        {
            TowerParameters p = TowerPresets.Create("Electrical132kVOpenLeg");
            // A group section override is added so the saved file also has to carry the
            // GroupSections list.
            p.GroupSections.Add(new GroupSection { Key = "LEG-S1", Section = 5 });
            string path = Path.GetTempFileName();
            try
            {
                TowerFile.Save(path, p);
                TowerParameters back = TowerFile.Load(path);
                // Comparing the JSON of both objects checks every serialised field at once.
                // OpenLegHeight is then checked directly as a plain value of 3.5.
                Assert.Equal(TowerFile.ToJson(p), TowerFile.ToJson(back));
                Assert.Equal(3.5, back.OpenLegHeight);
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Each bad file maps to one TowerFileException key: blank text gives Empty and unparsable
        /// text gives Invalid. A schema 8 file without parameters gives NoParameters, and a schema
        /// 9 file gives Newer even with an empty parameters object.
        /// </summary>
        [Theory]
        [InlineData("  ", "Empty")]
        [InlineData("{ not json", "Invalid")]
        [InlineData("{\"schemaVersion\": 8}", "NoParameters")]
        [InlineData("{\"schemaVersion\": 9, \"parameters\": {}}", "Newer")]
        public void TowerFile_BadFileGivesItsKey(string content, string key)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, content);
                // Load must throw rather than return defaults for each of these inputs.
                TowerFileException ex = Assert.Throws<TowerFileException>(() => TowerFile.Load(path));
                Assert.Equal(key, ex.Key);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void BillAndGroups_CoverEveryMember_AssignedSectionApplies()
        {
            TowerParameters p = TowerPresets.Create("Example30m4Leg");
            // Keys match without regard to case: "leg-s1" must put section 7 on every member of
            // the LEG-S1 group. "NOPE" matches no group and must come back in UnusedGroupKeys.
            p.GroupSections.Add(new GroupSection { Key = "leg-s1", Section = 7 });
            p.GroupSections.Add(new GroupSection { Key = "NOPE", Section = 5 });
            TowerGeometry g = TowerEngine.Generate(p);

            var bill = TowerBill.Build(g);
            // The bill's counts must add up to the members per kind, and its lengths to the group
            // lengths to 6 places, so no member is dropped or counted twice.
            Assert.Equal(g.CountByKind().Values.Sum(), bill.Sum(b => b.Count));
            Assert.Equal(g.Groups.Sum(x => x.Length), bill.Sum(b => b.TotalLength), 6);
            Assert.Contains(bill, b => b.Kind == MemberKind.MainChord && b.Section == 7);

            // Every member index from 0 to Count-1 appears in exactly one group, because the
            // sorted union of group members must equal the plain range.
            Assert.Equal(Enumerable.Range(0, g.Members.Count), g.Groups.SelectMany(x => x.Members).OrderBy(m => m));
            TowerGroup leg = g.Groups.Single(x => x.Key == "LEG-S1");
            Assert.All(leg.Members, m => Assert.Equal(7, g.Members[m].Section));
            Assert.Equal(new[] { "NOPE" }, g.UnusedGroupKeys);
        }

        [Fact]
        public void Angles_LatticeLegsFollowFaces_UnequalAnglesGetSectionFixes()
        {
            TowerParameters p = TowerPresets.Create("Example30m4Leg");
            // Legacy rotation gives the baseline angles. Apply must then move at least one member
            // by more than 1.
            p.RotationMode = RotationMode.Legacy;
            TowerGeometry g = TowerEngine.Generate(p, AngleShape);
            double[] legacy = g.Members.Select(m => m.RotateAngle).ToArray();

            // The report's Roles, Residual, SectionActions and ProposedSectionNames arrays are
            // indexed like g.Members.
            AngleReport r = TowerAngles.Apply(g, AngleShape, new RotationOptions { TrueMirrorAvailable = true, SectionEditAvailable = true });

            Assert.True(r.Detected);
            Assert.True(r.Changed > 0);
            Assert.Contains(Enumerable.Range(0, legacy.Length), i => Math.Abs(legacy[i] - g.Members[i].RotateAngle) > 1);
            for (int i = 0; i < g.Members.Count; i++)
            {
                // Only main chords are checked here: each must have the Leg role and a residual
                // under 1.0.
                if (g.Members[i].Kind != MemberKind.MainChord) continue;
                // Both legs of every corner angle lie in the two faces that meet there.
                Assert.Equal(RotRole.Leg, r.Roles[i]);
                Assert.True(r.Residual[i] < 1.0, "leg residual " + r.Residual[i]);
            }
            // The unequal angles outside section 1 must cause at least one swap or mirror. Any
            // member given a section action must also carry a proposed section name.
            Assert.True(r.SwapCount + r.MirrorCount > 0);
            Assert.All(Enumerable.Range(0, g.Members.Count).Where(i => r.SectionActions[i] != RotSectionAction.None),
                i => Assert.NotEmpty(r.ProposedSectionNames[i]));
        }
    }
}
