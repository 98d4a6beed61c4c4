namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>Role of a member for section rotation.</summary>
    public enum RotRole { Leg, FaceBracing, PlanBracing, Skipped }

    /// <summary>Action applied to a section when rotating.</summary>
    public enum RotSectionAction { None, SwapBH, TrueMirror }
}
