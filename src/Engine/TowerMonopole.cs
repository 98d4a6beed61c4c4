/*
 * Holds the mono-pole input data: pole dimensions, per-segment sections and platforms, plus the
 * record for a section the host should hold. MonopoleParameters.Clone copies each segment and
 * platform, so the copy's lists can be edited without touching the source. Null entries are
 * dropped, and a null list becomes empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>
    /// One segment of the mono pole: its section and wall thickness.
    /// </summary>
    public sealed class MonopoleSegment
    {
        public int Section { get; set; }
        public double Thickness { get; set; }
        /// <summary>
        /// MemberwiseClone is enough here because both properties are value types.
        /// </summary>
        public MonopoleSegment Clone() { return (MonopoleSegment)MemberwiseClone(); }
    }

    public sealed class MonopolePlatform
    {
        /// <summary>Height of the platform centre, metres above the base.</summary>
        public double Height { get; set; }
        public PlatformKind Kind { get; set; } = PlatformKind.Triangle;
        public double Radius { get; set; } = 1.2;
        public double Orientation { get; set; } = 0;
        public int Mounts { get; set; } = 3;
        public int Section { get; set; }
        public MonopolePlatform Clone() { return (MonopolePlatform)MemberwiseClone(); }
    }

    public sealed class MonopoleParameters
    {
        public double Height { get; set; } = 30.0;
        public double BaseDiameter { get; set; } = 0.9;
        public double TopDiameter { get; set; } = 0.4;
        public PoleShape Shape { get; set; } = PoleShape.Polygon16;
        public int Segments { get; set; } = 3;
        public List<MonopoleSegment> SegmentData { get; set; } = new List<MonopoleSegment>();
        public double DefaultThickness { get; set; } = 0.008;
        public double MaxMemberLength { get; set; } = 2.5;
        public int SectionPole { get; set; }
        public bool AutoSections { get; set; } = true;
        public List<MonopolePlatform> Platforms { get; set; } = new List<MonopolePlatform>();

        public MonopoleParameters Clone()
        {
            MonopoleParameters m = (MonopoleParameters)MemberwiseClone();
            // MemberwiseClone alone would share the lists between original and copy, so they are
            // rebuilt from element clones.
            m.SegmentData = (SegmentData ?? new List<MonopoleSegment>()).Where(s => s != null).Select(s => s.Clone()).ToList();
            m.Platforms = (Platforms ?? new List<MonopolePlatform>()).Where(s => s != null).Select(s => s.Clone()).ToList();
            return m;
        }
    }

    /// <summary>
    /// A section the add-in wants the host to hold.
    /// </summary>
    public sealed class MonoSectionRequest
    {
        public int Segment;
        public string Name;
        public double Diameter;
        public double Thickness;
        public bool Explicit;
    }
}
