// Stand-in for the host program's API (namespace AMSPRO): the in-memory model behind the
// stand-in host object. It is not the host program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace AMSPRO
{
    [Serializable]
    internal sealed class ModelJoint
    {
        public double X, Y, Z;
        public SupportType Support;
        public Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Joint forces per load pattern: Fx, Fy, Fz (N), Mx, My, Mz (N·m).</summary>
        public Dictionary<int, double[]> Forces = new Dictionary<int, double[]>();
    }

    [Serializable]
    internal sealed class ModelFrame
    {
        public int I, J, Section;
        public double Rotate;
        /// <summary>End offsets (m): DeltaX1, DeltaY1, DeltaZ1, DeltaX2, DeltaY2, DeltaZ2.</summary>
        public double[] Offsets = new double[6];
        /// <summary>Released degrees of freedom at each end: P, V2, V3, T, M2, M3.</summary>
        public bool[] ReleaseI = new bool[6], ReleaseJ = new bool[6];
        public bool TensionOnly;
        public Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.Ordinal);
        public List<string> Groups = new List<string>();
        /// <summary>Uniform gravity load per load pattern (N/m).</summary>
        public Dictionary<int, double> UniformLoads = new Dictionary<int, double>();
    }

    [Serializable]
    internal sealed class ModelSection
    {
        public string Name, Library = "";
        public FrameSectionShape Shape;
        /// <summary>Sizes in metres: depth (or diameter), width, flange and web (or wall) thickness.</summary>
        public double Depth, Width, Tf, Tw;
        public FrameSectionMirror Mirror;
        public int Material;
    }

    [Serializable]
    internal sealed class ModelMaterial
    {
        public string Name;
        public double E, Nu, Density, Fy, Fu;
        public bool IsSteel;
    }

    [Serializable]
    internal sealed class ModelPattern
    {
        public string Name, Type;
        public double SelfWeight;
    }

    [Serializable]
    internal sealed class ModelCombination
    {
        public string Name, Type;
        public List<KeyValuePair<string, double>> Factors = new List<KeyValuePair<string, double>>();
    }

    [Serializable]
    internal sealed class ModelCable
    {
        public int I, J, Definition;
        /// <summary>Pretension input (N), the end it is given at (0 = I, 1 = J) and its input mode.</summary>
        public double Pretension;
        public int PretensionEnd;
        public char InputMode = 'T';
    }

    [Serializable]
    internal sealed class ModelCableDefinition
    {
        public string Name;
        /// <summary>Breaking strength (N) and safety factor; 0 when not set.</summary>
        public double BreakingStrength, SafetyFactor;
    }

    /// <summary>Everything the stand-in host holds; a transaction keeps a deep copy of it.</summary>
    [Serializable]
    internal sealed class HostModel
    {
        public List<ModelJoint> Joints = new List<ModelJoint>();
        public List<ModelFrame> Frames = new List<ModelFrame>();
        public List<ModelSection> Sections = new List<ModelSection>();
        public List<ModelMaterial> Materials = new List<ModelMaterial>();
        public List<string> Groups = new List<string>();
        public List<ModelPattern> Patterns = new List<ModelPattern>();
        public List<ModelCombination> Combinations = new List<ModelCombination>();
        public List<ModelCable> Cables = new List<ModelCable>();
        public List<ModelCableDefinition> CableDefinitions = new List<ModelCableDefinition>();
        public int Links;

        public HostModel Copy()
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                stream.Position = 0;
                return (HostModel)formatter.Deserialize(stream);
            }
        }
    }
}
