/*
 * Plain data holders for member force envelopes, per-group force rows and the report of a force
 * run, including per-combination convergence and iteration counts.
 */
using System.Collections.Generic;

namespace DRADEREX.AddIns.Tower.Draderex
{
    // Largest and smallest axial force of one member over the load cases.
    public sealed class TowerMemberEnvelope
    {
        /// <summary>
        /// Infinite starting values make the first finite Add set both extremes, and keep Has false
        /// until then.
        /// </summary>
        public double Nmax = double.NegativeInfinity;
        public double Nmin = double.PositiveInfinity;
        public string CaseMax = "";
        public string CaseMin = "";

        public bool Has { get { return !double.IsInfinity(Nmax); } }

        /// <summary>
        /// Strict comparisons keep the earliest case name on ties and ignore NaN forces.
        /// </summary>
        public void Add(double n, string name)
        {
            if (n > Nmax) { Nmax = n; CaseMax = name; }
            if (n < Nmin) { Nmin = n; CaseMin = name; }
        }
    }

    public sealed class TowerForceRow
    {
        public string Group = "";
        public string Role = "";
        public int Count;
        /// <summary>
        /// Starts from the same infinite sentinels as the envelope.
        /// </summary>
        public double Nmax = double.NegativeInfinity;
        public double Nmin = double.PositiveInfinity;
        public string CaseMax = "";
        public string CaseMin = "";
        public int FrameMax;
        public int FrameMin;
    }

    public sealed class TowerTcCombo
    {
        public string Name = "";
        public bool Converged;
        public int Iterations;
        public int Slack;
    }

    public sealed class TowerForcesReport
    {
        public string Status = "";
        public string Message = "";
        public double Seconds;
        public bool Current;
        public bool TcStale;
        public bool TcUsed;
        public int SlackFrames;
        public readonly List<string> Outputs = new List<string>();
        public readonly List<TowerForceRow> Rows = new List<TowerForceRow>();
        public readonly List<TowerTcCombo> TcCombos = new List<TowerTcCombo>();
        public readonly List<string> TcWarnings = new List<string>();
        public readonly List<string> Errors = new List<string>();
    }
}
