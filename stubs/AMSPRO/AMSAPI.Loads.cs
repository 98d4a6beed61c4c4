// Stand-in for the host program's API (namespace AMSPRO): load patterns, joint forces, frame
// uniform loads and load combinations of the stand-in host. It is not the host program.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AMSPRO
{
    public partial class AMSAPI : IAMSLoadsApi, IAMSLoadsApi2, IAMSLoadsApi3
    {
        /// <summary>The pattern of that name (1-based), created when missing; an existing one takes the new type and self-weight multiplier.</summary>
        public int EnsureLoadPattern(string name, string type, double selfWeightMultiplier)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A load pattern needs a name.", nameof(name));
            int at = model.Patterns.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (at < 0)
            {
                model.Patterns.Add(new ModelPattern { Name = name });
                at = model.Patterns.Count - 1;
            }
            model.Patterns[at].Type = type ?? "";
            model.Patterns[at].SelfWeight = selfWeightMultiplier;
            Changed();
            return at + 1;
        }

        private void CheckPattern(int pattern)
        {
            if (pattern < 1 || pattern > model.Patterns.Count) throw new ArgumentOutOfRangeException(nameof(pattern), "Load pattern " + pattern + " does not exist.");
        }

        /// <summary>Replaces the joint's forces (N) and moments (N·m) in the pattern; all zero removes them.</summary>
        public void SetJointForces(int joint, int pattern, double fx, double fy, double fz, double mx, double my, double mz)
        {
            var j = Joint(joint);
            CheckPattern(pattern);
            var f = new[] { fx, fy, fz, mx, my, mz };
            if (f.All(v => v == 0)) j.Forces.Remove(pattern);
            else j.Forces[pattern] = f;
            Changed();
        }

        /// <summary>False when the joint carries no forces in the pattern.</summary>
        public bool TryGetJointForces(int joint, int pattern, ref JointForcesInfo forces)
        {
            double[] f;
            if (joint < 1 || joint > model.Joints.Count || !model.Joints[joint - 1].Forces.TryGetValue(pattern, out f)) return false;
            forces = new JointForcesInfo { Fx = f[0], Fy = f[1], Fz = f[2], Mx = f[3], My = f[4], Mz = f[5] };
            return true;
        }

        /// <summary>Adds a uniform load (N/m, positive in the direction, i.e. downward) to what the frame carries in the pattern.</summary>
        public void AddFrameUniformLoad(int frame, int pattern, double value, ShellLoadDirectionKind direction)
        {
            var f = Frame(frame);
            CheckPattern(pattern);
            double now;
            f.UniformLoads.TryGetValue(pattern, out now);
            f.UniformLoads[pattern] = now + value;
            Changed();
        }

        /// <summary>Removes the frame's uniform load in the pattern; returns how many loads were cleared (0 or 1).</summary>
        public int ClearFrameLoads(int frame, int pattern)
        {
            if (!Frame(frame).UniformLoads.Remove(pattern)) return 0;
            Changed();
            return 1;
        }

        /// <summary>
        /// The combination of that name (1-based index), created or given the new factors. Each factor
        /// names a load pattern or another combination; 0 (nothing written) when a name is unknown.
        /// </summary>
        public int EnsureLoadCombination(string name, string type, IList<LoadFactorInfo> factors)
        {
            if (string.IsNullOrWhiteSpace(name) || factors == null) return 0;
            Func<string, string, bool> same = (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            foreach (var f in factors)
                if (f == null || same(f.Name, name) || !model.Patterns.Any(p => same(p.Name, f.Name)) && !model.Combinations.Any(c => same(c.Name, f.Name)))
                    return 0;
            int at = model.Combinations.FindIndex(c => same(c.Name, name));
            if (at < 0)
            {
                model.Combinations.Add(new ModelCombination { Name = name });
                at = model.Combinations.Count - 1;
            }
            model.Combinations[at].Type = type ?? "";
            model.Combinations[at].Factors = factors.Select(f => new KeyValuePair<string, double>(f.Name, f.Scale)).ToList();
            Changed();
            return at + 1;
        }
    }
}
