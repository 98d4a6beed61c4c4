// Stand-in for the host program's API (namespace AMSPRO): the linear static analysis of the
// stand-in host (3D frames, tension-only frames and cables), its frame forces and its
// tension-only (T/C) results. It is not the host program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AMSPRO
{
    /// <summary>
    /// Units are SI (N, m, rad). Joints, frames, cables, patterns and combinations are numbered from 1;
    /// per-frame and per-cable result arrays are indexed by that number (index 0 unused). Axial forces
    /// and cable tensions are positive in tension. Loads: joint forces, frame uniform gravity loads
    /// (N/m, acting along -Z) and self weight (density · 9.81 · area per metre, times the pattern's
    /// multiplier). Each cable carries its pretension in every case, unfactored, as an initial tension.
    /// Combinations are factored sums of the pattern results; when tension-only frames or cables
    /// exist, every pattern and every combination is solved on its own by switching off the members
    /// in compression until the set of active members no longer changes.
    /// Joints that no active frame or cable reaches are restrained without notice (they carry nothing,
    /// like the crossing joint of an X whose four halves are all switched off), and so are joint rotations that no member resists (joints where every member end is released).
    /// </summary>
    public partial class AMSAPI : IAMSAnalysisApi, IAMSResultsApi2, IAMSFrameNonlinearApi
    {
        private const double Gravity = 9.81;
        /// <summary>A cable whose section name is not a section of the model is a steel rope of this modulus (Pa), area (m²) and density (kg/m³).</summary>
        private const double RopeE = 1.6e11, RopeArea = 1e-4, RopeDensity = 7850;
        private const int TcMaxIterations = 20;
        private static readonly string[] DofNames = { "UX", "UY", "UZ", "RX", "RY", "RZ" };

        private int modelVersion;
        private AnalysisResults results;

        partial void OnModelChanged() { modelVersion++; }

        /// <summary>Counts the model's changes; results (and designs) computed at another count are stale.</summary>
        internal int ModelVersion => modelVersion;

        public bool IsAnalysisCurrent => results != null && results.Version == modelVersion;

        /// <summary>Results of one load pattern or combination.</summary>
        internal sealed class CaseResult
        {
            public string Name;
            public bool IsCombination;
            /// <summary>Solved on its own by the tension-only iteration rather than as a factored sum.</summary>
            public bool Iterated;
            public bool Converged = true;
            public int Iterations = 1;
            /// <summary>Joint displacements and rotations (m, rad), six per joint: joint k from 6(k-1), in UX..RZ order.</summary>
            public double[] Displacements;
            /// <summary>Support reactions (N, N·m), laid out like Displacements; zero at joints without support.</summary>
            public double[] Reactions;
            /// <summary>Axial force at ends I and J per frame (N, tension positive); zero for a switched-off frame.</summary>
            public double[] AxialI, AxialJ;
            /// <summary>Per frame: false for a tension-only frame switched off in compression.</summary>
            public bool[] Active;
            /// <summary>Tension at ends I and J per cable (N; zero when slack) and whether the cable is taut.</summary>
            public double[] CableI, CableJ;
            public bool[] CableTaut;
            public List<string> Warnings = new List<string>();
        }

        private sealed class AnalysisResults
        {
            public int Version;
            public readonly List<CaseResult> Cases = new List<CaseResult>();
            public readonly List<string> Warnings = new List<string>();
        }

        /// <summary>Current results of the pattern (combination = false) or combination of that name; null when there are none.</summary>
        internal CaseResult AnalysisCase(string name, bool combination)
            => IsAnalysisCurrent ? results.Cases.FirstOrDefault(c => c.IsCombination == combination && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) : null;

        /// <summary>Cable tensions of one case from the current results, for the cable API; null when there are none.</summary>
        internal CableCaseResult CableResult(string caseName, bool combination)
        {
            var c = AnalysisCase(caseName, combination);
            if (c == null) return null;
            return new CableCaseResult
            {
                TI = (double[])c.CableI.Clone(), TJ = (double[])c.CableJ.Clone(),
                State = c.CableTaut.Select(t => t ? CableState.Taut : CableState.Slack).ToArray(),
                Converged = c.Converged, Iterations = c.Iterations, Warnings = c.Warnings.ToList(),
            };
        }

        // ----- IAMSAnalysisApi -----

        public AnalysisRunResult RunAnalysis(object options, CancellationToken token)
        {
            var watch = Stopwatch.StartNew();
            var run = new AnalysisRunResult { Status = AnalysisRunStatus.Completed };
            results = null;
            try
            {
                var r = Analyse(token);
                results = r;
                run.Message = "Analysed " + model.Patterns.Count + " load patterns and " + model.Combinations.Count + " combinations"
                    + (r.Warnings.Count > 0 ? "; " + r.Warnings.Count + " warnings, the first: " + r.Warnings[0] : ".");
            }
            catch (InvalidOperationException e) { run.Status = AnalysisRunStatus.Failed; run.Message = e.Message; }
            catch (OperationCanceledException) { run.Status = AnalysisRunStatus.Cancelled; run.Message = "The analysis was cancelled."; }
            run.ElapsedSeconds = watch.Elapsed.TotalSeconds;
            run.ResultsCurrent = IsAnalysisCurrent;
            return run;
        }

        // ----- IAMSResultsApi2 -----

        public IReadOnlyList<OutputItemInfo> GetOutputItems()
            => model.Patterns.Select(p => new OutputItemInfo { Name = p.Name })
                .Concat(model.Combinations.Select(c => new OutputItemInfo { Name = c.Name, IsCombination = true })).ToList();

        /// <summary>The axial force (N, tension positive) at end I (station 0) and end J (station 1) of the frame in the output.</summary>
        public bool TryGetFrameForces(int frame, string output, ref IReadOnlyList<FrameForceRange> ranges)
        {
            var c = AnalysisCase(output, false) ?? AnalysisCase(output, true);
            if (c == null || frame < 1 || frame >= c.AxialI.Length) return false;
            ranges = new[] { 0, 1 }.Select(s =>
            {
                double n = s == 0 ? c.AxialI[frame] : c.AxialJ[frame];
                return new FrameForceRange { Station = s, Max = new FrameForces { AxialP = n }, Min = new FrameForces { AxialP = n } };
            }).ToList();
            return true;
        }

        // ----- IAMSFrameNonlinearApi (SetFrameTensionOnly is in AMSAPI.cs) -----

        public bool AreTcResultsStale() => !IsAnalysisCurrent && model.Frames.Any(f => f.TensionOnly);

        public IReadOnlyList<string> GetTcWarnings()
            => AreTcResultsStale() ? new List<string> { "The tension-only results are not current: run the analysis." }
                : IsAnalysisCurrent ? results.Warnings.ToList() : new List<string>();

        /// <summary>Names of the patterns (envelope = false) or combinations (true) solved with tension-only members.</summary>
        public IReadOnlyList<string> GetTcResultCaseNames(bool envelope)
            => IsAnalysisCurrent ? results.Cases.Where(c => c.Iterated && c.IsCombination == envelope).Select(c => c.Name).ToList() : new List<string>();

        /// <summary>Axial is the mean of the two end values (N, tension positive) per frame.</summary>
        public TcCaseResult GetTcCaseResult(string name, bool envelope)
        {
            var c = AnalysisCase(name, envelope);
            if (c == null || !c.Iterated) return null;
            return new TcCaseResult
            {
                Name = c.Name, IsEnvelope = envelope, Converged = c.Converged, Iterations = c.Iterations,
                Axial = c.AxialI.Select((n, k) => (n + c.AxialJ[k]) / 2).ToArray(), Active = (bool[])c.Active.Clone(),
            };
        }

        // ----- the solver -----

        private static InvalidOperationException Failure(string message) => new InvalidOperationException(message);

        /// <summary>A frame or a cable as the solver sees it.</summary>
        private sealed class Member
        {
            public int I, J, Frame, Cable;              // joints from 0; frame or cable number (0 when not)
            public double L, EA, Weight, Pretension;    // m, N, N/m of self weight, N
            public bool TensionOnly;
            public readonly double[] R = new double[9]; // local axes 1, 2, 3 as rows, in global coordinates
            public readonly double[] K = new double[144];  // local stiffness, released end DOFs condensed out
            public readonly double[] Pw = new double[12];  // local end loads of 1 N/m of gravity, condensed likewise
            public readonly double[] Kg = new double[144]; // global stiffness
        }

        /// <summary>Member with local axes: 1 from I to J, 2 in the vertical plane pointing up (+X for a vertical member), 3 = 1 × 2, turned by rotate (degrees) about 1.</summary>
        private Member NewMember(int i, int j, double rotate, string name)
        {
            ModelJoint a = model.Joints[i - 1], b = model.Joints[j - 1];
            var m = new Member { I = i - 1, J = j - 1 };
            double[] e1 = { b.X - a.X, b.Y - a.Y, b.Z - a.Z };
            m.L = Math.Sqrt(e1[0] * e1[0] + e1[1] * e1[1] + e1[2] * e1[2]);
            if (!(m.L > 1e-9)) throw Failure(name + " has zero length.");
            for (int k = 0; k < 3; k++) e1[k] /= m.L;
            double[] e2 = Math.Abs(e1[2]) > 1 - 1e-9 ? new double[] { 1, 0, 0 } : new[] { -e1[2] * e1[0], -e1[2] * e1[1], 1 - e1[2] * e1[2] };
            double n2 = Math.Sqrt(e2[0] * e2[0] + e2[1] * e2[1] + e2[2] * e2[2]);
            for (int k = 0; k < 3; k++) e2[k] /= n2;
            double[] e3 = { e1[1] * e2[2] - e1[2] * e2[1], e1[2] * e2[0] - e1[0] * e2[2], e1[0] * e2[1] - e1[1] * e2[0] };
            double c = Math.Cos(rotate * Math.PI / 180), s = Math.Sin(rotate * Math.PI / 180);
            for (int k = 0; k < 3; k++)
            {
                m.R[k] = e1[k];
                m.R[3 + k] = c * e2[k] + s * e3[k];
                m.R[6 + k] = -s * e2[k] + c * e3[k];
            }
            return m;
        }

        /// <summary>Local stiffness (DOFs u1 u2 u3 r1 r2 r3 at I, then at J) and gravity end loads; a truss member has no bending and no end moments.</summary>
        private static void Fill(Member m, double ea, double gj, double ei22, double ei33, bool truss)
        {
            double L = m.L;
            Action<int, int, double> set = (a, b, v) => { m.K[a * 12 + b] += v; if (a != b) m.K[b * 12 + a] += v; };
            Action<int, int, int, int, double, double> bend = (t1, r1, t2, r2, ei, sign) =>
            {
                double c = ei / (L * L * L);
                set(t1, t1, 12 * c); set(t2, t2, 12 * c); set(t1, t2, -12 * c);
                set(r1, r1, 4 * c * L * L); set(r2, r2, 4 * c * L * L); set(r1, r2, 2 * c * L * L);
                set(t1, r1, sign * 6 * c * L); set(t1, r2, sign * 6 * c * L); set(t2, r1, -sign * 6 * c * L); set(t2, r2, -sign * 6 * c * L);
            };
            set(0, 0, ea / L); set(6, 6, ea / L); set(0, 6, -ea / L);
            set(3, 3, gj / L); set(9, 9, gj / L); set(3, 9, -gj / L);
            bend(1, 5, 7, 11, ei33, 1);
            bend(2, 4, 8, 10, ei22, -1);
            // 1 N/m along -Z in local components, lumped as for a beam fixed at both ends
            double q1 = -m.R[2], q2 = -m.R[5], q3 = -m.R[8];
            m.Pw[0] = m.Pw[6] = q1 * L / 2; m.Pw[1] = m.Pw[7] = q2 * L / 2; m.Pw[2] = m.Pw[8] = q3 * L / 2;
            if (truss) return;
            m.Pw[5] = q2 * L * L / 12; m.Pw[11] = -m.Pw[5];
            m.Pw[4] = -q3 * L * L / 12; m.Pw[10] = -m.Pw[4];
        }

        /// <summary>Static condensation of one released local DOF out of the stiffness and the end loads.</summary>
        private static void Release(Member m, int d)
        {
            double piv = m.K[d * 12 + d];
            if (piv > 1e-12 * Enumerable.Range(0, 12).Max(k => m.K[k * 13]))
                for (int i = 0; i < 12; i++)
                {
                    if (i == d) continue;
                    double f = m.K[i * 12 + d] / piv;
                    for (int j = 0; j < 12; j++) m.K[i * 12 + j] -= f * m.K[d * 12 + j];
                    m.Pw[i] -= f * m.Pw[d];
                }
            for (int k = 0; k < 12; k++) m.K[d * 12 + k] = m.K[k * 12 + d] = 0;
            m.Pw[d] = 0;
        }

        /// <summary>Local (toLocal) or global components of a 12-vector of a member, block by block.</summary>
        private static double[] Turn(Member m, double[] v, bool toLocal)
        {
            var r = new double[12];
            for (int b = 0; b < 12; b += 3)
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        r[b + i] += (toLocal ? m.R[i * 3 + j] : m.R[j * 3 + i]) * v[b + j];
            return r;
        }

        private List<Member> BuildMembers()
        {
            var list = new List<Member>();
            for (int k = 1; k <= model.Frames.Count; k++)
            {
                var f = model.Frames[k - 1];
                if (!SectionExists(f.Section)) throw Failure("Frame " + k + " has no section.");
                var s = model.Sections[f.Section - 1];
                if (s.Material < 1 || s.Material > model.Materials.Count) throw Failure("Section " + s.Name + " has no material.");
                var mat = model.Materials[s.Material - 1];
                var p = Properties(s);
                var m = NewMember(f.I, f.J, f.Rotate, "Frame " + k);
                m.Frame = k; m.TensionOnly = f.TensionOnly; m.EA = mat.E * p.Area; m.Weight = mat.Density * Gravity * p.Area;
                Fill(m, m.EA, mat.E / (2 * (1 + mat.Nu)) * p.J, mat.E * p.I22, mat.E * p.I33, false);
                for (int d = 0; d < 12; d++)
                    if (d < 6 ? f.ReleaseI[d] : f.ReleaseJ[d - 6]) Release(m, d);
                list.Add(m);
            }
            for (int k = 1; k <= model.Cables.Count; k++)
            {
                // EA and weight from the section named by the cable's definition (E and density of its
                // material), else from the default rope.
                var c = model.Cables[k - 1];
                var def = c.Definition >= 1 && c.Definition <= model.CableDefinitions.Count ? model.CableDefinitions[c.Definition - 1] : null;
                int sec = def == null ? 0 : FindSection(def.Name);
                var mat = sec > 0 && model.Sections[sec - 1].Material >= 1 && model.Sections[sec - 1].Material <= model.Materials.Count
                    ? model.Materials[model.Sections[sec - 1].Material - 1] : null;
                double area = sec > 0 ? Properties(model.Sections[sec - 1]).Area : RopeArea;
                var m = NewMember(c.I, c.J, 0, "Cable " + k);
                m.Cable = k; m.TensionOnly = true; m.Pretension = c.Pretension;
                m.EA = (mat?.E ?? RopeE) * area; m.Weight = (mat?.Density ?? RopeDensity) * Gravity * area;
                Fill(m, m.EA, 0, 0, 0, true);
                list.Add(m);
            }
            foreach (var m in list)
                for (int q = 0; q < 12; q++)
                {
                    var e = new double[12];
                    e[q] = 1;
                    var col = Turn(m, Mul(m.K, Turn(m, e, true)), false);
                    for (int p = 0; p < 12; p++) m.Kg[p * 12 + q] = col[p];
                }
            return list;
        }

        /// <summary>One analysis: its members, which joints they reach, the joints by height, and the factorized stiffness per set of active members.</summary>
        private sealed class Run
        {
            public List<Member> Members;
            public bool[] Live;
            public int[] Order;
            public bool Iterate;
            public readonly Dictionary<string, Factor> Cache = new Dictionary<string, Factor>();
        }

        /// <summary>The stiffness of one set of active members, factorized by a skyline Cholesky (K = UᵀU, U kept by columns).</summary>
        private sealed class Factor
        {
            public int[] Eq;            // equation of each joint DOF (6 per joint), -1 when restrained
            public int[] First, Start;  // first row and storage start of each column
            public double[] U;
            public string Error;        // why the structure is a mechanism, or null
            public bool[] Live;         // joints that an active member reaches
        }

        private static int Dof(Member m, int d) => d < 6 ? 6 * m.I + d : 6 * m.J + d - 6;

        private Factor Factorize(Run run, bool[] active)
        {
            string key = new string(active.Select(a => a ? '1' : '0').ToArray());
            Factor f;
            if (run.Cache.TryGetValue(key, out f)) return f;
            int nj = model.Joints.Count, n = 0;
            var live = new bool[nj];
            f = run.Cache[key] = new Factor { Eq = new int[6 * nj], Live = live };
            var dofOf = new List<int>();
            for (int k = 0; k < run.Members.Count; k++)
                if (active[k]) live[run.Members[k].I] = live[run.Members[k].J] = true;
            foreach (int j in run.Order)
            {
                var sup = model.Joints[j].Support;
                for (int d = 0; d < 6; d++)
                {
                    bool held = !live[j] || sup == SupportType.Fixed || sup == SupportType.Pinned && d < 3;
                    f.Eq[6 * j + d] = held ? -1 : n++;
                    if (!held) dofOf.Add(6 * j + d);
                }
            }
            // skyline: the first row of each column, from the joints and the active members
            var first = Enumerable.Range(0, n).ToArray();
            Action<IEnumerable<int>> couple = dofs =>
            {
                var eqs = dofs.Select(d => f.Eq[d]).Where(e => e >= 0).ToList();
                if (eqs.Count == 0) return;
                int lo = eqs.Min();
                foreach (int e in eqs) first[e] = Math.Min(first[e], lo);
            };
            for (int j = 0; j < nj; j++) couple(Enumerable.Range(6 * j, 6));
            for (int k = 0; k < run.Members.Count; k++)
                if (active[k]) couple(Enumerable.Range(0, 12).Select(d => Dof(run.Members[k], d)));
            var start = new int[n + 1];
            for (int e = 0; e < n; e++) start[e + 1] = start[e] + e - first[e] + 1;
            var u = new double[start[n]];
            Func<int, int, int> at = (i, e) => start[e] + i - first[e];
            for (int k = 0; k < run.Members.Count; k++)
            {
                if (!active[k]) continue;
                var m = run.Members[k];
                for (int a = 0; a < 12; a++)
                    for (int b = 0; b < 12; b++)
                    {
                        int ea = f.Eq[Dof(m, a)], eb = f.Eq[Dof(m, b)];
                        if (ea >= 0 && ea <= eb) u[at(ea, eb)] += m.Kg[a * 12 + b];
                    }
            }
            // A joint rotation that no member resists (K v = 0 for it, as K is positive semi-definite)
            // is decoupled from every other DOF: hold it with a spring across the null directions of
            // the joint's rotation block.
            double scale = dofOf.Where(d => d % 6 >= 3).Select(d => u[at(f.Eq[d], f.Eq[d])]).DefaultIfEmpty(0).Max();
            if (!(scale > 0)) scale = 1;
            for (int j = 0; j < nj; j++)
            {
                int e0 = f.Eq[6 * j + 3];
                if (e0 < 0) continue;
                var basis = new List<double[]>();
                for (int c = 0; c < 3; c++)
                {
                    var v = Enumerable.Range(0, 3).Select(r => u[at(e0 + Math.Min(r, c), e0 + Math.Max(r, c))]).ToArray();
                    foreach (var b in basis)
                    {
                        double dot = v[0] * b[0] + v[1] * b[1] + v[2] * b[2];
                        for (int r = 0; r < 3; r++) v[r] -= dot * b[r];
                    }
                    double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
                    if (len > 1e-9 * scale) basis.Add(v.Select(x => x / len).ToArray());
                }
                if (basis.Count < 3)
                    for (int r = 0; r < 3; r++)
                        for (int c = r; c < 3; c++)
                            u[at(e0 + r, e0 + c)] += scale * ((r == c ? 1 : 0) - basis.Sum(b => b[r] * b[c]));
            }
            for (int e = 0; e < n; e++)
            {
                int se = start[e] - first[e];
                for (int i = first[e]; i < e; i++)
                {
                    int si = start[i] - first[i];
                    double s = u[se + i];
                    for (int k = Math.Max(first[i], first[e]); k < i; k++) s -= u[si + k] * u[se + k];
                    u[se + i] = s / u[si + i];
                }
                double d = u[se + e], d0 = d;
                for (int k = first[e]; k < e; k++) d -= u[se + k] * u[se + k];
                if (!(d > 1e-12 * d0))
                {
                    f.Error = "The structure is a mechanism (unstable) at joint " + (dofOf[e] / 6 + 1) + ", " + DofNames[dofOf[e] % 6] + ".";
                    return f;
                }
                u[se + e] = Math.Sqrt(d);
            }
            f.First = first; f.Start = start; f.U = u;
            return f;
        }

        /// <summary>Displacements (6 per joint) under the loads (6 per joint); restrained DOFs stay 0.</summary>
        private static double[] Solve(Factor f, double[] load)
        {
            int n = f.First.Length;
            var y = new double[n];
            for (int d = 0; d < load.Length; d++) if (f.Eq[d] >= 0) y[f.Eq[d]] = load[d];
            for (int e = 0; e < n; e++)
            {
                int se = f.Start[e] - f.First[e];
                double s = y[e];
                for (int k = f.First[e]; k < e; k++) s -= f.U[se + k] * y[k];
                y[e] = s / f.U[se + e];
            }
            for (int e = n - 1; e >= 0; e--)
            {
                int se = f.Start[e] - f.First[e];
                y[e] /= f.U[se + e];
                for (int k = f.First[e]; k < e; k++) y[k] -= f.U[se + k] * y[e];
            }
            var x = new double[load.Length];
            for (int d = 0; d < x.Length; d++) if (f.Eq[d] >= 0) x[d] = y[f.Eq[d]];
            return x;
        }

        /// <summary>
        /// One linear solve of a case (joint loads, 6 per joint; gravity N/m per member) with the active
        /// members into r. A switched-off member passes its weight to its end joints. Returns each
        /// member's axial force from its elongation (N, the mean of its end values when active).
        /// </summary>
        private double[] Evaluate(Run run, Factor f, bool[] active, double[] jointLoad, double[] w, CaseResult r)
        {
            var members = run.Members;
            var load = (double[])jointLoad.Clone();
            var pe = new double[members.Count][];
            for (int k = 0; k < members.Count; k++)
            {
                var m = members[k];
                if (!active[k]) { load[6 * m.I + 2] -= w[k] * m.L / 2; load[6 * m.J + 2] -= w[k] * m.L / 2; continue; }
                var p = pe[k] = m.Pw.Select(v => v * w[k]).ToArray();
                // the pretension acts like a lack of fit: the member pulls its ends together
                p[0] += m.Pretension; p[6] -= m.Pretension;
                var g = Turn(m, p, false);
                for (int d = 0; d < 12; d++) load[Dof(m, d)] += g[d];
            }
            var u = Solve(f, load);
            // An unsupported joint that only switched-off members reach moves with the mean of their far ends, so
            // their elongation, and whether they pull again, is judged from where the joint would be.
            var sum = new double[u.Length];
            var count = new int[model.Joints.Count];
            foreach (var m in members)
                foreach (var e in new[] { new[] { m.I, m.J }, new[] { m.J, m.I } })
                    if (!f.Live[e[0]] && f.Live[e[1]] && model.Joints[e[0]].Support == SupportType.None)
                    {
                        count[e[0]]++;
                        for (int d = 0; d < 3; d++) sum[6 * e[0] + d] += u[6 * e[1] + d];
                    }
            for (int j = 0; j < count.Length; j++)
                for (int d = 0; d < 3 && count[j] > 0; d++) u[6 * j + d] = sum[6 * j + d] / count[j];
            var inner = new double[load.Length];
            var trial = new double[members.Count];
            r.Displacements = u;
            r.Reactions = new double[load.Length];
            r.AxialI = new double[model.Frames.Count + 1]; r.AxialJ = new double[model.Frames.Count + 1]; r.Active = new bool[model.Frames.Count + 1];
            r.CableI = new double[model.Cables.Count + 1]; r.CableJ = new double[model.Cables.Count + 1]; r.CableTaut = new bool[model.Cables.Count + 1];
            for (int k = 0; k < members.Count; k++)
            {
                var m = members[k];
                var ue = Enumerable.Range(0, 12).Select(d => u[Dof(m, d)]).ToArray();
                var ul = Turn(m, ue, true);
                trial[k] = m.Pretension + m.EA / m.L * (ul[6] - ul[0]);
                double ni = 0, nj = 0;
                if (active[k])
                {
                    // end forces on the member: K u - p; tension pulls end I back along -1 and end J along +1
                    var fl = Mul(m.K, ul);
                    ni = pe[k][0] - fl[0];
                    nj = fl[6] - pe[k][6];
                    var fg = Mul(m.Kg, ue);
                    for (int d = 0; d < 12; d++) inner[Dof(m, d)] += fg[d];
                }
                if (m.Frame > 0) { r.AxialI[m.Frame] = ni; r.AxialJ[m.Frame] = nj; r.Active[m.Frame] = active[k]; }
                else { r.CableI[m.Cable] = ni; r.CableJ[m.Cable] = nj; r.CableTaut[m.Cable] = active[k]; }
            }
            for (int j = 0; j < model.Joints.Count; j++)
                if (model.Joints[j].Support != SupportType.None)
                    for (int d = 6 * j; d < 6 * j + 6; d++) r.Reactions[d] = inner[d] - load[d];
            return trial;
        }

        /// <summary>
        /// Solves one pattern or combination; with tension-only members, repeats the solve with the members
        /// in compression switched off (and slack ones whose ends move apart switched on again) until the
        /// set holds; a member once switched off changes only past 1 % of the largest force in the active
        /// members. When the next set is a mechanism or the count runs out, the case keeps the last
        /// solve, is not converged and says why in its warnings.
        /// </summary>
        private CaseResult SolveCase(Run run, string name, bool combination, double[] jointLoad, double[] w)
        {
            var r = new CaseResult { Name = name, IsCombination = combination, Iterated = run.Iterate };
            var active = Enumerable.Repeat(true, run.Members.Count).ToArray();
            var wasOff = new bool[active.Length];
            var f = Factorize(run, active);
            for (int it = 1; ; it++)
            {
                var trial = Evaluate(run, f, active, jointLoad, w, r);
                r.Iterations = it;
                if (!run.Iterate) return r;
                double tol = 1e-6 + 1e-9 * trial.Select(Math.Abs).DefaultIfEmpty(0).Max();
                // A member switched off before is switched on, or off again, only past 1 % of the largest force in
                // the active members, so one that carries next to nothing either way does not flip at every step.
                double band = tol + 0.01 * trial.Where((t, k) => active[k]).Select(Math.Abs).DefaultIfEmpty(0).Max();
                var next = run.Members.Select((m, k) => !m.TensionOnly || trial[k] > (active[k] ? -1 : 1) * (wasOff[k] ? band : tol)).ToArray();
                if (next.SequenceEqual(active)) return r;
                if (it == TcMaxIterations)
                {
                    r.Converged = false;
                    r.Warnings.Add(name + ": the tension-only iteration did not converge in " + it + " iterations.");
                    return r;
                }
                var nf = Factorize(run, next);
                if (nf.Error != null)
                {
                    r.Converged = false;
                    r.Warnings.Add(name + ": with " + next.Count(a => !a) + " tension-only members switched off in compression, " + char.ToLowerInvariant(nf.Error[0]) + nf.Error.Substring(1));
                    return r;
                }
                active = next;
                for (int k = 0; k < next.Length; k++) wasOff[k] |= !next[k];
                f = nf;
            }
        }

        /// <summary>Adds the pattern factors of a pattern or combination name, combinations expanded.</summary>
        private void Expand(string name, double scale, double[] factors, int depth)
        {
            int p = model.Patterns.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (p >= 0) { factors[p] += scale; return; }
            var c = model.Combinations.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (c == null || depth > model.Combinations.Count) return;
            foreach (var kv in c.Factors) Expand(kv.Key, scale * kv.Value, factors, depth + 1);
        }

        private static double[] Sum(IList<double[]> parts, double[] factors)
        {
            var r = new double[parts[0].Length];
            for (int p = 0; p < parts.Count; p++)
                if (factors[p] != 0)
                    for (int i = 0; i < r.Length; i++) r[i] += factors[p] * parts[p][i];
            return r;
        }

        private AnalysisResults Analyse(CancellationToken token)
        {
            var members = BuildMembers();
            int nj = model.Joints.Count, np = model.Patterns.Count;
            if (members.Count == 0) throw Failure("The model has no frames or cables to analyse.");
            var run = new Run { Members = members, Live = new bool[nj], Iterate = members.Any(m => m.TensionOnly) };
            foreach (var m in members) run.Live[m.I] = run.Live[m.J] = true;
            if (!Enumerable.Range(0, nj).Any(j => run.Live[j] && model.Joints[j].Support != SupportType.None))
                throw Failure("The model has no supports: the structure is a mechanism.");
            run.Order = Enumerable.Range(0, nj).OrderBy(j => model.Joints[j].Z).ThenBy(j => j).ToArray();
            var all = Factorize(run, Enumerable.Repeat(true, members.Count).ToArray());
            if (all.Error != null) throw Failure(all.Error);

            var res = new AnalysisResults { Version = modelVersion };
            var jointLoads = new double[np][];
            var memberLoads = new double[np][];
            for (int p = 0; p < np; p++)
            {
                token.ThrowIfCancellationRequested();
                jointLoads[p] = new double[6 * nj];
                for (int j = 0; j < nj; j++)
                {
                    double[] f;
                    if (model.Joints[j].Forces.TryGetValue(p + 1, out f)) Array.Copy(f, 0, jointLoads[p], 6 * j, 6);
                }
                memberLoads[p] = members.Select(m =>
                {
                    double q = 0;
                    if (m.Frame > 0) model.Frames[m.Frame - 1].UniformLoads.TryGetValue(p + 1, out q);
                    return q + model.Patterns[p].SelfWeight * m.Weight;
                }).ToArray();
                res.Cases.Add(SolveCase(run, model.Patterns[p].Name, false, jointLoads[p], memberLoads[p]));
            }
            foreach (var c in model.Combinations)
            {
                token.ThrowIfCancellationRequested();
                var factors = new double[np];
                Expand(c.Name, 1, factors, 0);
                if (run.Iterate || np == 0)
                {
                    res.Cases.Add(SolveCase(run, c.Name, true, np == 0 ? new double[6 * nj] : Sum(jointLoads, factors), np == 0 ? new double[members.Count] : Sum(memberLoads, factors)));
                    continue;
                }
                var pats = res.Cases.Take(np).ToList();
                res.Cases.Add(new CaseResult
                {
                    Name = c.Name, IsCombination = true,
                    Displacements = Sum(pats.Select(x => x.Displacements).ToList(), factors),
                    Reactions = Sum(pats.Select(x => x.Reactions).ToList(), factors),
                    AxialI = Sum(pats.Select(x => x.AxialI).ToList(), factors),
                    AxialJ = Sum(pats.Select(x => x.AxialJ).ToList(), factors),
                    Active = pats[0].Active, CableI = pats[0].CableI, CableJ = pats[0].CableJ, CableTaut = pats[0].CableTaut,
                });
            }
            res.Warnings.AddRange(res.Cases.SelectMany(x => x.Warnings));
            return res;
        }

        private static double[] Mul(double[] k, double[] v)
        {
            var r = new double[12];
            for (int i = 0; i < 12; i++)
                for (int j = 0; j < 12; j++) r[i] += k[i * 12 + j] * v[j];
            return r;
        }
    }
}
