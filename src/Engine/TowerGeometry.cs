using System;
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>One node. Coordinates are in centimetres, Z is UP.</summary>
    public struct TowerNode
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;
        public TowerNode(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>One member: node indices, section index, rotation angle and kind.</summary>
    public struct TowerMember
    {
        public readonly int NodeI;
        public readonly int NodeJ;
        public readonly int Section;
        public readonly double RotateAngle;
        public readonly MemberKind Kind;
        public TowerMember(int nodeI, int nodeJ, int section, double rotateAngle, MemberKind kind)
        { NodeI = nodeI; NodeJ = nodeJ; Section = section; RotateAngle = rotateAngle; Kind = kind; }
    }

    /// <summary>
    /// Nodes and members of a generated tower, with the data derived from them.
    /// </summary>
    public sealed class TowerGeometry
    {
        /// <summary>
        /// Measured in cm, so 0.01 is a tenth of a millimetre. It is both the zero-length member
        /// threshold and the node merge distance.
        /// </summary>
        public const double MergeTolerance = 0.01; // cm

        public IReadOnlyList<TowerNode> Nodes { get { return nodes; } }
        public IReadOnlyList<TowerMember> Members { get { return members; } }

        public int SubLevelCount { get; internal set; }

        internal int AddNode(double x, double y, double z)
        {
            nodes.Add(new TowerNode(x, y, z));
            // Members refer to nodes by this index, so nodes must never be removed or reordered.
            return nodes.Count - 1;
        }

        /// <summary>
        /// armLevel must stay parallel to members; adding a member any other way would shift every
        /// ArmLevelOf result after it.
        /// </summary>
        internal void AddMember(int i, int j, int section, double angle, MemberKind kind, int arm = -1)
        { members.Add(new TowerMember(i, j, section, angle, kind)); armLevel.Add(arm); }

        /// <summary>Cross-arm index of member <paramref name="index"/>, or -1 for every
        /// other member.</summary>
        public int ArmLevelOf(int index) { return index >= 0 && index < armLevel.Count ? armLevel[index] : -1; }

        /// <summary>Segment index per member for monopoles, or null for other towers.</summary>
        public List<int> MonoSegments { get; internal set; }

        /// <summary>Monopole section requests, or null.</summary>
        public List<MonoSectionRequest> MonoSections { get; internal set; }

        /// <summary>
        /// Only the presence of MonoSegments marks a monopole, and TowerGroups.Build indexes it per
        /// member.
        /// </summary>
        public bool IsMonopole { get { return MonoSegments != null; } }

        /// <summary>Guy level per member, or null for non-guyed towers.</summary>
        public List<int> GuyLevels { get; internal set; }

        /// <summary>Anchor node per guy level, or null.</summary>
        public List<int> AnchorNodes { get; internal set; }

        /// <summary>Guy angle per guy level.</summary>
        public List<double> GuyAngles { get; internal set; }

        public bool IsGuyed { get { return GuyLevels != null; } }

        public bool ReleaseGuys { get; internal set; }

        /// <summary>Overwrite the rotation angle of an existing member.</summary>
        internal void SetRotation(int index, double angle)
        {
            TowerMember m = members[index];
            // TowerMember is immutable, so a change replaces the whole entry.
            members[index] = new TowerMember(m.NodeI, m.NodeJ, m.Section, angle, m.Kind);
        }

        /// <summary>
        /// Canonicalise every member to the DRADEREX line node order (see <c>DraderexLocalAxis.NeedsSwap</c>).
        /// Returns a parallel array flagging which members were swapped.
        /// </summary>
        internal bool[] CanonicalizeMembers()
        {
            bool[] swapped = new bool[members.Count];
            for (int i = 0; i < members.Count; i++)
            {
                TowerMember m = members[i];
                TowerNode a = nodes[m.NodeI];
                TowerNode c = nodes[m.NodeJ];
                // The swap decision depends only on end coordinates, so the same geometry always
                // yields the same order.
                if (Shared.DraderexLocalAxis.NeedsSwap(a.X, a.Y, a.Z, c.X, c.Y, c.Z))
                {
                    // Only the ends are exchanged; section, rotation and kind are kept.
                    members[i] = new TowerMember(m.NodeJ, m.NodeI, m.Section, m.RotateAngle, m.Kind);
                    swapped[i] = true;
                }
            }
            // OrderSwapped is parallel to members as they stood at this call.
            CanonicalSwaps = swapped.Count(s => s);
            OrderSwapped = swapped;
            return swapped;
        }

        /// <summary>True when the stored topology is already DRADEREX-ordered
        /// (<see cref="CanonicalizeMembers" /> would swap nothing).</summary>
        public bool IsDraderexOrdered()
        {
            // Makes the same test as CanonicalizeMembers without changing anything.
            foreach (TowerMember m in members)
            {
                TowerNode a = nodes[m.NodeI];
                TowerNode c = nodes[m.NodeJ];
                if (Shared.DraderexLocalAxis.NeedsSwap(a.X, a.Y, a.Z, c.X, c.Y, c.Z)) return false;
            }
            return true;
        }

        public int CanonicalSwaps { get; internal set; }

        public bool[] OrderSwapped { get; internal set; }

        /// <summary>Property groups of this geometry.</summary>
        public List<TowerGroup> Groups { get; internal set; }

        /// <summary>
        /// Set by TowerGroups.Build; each entry indexes the group list it returned.
        /// </summary>
        public int[] GroupOf { get; internal set; }

        internal void SetSection(int index, int section)
        {
            TowerMember m = members[index];
            members[index] = new TowerMember(m.NodeI, m.NodeJ, section, m.RotateAngle, m.Kind);
        }

        /// <summary>Number of merged joints.</summary>
        public int MergedJoints { get; internal set; }

        /// <summary>Node indices along each leg.</summary>
        public List<List<int>> LegNodes { get; internal set; }

        /// <summary>Measured member intersection angles.</summary>
        public AngleReport Angles { get; internal set; }

        internal TowerNode NodeAt(int index) { return nodes[index]; }

        public double LengthOf(TowerMember m)
        {
            TowerNode d = nodes[m.NodeI], e = nodes[m.NodeJ];
            double x = d.X - e.X, y = d.Y - e.Y, z = d.Z - e.Z;
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>Members with distinct end joints after merging (one per joint pair).</summary>
        public int EffectiveMemberCount
        {
            get
            {
                int[] merge = MergeIds();
                HashSet<long> seen = new HashSet<long>();
                foreach (TowerMember m in members)
                {
                    // Zero-length members and members whose ends merge into one joint do not
                    // count.
                    if (LengthOf(m) <= MergeTolerance) continue;
                    int a = merge[m.NodeI], b = merge[m.NodeJ];
                    if (a == b) continue;
                    // The smaller id goes in the high 32 bits, so a member and its reverse map to
                    // the same pair. Example: ids 3 and 1 give (1<<32)|3.
                    seen.Add(a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a);
                }
                return seen.Count;
            }
        }

        /// <summary>Number of distinct joints the DRADEREX model will contain: generated
        /// nodes merge when within MergeTolerance of each other, and ZERO-LENGTH members
        /// contribute no joint of their own.</summary>
        public int EstimateJointCount()
        {
            int[] merge = MergeIds();
            HashSet<int> joints = new HashSet<int>();
            foreach (TowerMember m in members)
            {
                if (LengthOf(m) <= MergeTolerance) continue;
                if (merge[m.NodeI] == merge[m.NodeJ]) continue;
                joints.Add(merge[m.NodeI]);
                joints.Add(merge[m.NodeJ]);
            }
            return joints.Count;
        }

        /// <summary>Node → merged-joint id (-1 for nodes used by no member of non-zero length);
        /// nodes within MergeTolerance collapse into ONE joint.</summary>
        private int[] MergeIds()
        {
            // -1 marks nodes used by no member of non-zero length.
            int[] id = new int[nodes.Count];
            for (int i = 0; i < id.Length; i++) id[i] = -1;
            List<TowerNode> used = new List<TowerNode>();
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
            // SPATIAL HASH grid (cell = MergeTolerance): only the 3×3×3 cells around a node are
            // checked instead of every merged node.
            // Example: with a 0.01 cm cell, X=12.345 cm falls in cell 1234.
            Func<double, long> cell = v => (long)Math.Floor(v / MergeTolerance);
            // Different cells may hash to the same key. That only adds candidates to a bucket,
            // because each candidate's distance is checked again.
            Func<long, long, long, long> key = (a, b, c) => a * 73856093L ^ b * 19349663L ^ c * 83492791L;
            Func<TowerNode, int> mergeNode = n =>
            {
                long cx = cell(n.X), cy = cell(n.Y), cz = cell(n.Z);
                // A node within one cell width of another can sit in a neighbouring cell, hence
                // all 27 cells are searched.
                for (long dx = cx - 1; dx <= cx + 1; dx++)
                 for (long dy = cy - 1; dy <= cy + 1; dy++)
                  for (long dz = cz - 1; dz <= cz + 1; dz++)
                  {
                      List<int> bucket;
                      if (!grid.TryGetValue(key(dx, dy, dz), out bucket)) continue;
                      foreach (int j in bucket)
                      {
                          TowerNode u = used[j];
                          // The match is a per-axis box test against the first stored node, not a
                          // distance. Merging is not transitive: nodes at 0, 0.008 and 0.016 cm
                          // give two joints, because 0.016 is compared with 0.
                          if (Math.Abs(u.X - n.X) <= MergeTolerance && Math.Abs(u.Y - n.Y) <= MergeTolerance && Math.Abs(u.Z - n.Z) <= MergeTolerance) return j;
                      }
                  }
                long k = key(cx, cy, cz);
                List<int> bucketN;
                if (!grid.TryGetValue(k, out bucketN)) grid[k] = bucketN = new List<int>();
                bucketN.Add(used.Count);
                used.Add(n);
                return used.Count - 1;
            };
            // Ids are assigned in member order, so the first node seen becomes the representative
            // of its joint.
            foreach (TowerMember m in members)
            {
                if (LengthOf(m) <= MergeTolerance) continue;
                if (id[m.NodeI] < 0) id[m.NodeI] = mergeNode(nodes[m.NodeI]);
                if (id[m.NodeJ] < 0) id[m.NodeJ] = mergeNode(nodes[m.NodeJ]);
            }
            return id;
        }

        /// <summary>Members skipped because that joint PAIR already exists in the model.</summary>
        public int CoincidentSkipped { get; internal set; }

        public int CoincidentSectionOverrides { get; internal set; }

        /// <summary>Member count per kind (0-length members excluded), for export reporting.</summary>
        public Dictionary<MemberKind, int> CountByKind()
        {
            Dictionary<MemberKind, int> c = new Dictionary<MemberKind, int>();
            // Every kind starts at 0, so callers can index any kind without checking.
            foreach (MemberKind k in Enum.GetValues(typeof(MemberKind))) c[k] = 0;
            foreach (TowerMember m in members) { if (LengthOf(m) <= MergeTolerance) continue; c[m.Kind]++; }
            return c;
        }

        /// <summary>Named nodes (name, node index), in insertion order.</summary>
        public List<KeyValuePair<string, int>> NamedNodes { get; internal set; } = new List<KeyValuePair<string, int>>();

        /// <summary>Group keys of user assignments that matched no group.</summary>
        public List<string> UnusedGroupKeys { get; internal set; } = new List<string>();

        internal List<double[]> TriangleLines { get; set; } = new List<double[]>();

        /// <summary>Leg count the geometry was built for.</summary>
        public int LegCount { get; internal set; } = 4;

        /// <summary>Axis-aligned bounding box in cm: {minX, minY, minZ, maxX, maxY, maxZ}, or null.</summary>
        public double[] GetBounds()
        {
            // Nodes used by no member still widen the box.
            if (nodes.Count == 0) return null;
            double x1 = double.MaxValue, y1 = double.MaxValue, z1 = double.MaxValue;
            double x2 = double.MinValue, y2 = double.MinValue, z2 = double.MinValue;
            foreach (TowerNode n in nodes)
            {
                x1 = Math.Min(x1, n.X); x2 = Math.Max(x2, n.X);
                y1 = Math.Min(y1, n.Y); y2 = Math.Max(y2, n.Y);
                z1 = Math.Min(z1, n.Z); z2 = Math.Max(z2, n.Z);
            }
            return new[] { x1, y1, z1, x2, y2, z2 };
        }

        private readonly List<TowerNode> nodes = new List<TowerNode>();
        private readonly List<TowerMember> members = new List<TowerMember>();
        private readonly List<int> armLevel = new List<int>();   // parallel to members : cross-arm level or -1
    }

    /// <summary>One cross-arm of the tower.</summary>
    public sealed class CrossArm
    {
        /// <summary>Attachment height above the base.</summary>
        public double AttachHeight { get; set; }

        public double Length { get; set; }

        /// <summary>Depths at the root and the tip of the arm.</summary>
        public double RootDepth { get; set; }

        public double TipDepth { get; set; }

        public ArmBracing Bracing { get; set; }

        public int Orientation { get; set; }

        /// <summary>Shape-property indices of the arm's top chord, bottom chord and bracing.</summary>
        public int SectionTopChord { get; set; }
        public int SectionBottomChord { get; set; }
        public int SectionBracing { get; set; }

        /// <summary>True (default) places the arm on both sides of the body.</summary>
        public bool BothSides { get; set; } = true;

        public CrossArm Clone() { return (CrossArm)MemberwiseClone(); }
    }
}
