/*
 * Plain holders for a pretension plan, the outcomes of pretension and cable design writes, and a
 * record of which cable API interfaces the host offers. Apart from Ready, Full and Missing, which
 * derive values from their own fields, these types hold no logic.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    // ---------------------------------------------------------------------
    //  TowerPretension: the guys' initial tension and the cable capabilities.
    // ---------------------------------------------------------------------
    public sealed class TowerPretensionPlan
    {
        public bool NoApi, NoTower;
        public string ErrorKey;
        public double TensionKN;
        public int End;
        public readonly List<int> Cables = new List<int>();
        public readonly List<double> CurrentKN = new List<double>();
        public readonly List<char> Modes = new List<char>();
        /// <summary>
        /// Ready also requires at least one cable, so an empty selection is not ready even when
        /// there are no errors.
        /// </summary>
        public bool Ready { get { return !NoApi && !NoTower && ErrorKey == null && Cables.Count > 0; } }
    }

    public sealed class TowerPretensionWrite
    {
        /// <summary>
        /// RolledBack and RollbackError sit apart from Error, so a failed rollback does not replace
        /// the message of the original failure.
        /// </summary>
        public bool Written, UndoSnapshotCreated, RolledBack;
        public string Error, RollbackError;
        public int Count;
    }

    public sealed class TowerCableDesignWrite
    {
        public bool NoApi, NoTower, Written, RolledBack;
        public string ErrorKey, Error;
        public readonly List<int> Definitions = new List<int>();
        public double BreakingKN, SafetyFactor;
        public bool SharedDefinition;
        public int OtherCables;
    }

    // ---------------------------------------------------------------------
    //  Capabilities
    // ---------------------------------------------------------------------
    public sealed class TowerCableCaps
    {
        public bool Cable, Batch, Check, Analysis;
        public bool Full { get { return Cable && Batch && Check && Analysis; } }
        /// <summary>
        /// Missing builds a new list on each read, naming the interface behind each false flag in a
        /// fixed order, and it is empty exactly when Full is true.
        /// </summary>
        public List<string> Missing
        {
            get
            {
                var m = new List<string>();
                if (!Cable) m.Add("IAMSCableApi");
                if (!Batch) m.Add("IAMSCableBatchApi");
                if (!Check) m.Add("IAMSCableCheckApi");
                if (!Analysis) m.Add("IAMSAnalysisApi");
                return m;
            }
        }
    }
}
