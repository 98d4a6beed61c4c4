// Stand-in for the host program's API (namespace AMSPRO): the data types its calls take and
// return. It is not the host program.
using System;
using System.Collections.Generic;

namespace AMSPRO
{
    public sealed class JointData
    {
        public int Index { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public sealed class FrameData
    {
        public int Index { get; set; }
        public int StartJoint { get; set; }
        public int EndJoint { get; set; }
        public int Section { get; set; }
        public double Length { get; set; }
    }

    /// <summary>One frame to add: end joints, section, rotate angle (degrees) and the offsets of each end (m).</summary>
    public struct FrameRequest
    {
        public int JointI, JointJ, Section;
        public double RotateAngle;
        public double DeltaX1, DeltaY1, DeltaZ1, DeltaX2, DeltaY2, DeltaZ2;

        public FrameRequest(int jointI, int jointJ, int section, double rotateAngle)
        {
            JointI = jointI; JointJ = jointJ; Section = section; RotateAngle = rotateAngle;
            DeltaX1 = DeltaY1 = DeltaZ1 = DeltaX2 = DeltaY2 = DeltaZ2 = 0;
        }
    }

    public sealed class BatchResult
    {
        public int Created, Skipped, Failed;
        public bool Cancelled;
        public List<int> FrameIndices = new List<int>();
        public List<string> Errors = new List<string>();
    }

    public sealed class SectionInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public double Area { get; set; }
    }

    /// <summary>Section dimensions in metres: depth, flange width, flange and web thickness.</summary>
    public struct SectionData
    {
        public double D, BF, TF, TW;
    }

    public struct ProfilePoint
    {
        public double Y, Z;
        public ProfilePoint(double y, double z) { Y = y; Z = z; }
    }

    public sealed class SectionProfileInfo
    {
        public string Name { get; set; }
        public string Designation { get; set; }
        public string TypeName { get; set; }
        public double Depth { get; set; }
        public double Width { get; set; }
        public double Tf { get; set; }
        public double Tw { get; set; }
        public double OuterDiameter { get; set; }
        public IReadOnlyList<ProfilePoint> OuterPolygon { get; set; }
    }

    public sealed class SectionPropertiesInfo
    {
        public double Area { get; set; }
        public double I22 { get; set; }
        public double I33 { get; set; }
        public double J { get; set; }
        public int MaterialIndex { get; set; }
    }

    public sealed class MaterialInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool IsSteel { get; set; }
        public double E { get; set; }
        public double Nu { get; set; }
        public double Density { get; set; }
        public double Fy { get; set; }
        public double Fu { get; set; }
    }

    /// <summary>Section sizes in metres; built by the static factories of each shape family.</summary>
    public sealed class FrameSectionDimensions
    {
        public double Depth { get; private set; }
        public double Width { get; private set; }
        public double Tf { get; private set; }
        public double Tw { get; private set; }

        private FrameSectionDimensions(double depth, double width, double tf, double tw)
        {
            if (!(depth > 0) || width < 0 || tf < 0 || tw < 0) throw new ArgumentException("Section dimensions must be positive.");
            Depth = depth; Width = width; Tf = tf; Tw = tw;
        }

        public static FrameSectionDimensions Angle(double depth, double width, double thickness) => new FrameSectionDimensions(depth, width > 0 ? width : depth, thickness, thickness);
        public static FrameSectionDimensions Flanged(double depth, double width, double tf, double tw) => new FrameSectionDimensions(depth, width, tf, tw);
        public static FrameSectionDimensions Pipe(double diameter, double wall) => new FrameSectionDimensions(diameter, diameter, wall, wall);
        public static FrameSectionDimensions Tube(double depth, double width, double wall) => new FrameSectionDimensions(depth, width, wall, wall);
        public static FrameSectionDimensions Rect(double depth, double width) => new FrameSectionDimensions(depth, width, 0, 0);
        public static FrameSectionDimensions Circle(double diameter) => new FrameSectionDimensions(diameter, diameter, 0, 0);
    }

    public sealed class LibrarySectionInfo
    {
        public string Name { get; set; }
        public string TypeName { get; set; }
        public double Area { get; set; }
        public double Depth { get; set; }
        public double Width { get; set; }
        public double Thickness { get; set; }
    }

    public sealed class SectionEditException : Exception
    {
        public SectionEditException(SectionEditErrorCode code, string message) : base(message) { Code = code; }
        public SectionEditErrorCode Code { get; }
        public string MessageEn => Message;
    }

    public sealed class FrameReleaseCheck
    {
        public bool IsStable { get; set; }
        public string MessageEn { get; set; }
    }

    public sealed class JointForcesInfo
    {
        public double Fx, Fy, Fz, Mx, My, Mz;
    }

