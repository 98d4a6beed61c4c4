using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Optional AMS surfaces (loads, analysis, tension-only T/C). Probed and
    /// optional — a missing interface degrades, never crashes.
    /// </summary>
    public static class TowerAms219Probe
    {
        /// <summary>
        /// Every probe uses this one check. A host lacking an interface reports the feature
        /// unavailable instead of failing on a later cast.
        /// </summary>
        private static bool Has(IAMSApi api, string name) { return TowerAms215Probe.Implements(api, name); }

        /// <summary>The load-writing surface the loads writer needs (loads + tags; clearing is V3-gated).</summary>
        public static bool Loads(IAMSApi api) { return Has(api, "IAMSLoadsApi") && Has(api, "IAMSLoadsApi2") && Has(api, "IAMSTagsApi"); }

        /// <summary>V3 — frame-member-load clearing (ClearFrameLoads). Gates REPLACE cleanliness.</summary>
        public static bool ClearFrameLoads(IAMSApi api) { return Has(api, "IAMSLoadsApi3"); }

        /// <summary>Solve + force read.</summary>
        public static bool Analysis(IAMSApi api) { return Has(api, "IAMSAnalysisApi") && Has(api, "IAMSResultsApi2"); }

        /// <summary>Tension-only T/C.</summary>
        public static bool TensionOnly(IAMSApi api) { return Has(api, "IAMSFrameNonlinearApi"); }
    }
}
