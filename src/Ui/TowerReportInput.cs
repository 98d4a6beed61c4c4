/*
 * Holds results that have already been computed (design, loads, one-click run, cable check) plus
 * tower id and version as input for a report; When defaults to creation time.
 */
using System;
using DRADEREX.AddIns.Tower.Ams;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>ETTEVALMISTATUD SISEND aruandele — kõik käitused on juba tehtud.</summary>
    public sealed class TowerReportInput
    {
        public TowerDesignReport Design;
        public TowerLoadPlan Loads;
        public TowerOneClickResult OneClick;
        public TowerCableCheckResult Cables;
        public string TowerId = "";
        public string Version = "";
        public DateTime When = DateTime.Now;
    }
}
