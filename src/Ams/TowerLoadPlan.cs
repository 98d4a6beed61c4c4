using System;
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Input of the loads dialog: equipment and manual wind per level (kN, Z in m), line loads
    /// per group (kN/m), combinations text and the wind/ice package.
    /// </summary>
    public sealed class TowerLoadInput
    {
        public string Prefix = "TW_";
        public bool SelfWeight = true;
        public List<TowerLevelLoad> Equipment = new List<TowerLevelLoad>();
        public List<TowerLevelLoad> Wind = new List<TowerLevelLoad>();
        public List<TowerMemberLoad> MemberLoads = new List<TowerMemberLoad>();
        public string CombosText = TowerLoads.DefaultCombosText;
        public TowerWindIceParams WindIce = new TowerWindIceParams();
        public bool RunAnalysis = true;
        public bool TensionOnlyX;
    }

    /// <summary>One row of a level table: height Z (m) and forces (kN); a positive Fz acts downward.</summary>
    public sealed class TowerLevelLoad
    {
        public double Z, Fx, Fy, Fz;
    }

    /// <summary>A uniform gravity load W on every member of a group (kN/m as typed, N/m once in a case).</summary>
    public sealed class TowerMemberLoad
    {
        public string Group;
        public double W;
    }

    /// <summary>A combination: its name and factors as "KEY=f; KEY=f".</summary>
    public sealed class TowerCombo
    {
        public string Name;
        public string Factors;
    }

    /// <summary>
    /// One load case of the plan: forces per geometry node (N), line loads per member or per
    /// group (N/m) and running sums for the preview (kN, kN·m/m for member loads).
    /// </summary>
    public sealed class TowerLoadCase
    {
        public string Key, Name, Type;
        public double SelfWeight;
        public readonly Dictionary<int, double[]> NodeForces = new Dictionary<int, double[]>();
        public readonly Dictionary<int, double> FrameMemberLoads = new Dictionary<int, double>();
        public readonly List<TowerMemberLoad> MemberLoads = new List<TowerMemberLoad>();
        public double SumFx, SumFy, SumFz, SumMember;

        /// <summary>Adds the force to what the node already carries in this case.</summary>
        public void AddNode(int node, double fx, double fy, double fz)
        {
            double[] f;
            if (!NodeForces.TryGetValue(node, out f)) NodeForces[node] = f = new double[3];
            f[0] += fx; f[1] += fy; f[2] += fz;
        }
    }

    /// <summary>What TowerLoads.Build makes of the input: cases, combinations, wind/ice rows and warning codes.</summary>
    public sealed class TowerLoadPlan
    {
        public string Prefix = "TW_";
        public bool HasErrors;
        public readonly List<TowerLoadCase> Cases = new List<TowerLoadCase>();
        public readonly List<TowerCombo> Combos = new List<TowerCombo>();
        public readonly List<WindIcePanelRow> WindIceRows = new List<WindIcePanelRow>();
        public readonly List<string> Warnings = new List<string>();

        /// <summary>The case with that key, or null.</summary>
        public TowerLoadCase Case(string key)
        {
            return Cases.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
