/*
 * Runs the full writer against TestHost, an in-memory model, on geometry built from named presets.
 * The tests check what lands in the model: joints, frames, sections, supports, groups, tags, guy
 * releases and undo steps. Write fixes the group prefix to T1, so FindPrevious can find the tower
 * again for duplicate detection and replacement. Later tests cover rollback when the host throws
 * partway through, the interface probes, tags and buckling lengths, and the section catalogue and
 * create bridge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AMSPRO;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Draderex;
using DRADEREX.AddIns.Tower.Engine;
using Xunit;

namespace DRADEREX.AddIns.Tower.Tests
{
    /// <summary>Writing a tower into the host model, as the form's Generate calls the writer.</summary>
    public class WriterTests
    {
        /// <summary>
        /// Builds geometry from a preset with no host, so each test starts from a known tower.
        /// </summary>
        internal static TowerGeometry Geometry(string preset) => TowerEngine.Generate(TowerPresets.Create(preset));

        /// <summary>
        /// Pinned supports, the T1 prefix and tags are fixed; clear and replace are the only
        /// options a test varies.
        /// </summary>
        internal static Task<TowerWriteResult> Write(IAMSApi api, TowerGeometry g, bool clear = false, List<int> replace = null)
        {
            var options = new TowerWriteOptions
            {
                ClearModelFirst = clear, TransactionName = "Tower", Support = BaseSupport.Pinned,
                Groups = g.Groups, GroupPrefix = "T1", WriteTags = true, ReplaceFrames = replace,
            };
            return AmsTowerWriter.WriteAsync(api, g, options, CancellationToken.None, null);
        }

        [Fact]
        public async Task Lattice_IsWrittenWithSupportsGroupsAndTags_AndReusedWhenWrittenAgain()
        {
            var api = new TestHost();
            TowerGeometry g = Geometry("Standard");
            TowerWriteResult r = await Write(api, g);

            Assert.Empty(r.Errors);
            Assert.Equal(api.FrameCount, r.Frames);
            // Every written frame is tagged, and the Standard preset stands on four pinned
            // supports.
            Assert.True(r.Frames > 50 && r.Supports == 4 && r.Tagged == r.Frames);
            Assert.Equal(4, api.Model.Joints.Count(j => j.Support == SupportType.Pinned));
            // Lattice frames use only the four sections the host starts with, ids 1 to 4.
            Assert.All(api.Model.Frames, f => Assert.InRange(f.Section, 1, 4));
            Assert.Contains("T1-LEG-S1", api.Model.Groups);
            Assert.Equal(r.Frames, TowerAms215.FindPrevious(api, "T1").Count);
            // Frame numbers are one-based, hence FindIndex + 1, and a leg frame carries MainChord
            // as its tower role.
            Assert.Equal("MainChord", api.GetTag(TaggedElementKind.Frame, api.Model.Frames.FindIndex(f => f.Groups.Contains("T1-LEG-S1")) + 1, "AMS.TowerRole"));
            // The whole write is a single undo step named by TransactionName.
            Assert.Equal(new[] { "Tower" }, api.UndoSteps);

            int joints = api.JointCount, frames = api.FrameCount;
            // Writing the same geometry again adds nothing: every frame is found as a duplicate,
            // and the joints are reused.
            r = await Write(api, g);
            Assert.Equal(0, r.Frames);
            Assert.Equal(frames, r.Duplicates);
            Assert.Equal(joints, api.JointCount);
            Assert.Equal(frames, api.FrameCount);
        }

        [Fact]
        public async Task Monopole_CreatesPipeSectionsFromThePole()
        {
            var api = new TestHost();
            TowerWriteResult r = await Write(api, Geometry("Monopole30mTelecom"));

            // The monopole's pole becomes several created pipe sections, each deeper than 0.2 and
            // thicker than 0.002.
            Assert.Equal("Created", r.MonoSectionMode);
            var pipes = api.Model.Sections.Where(s => s.Shape == FrameSectionShape.Pipe).ToList();
            Assert.Equal(r.MonoSections, pipes.Count);
            Assert.True(pipes.Count > 1 && pipes.All(s => s.Depth > 0.2 && s.Tf > 0.002));
            // Section ids are one-based too, hence Section - 1.
            Assert.Contains(api.Model.Frames, f => api.Model.Sections[f.Section - 1].Shape == FrameSectionShape.Pipe);
        }

        [Fact]
        public async Task Guyed_GuysAreReleasedTensionOnlyFramesOnSupportedAnchors()
        {
            var api = new TestHost();
            TowerGeometry g = Geometry("GuyedMast60m");
            TowerWriteResult r = await Write(api, g);

            Assert.Equal("TensionOnly", r.GuyMode);
            Assert.Equal("Applied", r.GuyReleaseMode);
            Assert.True(r.Guys > 0 && r.GuyReleases == r.Guys && r.Anchors > 0);
            // Guys are the tension-only frames, each with the end releases asserted and each
            // touching at least one supported joint.
            var guys = api.Model.Frames.Where(f => f.TensionOnly).ToList();
            Assert.Equal(r.Guys, guys.Count);
            Assert.All(guys, f => Assert.True(f.ReleaseI[4] && f.ReleaseJ[5] && f.ReleaseJ[3] && !f.ReleaseI[3]));
            Assert.All(guys, f => Assert.True(api.Model.Joints[f.I - 1].Support != SupportType.None
                || api.Model.Joints[f.J - 1].Support != SupportType.None));
        }

        [Fact]
        public async Task Replace_DeletesThePreviousTower_ClearEmptiesTheModel_BadListChangesNothing()
        {
            var api = new TestHost();
            await Write(api, Geometry("Standard"));
            int previous = api.FrameCount;

            // A replace list with an id past the last frame is refused before anything changes:
            // ReplaceError says "out of range" and the frame count stays put.
            TowerWriteResult bad = await Write(api, Geometry("Compact"), replace: new List<int> { 1, previous + 1 });
            Assert.Contains("out of range", bad.ReplaceError);
            Assert.Equal(previous, api.FrameCount);

            TowerGeometry compact = Geometry("Compact");
            // With a valid list, all of the old tower's frames are deleted, and every frame left
            // belongs to the new tower, either written or matched as a duplicate.
            TowerWriteResult r = await Write(api, compact, replace: TowerAms215.FindPrevious(api, "T1"));
            Assert.Equal(previous, r.Deleted);
            Assert.Equal(r.Frames + r.Duplicates, api.FrameCount);
            Assert.Equal(api.FrameCount, TowerAms215.FindPrevious(api, "T1").Count);

            // clear empties the model first, so a fresh Standard write gives the same frame count
            // as the first write.
            await Write(api, Geometry("Standard"), clear: true);
            Assert.True(TowerAms221.ModelClear(api));
            Assert.Equal(previous, api.FrameCount);
        }

        /// <summary>A host whose group call fails in a way the writer does not expect.</summary>
        private sealed class FailingGroupsHost : TestHost, IAMSModelingApi
        {
            /// <summary>
            /// Explicit implementation, so the writer's group calls made through IAMSModelingApi
            /// reach this failing version.
            /// </summary>
            int IAMSModelingApi.EnsureGroup(string name) => throw new IOException("group store failed");
            int IAMSModelingApi.AddToGroup(int group, IList<int> frames, IList<int> joints) => 0;
        }

        [Fact]
        public async Task FailureInsideTheWrite_RollsTheModelBack()
        {
            var api = new FailingGroupsHost();
            // The exception escapes, marked with RolledBackKey in its Data, and the model is left
            // with no joints, no frames and no undo step.
            var ex = await Assert.ThrowsAsync<IOException>(() => Write(api, Geometry("Standard")));
            Assert.True((bool)ex.Data[AmsTowerWriter.RolledBackKey]);
            Assert.Equal(0, api.FrameCount);
            Assert.Equal(0, api.JointCount);
            Assert.Empty(api.UndoSteps);
        }

        [Fact]
        public void Probes_FollowTheInterfacesTheHostImplements()
        {
            IAMSApi api = new TestHost();
            // TestHost implements the tags, replace and rollback surfaces; an unknown interface
            // name, or a null api, gives false.
            Assert.True(TowerAms215Probe.Tags(api) && TowerAms215Probe.Replace(api));
            Assert.True(TowerAms215Probe.CanRollback(api, api.BeginTransaction("t")));
            Assert.False(TowerAms215Probe.Implements(api, "IAMSCableCheckApiX"));
            Assert.False(TowerAms215Probe.Implements(null, "IAMSTagsApi"));
        }

        [Fact]
        public void Tagging_TowerIdGroupsRolesAndBucklingLengths()
        {
            // A blank tower id falls back to "Tower"; other ids are trimmed.
            Assert.Equal("Tower", TowerTagging.TowerIdOf("  "));
            Assert.Equal("T1", TowerTagging.TowerIdOf(" T1 "));

            TowerGeometry g = Geometry("Standard");
            TowerTagSet tags = TowerTagging.Compute(g, "T1");
            int leg = g.Members.ToList().FindIndex(m => m.Kind == MemberKind.MainChord);
            int brace = g.Members.ToList().FindIndex(m => m.Kind == MemberKind.Bracing);
            // Each member gets a generic role and a tower role, and the generic "column" maps back
            // to Legs.
            Assert.Equal(("column", "MainChord"), (tags.Role[leg], tags.TowerRole[leg]));
            Assert.Equal("brace", tags.Role[brace]);
            Assert.Equal(g.Groups[g.GroupOf[leg]].NameWith("T1"), tags.Group[leg]);
            Assert.Equal(TowerDesignCategory.Legs, TowerDesignRules.CategoryOf("", tags.Role[leg]));

            List<LcrGroupRow> rows = TowerTagging.Summary(g, "T1");
            // The summary counts only members longer than MergeTolerance.
            Assert.Equal(g.Members.Count(m => g.LengthOf(m) > TowerGeometry.MergeTolerance), rows.Sum(x => x.Count));
            // X bracing crosses at its middle: braced there in the face plane, free out of it.
            LcrGroupRow diag = rows.First(x => x.Group.StartsWith("T1-DIAG"));
            Assert.Equal(diag.LMax, diag.LcrYMax, 6);
            Assert.True(diag.LcrZMax > 1.9 * diag.LMax);
            // Legs, by contrast, have an out-of-plane buckling length equal to their longest
            // length.
            LcrGroupRow legs = rows.First(x => x.Group.StartsWith("T1-LEG"));
            Assert.Equal(legs.LMax, legs.LcrZMax, 6);
        }

        [Fact]
        public void Sections_AreReadCreatedAndCheckedThroughTheEditSurface()
        {
            var api = new TestHost();
            string error;
            // Finding a section by name trims and ignores case. Dimensions follow the culture's
            // decimal sign, hence the comma replace.
            List<SectionEntry> catalog = AmsSectionCatalog.Read(api, out error);
            Assert.Null(error);
            Assert.Equal(1, AmsSectionCatalog.FindIdByName(catalog, " l102x102x9.5 "));
            Assert.Equal("0.1016 × 0.1016 × 0.0095", catalog[0].Dimensions.Replace(',', '.'));
            // Profile values in millimetres are shown in metres: 50 gives 0.05.
            Assert.Equal("0.05 × 0.05 × 0.005", AmsSectionCatalog.Dimensions(new SectionProfileInfo { Designation = "L" }, new double[] { 50, 50, 5, 5 }).Replace(',', '.'));

            // An L with different legs becomes UnequalAngle, "angle" with zero width stays Angle,
            // and CHS becomes Pipe.
            Assert.Equal("UnequalAngle", AmsSectionBridge.NormalizeCreateShape("L", 0.075, 0.05));
            Assert.Equal("Angle", AmsSectionBridge.NormalizeCreateShape("angle", 0.075, 0));
            Assert.Equal("Pipe", AmsSectionBridge.NormalizeCreateShape("CHS", 0.1, 0));
            // Both dimension sets are rejected with an error message.
            Assert.False(AmsSectionBridge.ValidateCreateDims("Angle", 0.075, 0.05, 0.05, 0, 0, out error));
            Assert.False(AmsSectionBridge.ValidateCreateDims("Pipe", 0.1, 0, 0, 0, 0.05, out error));

            int? made = AmsSectionBridge.TryEnsureUnequalAngle(api, "L90x60x8", 0.09, 0.06, 0.008, 1, out error);
            int? mirrored = AmsSectionBridge.TryEnsureMirroredUnequalAngle(api, "L90x60x8M", 0.09, 0.06, 0.008, 1, out error);
            // The mirrored twin is created right after the plain one and takes the next id.
            Assert.True(made > 4 && mirrored == made + 1, error);
            Assert.Equal(FrameSectionShape.UnequalAngle, api.Model.Sections[made.Value - 1].Shape);
            Assert.Equal(FrameSectionMirror.ReflectAbout2, api.Model.Sections[mirrored.Value - 1].Mirror);
            // Ensuring the same name again, in another case, returns the existing id instead of
            // creating a new one.
            Assert.Equal(made, AmsSectionBridge.TryEnsureUnequalAngle(api, "l90x60x8", 0.09, 0.06, 0.008, 1, out error));
            // An unknown material number gives null and an error that names it.
            Assert.Null(AmsSectionBridge.TryEnsureUnequalAngle(api, "Bad", 0.09, 0.06, 0.008, 9, out error));
            Assert.Contains("Material 9", error);
        }
    }
}
