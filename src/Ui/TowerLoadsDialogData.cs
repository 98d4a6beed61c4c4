/*
 * Holds the state a tower loads dialog works with: the load input, the tower geometry, the group
 * names, availability flags for later steps, the last previewed plan and a width lookup by
 * integer. Groups starts as an empty list.
 */
using System;
using System.Collections.Generic;
using DRADEREX.AddIns.Tower.Ams;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ui
{
    public sealed class TowerLoadsDialogData
    {
        public TowerLoadInput                Input;
        public TowerGeometry                 Geometry;
        public List<string>                  Groups = new List<string>();
        public string                        GroupPrefix;
        public string                        TowerId;
        public bool                          TcAvailable;
        public bool                          TcEligible;
        public bool                          AnalysisAvailable;
        public bool                          MemberLoadsAvailable;
        public TowerLoadPlan                 Previewed;
        /// <summary>
        /// Maps an integer to a wind/ice width; the field stays null unless a caller assigns it.
        /// </summary>
        public Func<int, WindIceWidth>       Width;
    }
}
