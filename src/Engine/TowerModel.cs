using System.Linq;
using System.Xml.Serialization;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>Supported tower types.</summary>
    public enum TowerType { Lattice, Monopole, Guyed }

    /// <summary>Member types.</summary>
    public enum MemberKind { MainChord, Bracing, RingBeam, CrossBracing, DiamondBracing, PlusBracing, TriangleStiffening, AdditionalChord, Redundant, HipBracing, Mast, LegExtension, ExtensionBracing,
        /// <summary>
        /// The arm, open-leg, monopole and guy kinds follow the lattice kinds. Adding new kinds at
        /// the end keeps the numeric values of existing ones unchanged.
        /// </summary>
        ArmTopChord, ArmBottomChord, ArmBracing, ArmDiaphragm,
        EarthPeak, OpenLeg, OpenLegBracing, OpenLegDiaphragm,
        MonoPole, MonoPlatformArm, MonoPlatformRing, Guy }

    /// <summary>Bracing system between the leg planes.</summary>
    public enum BracingType { X, K, V, None,
        /// <summary>Horizontal X.</summary>
        XHorizontal,
        /// <summary>Chevron K: leg → mid-peak → leg.</summary>
        KChevron,
        /// <summary>Inverted K: leg → mid-valley → leg.</summary>
        InvertedK,
        /// <summary>Diamond.</summary>
        Diamond,
        /// <summary>Portal frame.</summary>
        Portal,
        /// <summary>One alternating member per segment.</summary>
        SingleAlternating }

    /// <summary>Granularity used when bracing members inside one face are combined
    /// into one group.</summary>
    public enum GroupGranularity { Role, RoleSegment, RolePanel }

    /// <summary>Geometric roles used for display groups. Concrete groups are bucketed
    /// from this role by the selected/default <see cref="GroupGranularity"/>.</summary>
    public enum GroupRole { Legs, FaceDiagonals, Horizontals, Redundants, PlanHip, Mast, Extensions,
        /// <summary>
        /// These roles mirror the later MemberKind groups. Appending rather than inserting keeps
        /// the numeric values of earlier roles stable.
        /// </summary>
        ArmTopChord, ArmBottomChord, ArmBracing,
        OpenLegs, OpenLegBracing, OpenLegDiaphragm,
        MonoPole, MonoPlatform, Guy }

    /// <summary>Part of the model a validation issue refers to.</summary>
    public enum IssueArea { General, MainLevels, AdditionalLevels, Triangles, Segments, Layout, Groups, Arms, Monopole, Guyed }

    /// <summary>Severity of a validation issue.</summary>
    public enum IssueSeverity { Error, Warning, Info }

    /// <summary>Platform shape.</summary>
    public enum PlatformKind { Ring, Triangle }

    /// <summary>Cross-section assigned to monopole shaft panels.</summary>
    public enum PoleShape { Circular, Polygon12, Polygon16 }

    /// <summary>Support condition at the tower base.</summary>
    public enum BaseSupport { None, Pinned, Fixed }

    /// <summary>Open-leg stiffening.</summary>
    public enum OpenLegStiffening { None, Stub }

    /// <summary>Diagonal pattern of the arm bracing.</summary>
    public enum ArmBracing { Warren, X, K }

    /// <summary>Purpose of a design option attached to a member
    /// (drives which filtered section list it is picked from).</summary>
    public enum TowerDesignCategory { Legs, Bracing, Horizontals, Arms, Other }

    /// <summary>
    /// XmlSerializer writes enum values by name, so renaming a member would leave values already
    /// stored under the old name unreadable.
    /// </summary>
    public enum RotationMode { Derived, Legacy }

    /// <summary>Open-leg proportions.</summary>
    public static class TowerOpenLeg
    {
        /// <summary>
        /// Const values are copied into every assembly that uses them, so a change takes effect
        /// there only after those assemblies are rebuilt.
        /// </summary>
        public const double StubFraction = 0.25;
        public const double TallRatio = 0.4;
    }
}
