using System;
using DRADEREX.AddIns.Tower.Ams;

namespace DRADEREX.AddIns.Tower.Ui
{
    /// <summary>One scalar row of the wind and ice panel: key, unit, source code and how it is read from and written to the parameters.</summary>
    public sealed class WindIceField
    {
        public string Key, Unit, Source;
        public Func<TowerWindIceParams, double> Get;
        public Action<TowerWindIceParams, double> Set;
    }
}
