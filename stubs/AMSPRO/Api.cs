// Stand-in for the host program's API (namespace AMSPRO): the interfaces the add-in calls,
// with the shapes its call sites and reflection lookups need. It is not the host program.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace AMSPRO
{
    /// <summary>The host object handed to an add-in; optional surfaces are further interfaces of the same object.</summary>
    public interface IAMSApi
    {
        Version ApiVersionInfo { get; }
        AmsLanguage CurrentLanguage { get; }
        event EventHandler<LanguageChangedEventArgs> LanguageChanged;
        void Log(string message, LogLevel level);
        void ShowMessage(string message, string title, MessageBoxIcon icon);
        bool ShowConfirm(string message, string title);
        IProgressScope BeginProgressScope(string title, bool cancellable);
        void RefreshView();

        int JointCount { get; }
        int FrameCount { get; }
        int AddJoint(double x, double y, double z, double tolerance, bool merge);
        int FindJoint(double x, double y, double z, double tolerance);
        bool TryGetJointData(int joint, out JointData data);
        bool TryGetFrameData(int frame, out FrameData data);
        IReadOnlyList<JointData> GetJointList();
        IReadOnlyList<FrameData> GetFrameList();
        BatchResult AddFrames(IList<FrameRequest> requests, CancellationToken token, IProgress<int> progress);
        void SetFrameSection(int frame, int section);
        void SetSupport(int joint, SupportType type);
        IReadOnlyList<SectionInfo> GetSectionList();
        bool SectionExists(int number);
        void CleanModel();
        IAMSTransaction BeginTransaction(string name);
    }

    /// <summary>One undo step; Dispose ends it and keeps what was written.</summary>
    public interface IAMSTransaction : IDisposable
    {
        void Commit();
        bool UndoSnapshotCreated { get; }
    }

    public interface IAMSTransaction2 : IAMSTransaction
    {
        void Rollback();
    }

    public interface IAMSTagsApi
    {
        string GetTag(TaggedElementKind kind, int index, string key);
        void SetTag(TaggedElementKind kind, int index, string key, string value);
        void RemoveTag(TaggedElementKind kind, int index, string key);
        /// <summary>Elements holding the key; a null value matches any value.</summary>
        IReadOnlyList<int> FindByTag(TaggedElementKind kind, string key, string value);
    }

    public interface IAMSModelEditApi2
    {
        /// <summary>Deletes the frames; the remaining frames are renumbered 1..FrameCount. Returns how many were deleted.</summary>
        int DeleteFrames(IList<int> frames);
    }

    public interface IAMSModelingApi
    {
        int EnsureGroup(string name);
        int AddToGroup(int group, IList<int> frames, IList<int> joints);
    }

    public interface IAMSSectionApi
    {
        bool TryGetSectionProfile(int section, out SectionProfileInfo info);
    }

    public interface IAMSSectionApi2
    {
        bool TryGetSectionProperties(int section, out SectionPropertiesInfo props);
    }

    /// <summary>Reached by reflection: GetSectionLibraries, GetMaterials and EnsureMaterial must not be overloaded,
    /// and the four-argument EnsureFrameSection is declared first.</summary>
    public interface IAMSSectionEditApi
    {
        int EnsureFrameSection(string name, FrameSectionShape shape, FrameSectionDimensions dims, int materialId);
        int EnsureFrameSection(string name, FrameSectionShape shape, FrameSectionDimensions dims, int materialId, FrameSectionMirror mirror);
        int ImportSectionFromLibrary(string library, string section);
        int ImportSectionFromLibrary(string library, string section, int material);
        IReadOnlyList<string> GetSectionLibraries();
        IReadOnlyList<MaterialInfo> GetMaterials();
        int EnsureMaterial(string name, double e, double nu, double density, double fy, double fu);
    }

    public interface IAMSSectionLibraryApi
    {
        IReadOnlyList<string> GetLibraryNames();
        IReadOnlyList<string> GetLibrarySectionTypes(string library);
        IReadOnlyList<LibrarySectionInfo> GetLibrarySections(string library, string type);
        int ImportLibrarySection(string library, string name, int material);
    }

    public interface IAMSFrameReleaseApi
    {
        FrameReleaseCheck CheckFrameReleases(int frame, bool[] start, bool[] end);
        void SetFrameReleases(int frame, bool[] start, bool[] end);
    }

    public interface IAMSModelClearApi
    {
        int CableCount { get; }
        int LinkCount { get; }
        int ClearCables();
        int ClearLinks();
    }

    public interface IAMSLoadsApi
    {
        int EnsureLoadPattern(string name, string type, double selfWeightMultiplier);
        void AddFrameUniformLoad(int frame, int pattern, double value, ShellLoadDirectionKind direction);
        int EnsureLoadCombination(string name, string type, IList<LoadFactorInfo> factors);
    }

    public interface IAMSLoadsApi2
    {
        void SetJointForces(int joint, int pattern, double fx, double fy, double fz, double mx, double my, double mz);
        bool TryGetJointForces(int joint, int pattern, ref JointForcesInfo forces);
    }

    public interface IAMSLoadsApi3
    {
        int ClearFrameLoads(int frame, int pattern);
    }

    public interface IAMSAnalysisApi
    {
        bool IsAnalysisCurrent { get; }
        AnalysisRunResult RunAnalysis(object options, CancellationToken token);
    }

    public interface IAMSResultsApi2
    {
        IReadOnlyList<OutputItemInfo> GetOutputItems();
        bool TryGetFrameForces(int frame, string output, ref IReadOnlyList<FrameForceRange> ranges);
    }

    public interface IAMSFrameNonlinearApi
    {
        void SetFrameTensionOnly(int frame, bool tensionOnly);
        bool AreTcResultsStale();
        IReadOnlyList<string> GetTcWarnings();
        IReadOnlyList<string> GetTcResultCaseNames(bool envelope);
        TcCaseResult GetTcCaseResult(string name, bool envelope);
    }

    public interface IAMSSteelDesignApi
    {
        bool IsDesignCurrent { get; }
        SteelDesignRunInfo RunSteelDesign();
        bool GetMemberDesignResult(int frame, ref SteelMemberDesignInfo info);
        SteelOptimizeInfo OptimizeSections(SteelOptimizeOptions options, bool apply);
    }

    public interface IAMSSteelDesignApi2
    {
        SteelOptimizeInfo OptimizeSections(SteelOptimizeOptions options, bool apply, int[] frames);
    }

    public interface IAMSSteelDesignApi3
    {
        string DesignCodeId { get; set; }
        string[] ImplementedCodeIds { get; }
        IDisposable UseDesignCode(string codeId);
    }

    public interface IAMSCableApi
    {
        int CableCount { get; }
        int AddCable(int jointI, int jointJ, string section);
        int GetCableJointI(int cable);
        int GetCableJointJ(int cable);
        void SetCablePretension(int cable, double tension, int end);
        CableCaseResult GetCableCaseResult(string caseName, bool combination);
    }

    public interface IAMSCableBatchApi
    {
        int GetCableDefinitionIndex(int cable);
        char GetCableInputMode(int cable);
        double GetCablePretensionInput(int cable);
        void SetCablePretension(int[] cables, double tension, int end);
        void SetCableDefinitionDesign(int definition, double breakingStrength, double safetyFactor);
    }

    public interface IAMSCableCheckApi
    {
        CableCheckResultInfo CheckCables(CableCheckOptions options);
    }

    /// <summary>Pinned and Hinged are one support under two names.</summary>
    public enum SupportType { None = 0, Pinned = 1, Fixed = 2, Hinged = Pinned }

    /// <summary>Element and Frame are one kind under two names.</summary>
    public enum TaggedElementKind { Joint = 0, Frame = 1, Element = Frame }

    public enum ShellLoadDirectionKind { Gravity }

    public enum FrameSectionShape { Angle, UnequalAngle, DoubleAngle, I, Channel, DoubleChannel, Tee, Tube, Pipe, Circle, Rect }

    public enum FrameSectionMirror { None, ReflectAbout2, ReflectAbout3 }

    public enum AnalysisRunStatus { Completed, Failed, Cancelled }

    public enum SteelGoverningCheck { Unknown, Tension, Compression, CompressionSlenderness, TensionSlenderness }

    public enum CableState { Taut, Slack }

    public enum CableCheckStatus { NotChecked, Ok, Overstressed, Slack }

    public enum SectionEditErrorCode { InvalidInput, LibraryNotFound, SectionNotFound, MaterialNotFound }
}