    public sealed class LoadFactorInfo
    {
        public string Name { get; set; }
        public double Scale { get; set; }
    }

    public sealed class AnalysisRunResult
    {
        public AnalysisRunStatus Status { get; set; }
        public string Message { get; set; }
        public double ElapsedSeconds { get; set; }
        public bool ResultsCurrent { get; set; }
    }

    public sealed class OutputItemInfo
    {
        public string Name { get; set; }
        public bool IsCombination { get; set; }
    }

    /// <summary>Forces at one station of a frame; AxialP in N, tension positive.</summary>
    public sealed class FrameForces
    {
        public double AxialP { get; set; }
    }

    public sealed class FrameForceRange
    {
        public double Station { get; set; }
        public FrameForces Max { get; set; }
        public FrameForces Min { get; set; }
    }

    /// <summary>Tension-only result of one case; arrays are indexed by frame number (index 0 unused).</summary>
    public sealed class TcCaseResult
    {
        public string Name { get; set; }
        public bool IsEnvelope { get; set; }
        public double[] Axial { get; set; }
        public bool[] Active { get; set; }
        public bool Converged { get; set; }
        public int Iterations { get; set; }
    }

    public sealed class SteelDesignRunInfo
    {
        public bool Ran { get; set; }
        public bool Current { get; set; }
        public string Message { get; set; }
        public string CodeId { get; set; }
    }

    public sealed class SteelMemberDesignInfo
    {
        public string Name { get; set; }
        public string SectionName { get; set; }
        public string Role { get; set; }
        public string Group { get; set; }
        public string Status { get; set; }
        public bool Passed { get; set; }
        public double Ratio { get; set; }
        public string Clause { get; set; }
        public string Combo { get; set; }
        public double AxialP { get; set; }
        public SteelGoverningCheck GoverningCheck { get; set; }
        public string GoverningCombo { get; set; }
        public string Notes { get; set; }
        public bool RuptureChecked { get; set; }
    }

    public sealed class SteelOptimizeRuleInfo
    {
        public string Group { get; set; }
        public string Families { get; set; }
        public string CustomList { get; set; }
        public double MinThickness { get; set; }
        public double MaxDepth { get; set; }
    }

    public sealed class SteelOptimizeOptions
    {
        public double TargetRatio { get; set; } = 1.0;
        public bool SameSectionPerGroup { get; set; }
        public bool WebNotLargerThanChord { get; set; }
        public List<SteelOptimizeRuleInfo> Rules { get; set; }
    }

    public sealed class SteelOptimizeChangeInfo
    {
        public int FrameIndex { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string Group { get; set; }
        public int OldSection { get; set; }
        public int NewSection { get; set; }
        public string OldName { get; set; }
        public string NewName { get; set; }
        public double OldRatio { get; set; }
        public double NewRatio { get; set; }
        public bool WillChange { get; set; }
        public string Note { get; set; }
    }

    public sealed class SteelOptimizeInfo
    {
        public bool Applied { get; set; }
        public bool UndoRecorded { get; set; }
        public int ChangeCount { get; set; }
        public string Message { get; set; }
        public List<SteelOptimizeChangeInfo> Rows { get; set; } = new List<SteelOptimizeChangeInfo>();
    }

    /// <summary>Cable tensions of one case (N) at ends I and J; arrays indexed by cable number (index 0 unused).</summary>
    public sealed class CableCaseResult
    {
        public double[] TI { get; set; }
        public double[] TJ { get; set; }
        public CableState[] State { get; set; }
        public bool Converged { get; set; }
        public int Iterations { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class CableCheckOptions
    {
        public bool IncludePatterns { get; set; } = true;
        public bool RatioForSlackCables { get; set; }
        public List<string> Combinations { get; set; }
    }

    public sealed class CableCheckCaseInfo
    {
        public string Name { get; set; }
        public bool IsCombination { get; set; }
        public bool Checked { get; set; }
        public string Reason { get; set; }
    }

    public sealed class CableCheckRowInfo
    {
        public int Cable { get; set; }
        public int DefinitionIndex { get; set; }
        public double BreakingStrength { get; set; }
        public double SafetyFactor { get; set; }
        public double Allowable { get; set; }
        public double Tmax { get; set; }
        public double Ratio { get; set; }
        public string GoverningCase { get; set; }
        public bool GoverningIsCombination { get; set; }
        public int GoverningEnd { get; set; }
        public CableCheckStatus Status { get; set; }
        public List<string> SlackCases { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class CableCheckResultInfo
    {
        public bool HasResults { get; set; }
        public List<CableCheckCaseInfo> Cases { get; set; } = new List<CableCheckCaseInfo>();
        public List<CableCheckRowInfo> Rows { get; set; } = new List<CableCheckRowInfo>();
    }
}
