// Stand-in for the host program's API (namespace AMSPRO): the host object handed to the add-in,
// over an in-memory model (joints, frames, supports, tags, groups, transactions). It is not the
// host program; it lets the add-in's own code run and answers from its own model.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace AMSPRO
{
    public partial class AMSAPI : IAMSApi, IAMSTagsApi, IAMSModelingApi, IAMSModelEditApi2, IAMSModelClearApi, IAMSFrameReleaseApi
    {
        private HostModel model = new HostModel();
        private AmsLanguage language;
        private readonly List<string> undoSteps = new List<string>();

        public AMSAPI(AmsLanguage language = AmsLanguage.EnUs) { this.language = language; }

        public Version ApiVersionInfo => new Version(2, 21);

        public AmsLanguage CurrentLanguage => language;

        public event EventHandler<LanguageChangedEventArgs> LanguageChanged;

        /// <summary>Raised by RefreshView so the host window can show the model.</summary>
        public event EventHandler ViewRefreshed;

        /// <summary>The host's language switch.</summary>
        public void SetLanguage(AmsLanguage value)
        {
            if (value == language) return;
            language = value;
            LanguageChanged?.Invoke(this, new LanguageChangedEventArgs(value));
        }

        /// <summary>The model and the undo steps (names of committed transactions, oldest first), for tests.</summary>
        internal HostModel Model => model;
        internal IReadOnlyList<string> UndoSteps => undoSteps;

        public int SectionCount => model.Sections.Count;

        public void Log(string message, LogLevel level) => Console.Error.WriteLine("[" + level + "] " + message);

        public virtual void ShowMessage(string message, string title, MessageBoxIcon icon)
            => MessageBox.Show(message, title, MessageBoxButtons.OK, icon);

        public virtual bool ShowConfirm(string message, string title)
            => MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

        public IProgressScope BeginProgressScope(string title, bool cancellable) => new ProgressScope(title, cancellable);

        public void RefreshView() => ViewRefreshed?.Invoke(this, EventArgs.Empty);

        // ----- joints and frames (1-based indices) -----

        public int JointCount => model.Joints.Count;
        public int FrameCount => model.Frames.Count;

        /// <summary>Called by every change the analysis reads, so results computed from the model go stale.</summary>
        private void Changed() { OnModelChanged(); }

        partial void OnModelChanged();

        private ModelJoint Joint(int joint)
        {
            if (joint < 1 || joint > model.Joints.Count) throw new ArgumentOutOfRangeException(nameof(joint), "Joint " + joint + " does not exist.");
            return model.Joints[joint - 1];
        }

        private ModelFrame Frame(int frame)
        {
            if (frame < 1 || frame > model.Frames.Count) throw new ArgumentOutOfRangeException(nameof(frame), "Frame " + frame + " does not exist.");
            return model.Frames[frame - 1];
        }

        public int FindJoint(double x, double y, double z, double tolerance)
        {
            for (int i = 0; i < model.Joints.Count; i++)
            {
                var j = model.Joints[i];
                double dx = j.X - x, dy = j.Y - y, dz = j.Z - z;
                if (dx * dx + dy * dy + dz * dz <= tolerance * tolerance) return i + 1;
            }
            return 0;
        }

        public int AddJoint(double x, double y, double z, double tolerance, bool merge)
        {
            if (merge)
            {
                int found = FindJoint(x, y, z, tolerance);
                if (found > 0) return found;
            }
            model.Joints.Add(new ModelJoint { X = x, Y = y, Z = z });
            Changed();
            return model.Joints.Count;
        }

        public bool TryGetJointData(int joint, out JointData data)
        {
            data = joint >= 1 && joint <= model.Joints.Count ? JointDataOf(joint) : null;
            return data != null;
        }

        public bool TryGetFrameData(int frame, out FrameData data)
        {
            data = frame >= 1 && frame <= model.Frames.Count ? FrameDataOf(frame) : null;
            return data != null;
        }

        public IReadOnlyList<JointData> GetJointList() => Enumerable.Range(1, model.Joints.Count).Select(JointDataOf).ToList();

        public IReadOnlyList<FrameData> GetFrameList() => Enumerable.Range(1, model.Frames.Count).Select(FrameDataOf).ToList();

        private JointData JointDataOf(int joint)
        {
            var j = model.Joints[joint - 1];
            return new JointData { Index = joint, X = j.X, Y = j.Y, Z = j.Z };
        }

        private FrameData FrameDataOf(int frame)
        {
            var f = model.Frames[frame - 1];
            return new FrameData { Index = frame, StartJoint = f.I, EndJoint = f.J, Section = f.Section, Length = FrameLength(f) };
        }

        /// <summary>Length between the two frame ends, end offsets included.</summary>
        private double FrameLength(ModelFrame f)
        {
            ModelJoint a = model.Joints[f.I - 1], b = model.Joints[f.J - 1];
            double dx = b.X + f.Offsets[3] - a.X - f.Offsets[0];
            double dy = b.Y + f.Offsets[4] - a.Y - f.Offsets[1];
            double dz = b.Z + f.Offsets[5] - a.Z - f.Offsets[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public BatchResult AddFrames(IList<FrameRequest> requests, CancellationToken token, IProgress<int> progress)
        {
            var result = new BatchResult();
            if (requests == null) return result;
            for (int k = 0; k < requests.Count; k++)
            {
                if (token.IsCancellationRequested) { result.Cancelled = true; break; }
                FrameRequest r = requests[k];
                if (r.JointI < 1 || r.JointI > model.Joints.Count || r.JointJ < 1 || r.JointJ > model.Joints.Count)
                {
                    result.Failed++;
                    result.Errors.Add("Frame request " + (k + 1) + ": joint " + r.JointI + " or " + r.JointJ + " does not exist.");
                    continue;
                }
                if (!SectionExists(r.Section))
                {
                    result.Failed++;
                    result.Errors.Add("Frame request " + (k + 1) + ": section " + r.Section + " does not exist.");
                    continue;
                }
                if (r.JointI == r.JointJ) { result.Skipped++; continue; }
                model.Frames.Add(new ModelFrame
                {
                    I = r.JointI, J = r.JointJ, Section = r.Section, Rotate = r.RotateAngle,
                    Offsets = new[] { r.DeltaX1, r.DeltaY1, r.DeltaZ1, r.DeltaX2, r.DeltaY2, r.DeltaZ2 },
                });
                result.Created++;
                result.FrameIndices.Add(model.Frames.Count);
                progress?.Report((int)(100L * (k + 1) / requests.Count));
            }
            if (result.Created > 0) Changed();
            return result;
        }

        public void SetFrameSection(int frame, int section)
        {
            var f = Frame(frame);
            if (!SectionExists(section)) throw new ArgumentOutOfRangeException(nameof(section), "Section " + section + " does not exist.");
            f.Section = section;
            Changed();
        }

        public void SetSupport(int joint, SupportType type)
        {
            Joint(joint).Support = type;
            Changed();
        }

        public bool SectionExists(int number) => number >= 1 && number <= model.Sections.Count;

        /// <summary>Removes the geometry (joints, frames, cables, links, groups); sections, materials and load cases stay.</summary>
        public void CleanModel()
        {
            model.Joints.Clear();
            model.Frames.Clear();
            model.Cables.Clear();
            model.Groups.Clear();
            model.Links = 0;
            Changed();
        }

        /// <summary>The frame's tension-only flag, found by the add-in by reflection on this class.</summary>
        public void SetFrameTensionOnly(int frame, bool tensionOnly)
        {
            Frame(frame).TensionOnly = tensionOnly;
            Changed();
        }

        // ----- transactions -----

        public IAMSTransaction BeginTransaction(string name) => new Transaction(this, name);

        private sealed class Transaction : IAMSTransaction2
        {
            private readonly AMSAPI host;
            private readonly string name;
            private readonly HostModel before;
            private bool ended;

            public Transaction(AMSAPI host, string name)
            {
                this.host = host;
                this.name = string.IsNullOrEmpty(name) ? "Edit" : name;
                before = host.model.Copy();
            }

            public bool UndoSnapshotCreated { get; private set; }

            public void Commit()
            {
                if (ended) throw new InvalidOperationException("The transaction has ended.");
                host.undoSteps.Add(name);
                UndoSnapshotCreated = true;
                ended = true;
            }

            public void Rollback()
            {
                if (ended) throw new InvalidOperationException("The transaction has ended.");
                host.model = before;
                host.Changed();
                ended = true;
            }

            public void Dispose() { ended = true; }
        }

        // ----- tags -----

        private Dictionary<string, string> TagsOf(TaggedElementKind kind, int index)
            => kind == TaggedElementKind.Joint ? Joint(index).Tags : Frame(index).Tags;

        public string GetTag(TaggedElementKind kind, int index, string key)
        {
            string value;
            return TagsOf(kind, index).TryGetValue(key, out value) ? value : null;
        }

        public void SetTag(TaggedElementKind kind, int index, string key, string value)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A tag needs a key.", nameof(key));
            TagsOf(kind, index)[key] = value ?? "";
        }

        public void RemoveTag(TaggedElementKind kind, int index, string key) => TagsOf(kind, index).Remove(key);

        public IReadOnlyList<int> FindByTag(TaggedElementKind kind, string key, string value)
        {
            var found = new List<int>();
            int count = kind == TaggedElementKind.Joint ? model.Joints.Count : model.Frames.Count;
            for (int i = 1; i <= count; i++)
            {
                string v;
                if (TagsOf(kind, i).TryGetValue(key, out v) && (value == null || v == value)) found.Add(i);
            }
            return found;
        }

        // ----- groups -----

        public int EnsureGroup(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A group needs a name.", nameof(name));
            int at = model.Groups.FindIndex(g => string.Equals(g, name, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) return at + 1;
            model.Groups.Add(name);
            return model.Groups.Count;
        }

        public int AddToGroup(int group, IList<int> frames, IList<int> joints)
        {
            if (group < 1 || group > model.Groups.Count) throw new ArgumentOutOfRangeException(nameof(group));
            string name = model.Groups[group - 1];
            int added = 0;
            foreach (int f in frames ?? new int[0])
            {
                var frame = Frame(f);
                if (frame.Groups.Contains(name)) continue;
                frame.Groups.Add(name);
                added++;
            }
            return added;
        }

        // ----- delete and clear -----

        public int DeleteFrames(IList<int> frames)
        {
            var doomed = (frames ?? new int[0]).Distinct().OrderByDescending(f => f).ToList();
            foreach (int f in doomed) Frame(f);
            foreach (int f in doomed) model.Frames.RemoveAt(f - 1);
            if (doomed.Count > 0) Changed();
            return doomed.Count;
        }

        public int CableCount => model.Cables.Count;

        public int LinkCount => model.Links;

        public int ClearCables()
        {
            int n = model.Cables.Count;
            model.Cables.Clear();
            if (n > 0) Changed();
            return n;
        }

        public int ClearLinks()
        {
            int n = model.Links;
            model.Links = 0;
            if (n > 0) Changed();
            return n;
        }

        // ----- end releases: P, V2, V3, T, M2, M3 at each end -----

        public FrameReleaseCheck CheckFrameReleases(int frame, bool[] start, bool[] end)
        {
            Frame(frame);
            string reason = ReleaseInstability(start, end);
            return new FrameReleaseCheck { IsStable = reason == null, MessageEn = reason == null ? "" : "Frame " + frame + ": " + reason };
        }

        public void SetFrameReleases(int frame, bool[] start, bool[] end)
        {
            var f = Frame(frame);
            string reason = ReleaseInstability(start, end);
            if (reason != null) throw new InvalidOperationException("Frame " + frame + ": " + reason);
            f.ReleaseI = (bool[])start.Clone();
            f.ReleaseJ = (bool[])end.Clone();
            Changed();
        }

        /// <summary>
        /// Why a set of end releases leaves the frame a mechanism, or null when it is stable: a force or
        /// torsion released at both ends, or a bending moment released at both ends together with the
        /// shear that it balances at either end.
        /// </summary>
        private static string ReleaseInstability(bool[] start, bool[] end)
        {
            if (start == null || end == null || start.Length != 6 || end.Length != 6) return "six release flags are needed at each end.";
            string[] names = { "axial force", "shear V2", "shear V3", "torsion" };
            for (int d = 0; d < 4; d++)
                if (start[d] && end[d]) return names[d] + " is released at both ends.";
            if (start[4] && end[4] && (start[2] || end[2])) return "M2 at both ends and V3 are released.";
            if (start[5] && end[5] && (start[1] || end[1])) return "M3 at both ends and V2 are released.";
            return null;
        }

        private sealed class ProgressScope : IProgressScope
        {
            private readonly CancellationTokenSource source = new CancellationTokenSource();
            private readonly bool cancellable;

            public ProgressScope(string title, bool cancellable) { Title = title; this.cancellable = cancellable; }

            public string Title { get; }
            public int Percent { get; private set; }
            public string Status { get; private set; }
            public CancellationToken Token => source.Token;

            public void Report(int percent, string status) { Percent = percent; Status = status; }

            public void Cancel() { if (cancellable) source.Cancel(); }

            public void Dispose() { Percent = 100; }
        }
    }
}
