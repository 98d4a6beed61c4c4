using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>
    /// Ngữ cảnh Tower (đi qua Api sang mọi View khi chuyển tab).
    /// </summary>
    public sealed class TowerDesignSession
    {
        public IAMSApi Api;
        public string TowerId;
        /// <summary>
        /// These feature flags start false until something sets them.
        /// </summary>
        public bool DesignAvailable;
        public bool FilterAvailable;
        public bool AnalysisAvailable;
        public bool ExtrasAvailable;
        public bool TagsAvailable;
        /// <summary>
        /// Created up front so every view can read or edit the settings without a null check;
        /// replacing the object changes them for all views sharing this session.
        /// </summary>
        public TowerDesignParams Params = new TowerDesignParams();
        /// <summary>
        /// Default design code, used unless changed.
        /// </summary>
        public string WantedCode = TowerDesignCode.Sp16;

        /// <summary>Last Write mark/subs report on this tower (Models tab read).</summary>
        public TowerDesignReport LastReport;

        /// <summary>Last preview from Optimize — Apply only when this is non-null.</summary>
        public TowerOptimizeOutcome LastPreview;

        /// <summary>Derived connection design — Apply writes plates/pins/bolts only when non-null.</summary>
        public TowerConnPreview LastConn;

        // One-click pipeline state — survives tab navigation on the same session
        public bool StartOneClick;
        public TowerLoadPlan LoadPlan;
        public TowerOneClickResult LastOneClick;
        public TowerOneClickPlan LastOnePlan;
    }
}
