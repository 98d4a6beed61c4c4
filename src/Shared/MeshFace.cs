using System.Collections.Generic;

namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>One flat face of a 3D solid: its vertex loop, outward normal and colour.</summary>
    public sealed class MeshFace
    {
        public readonly List<Vec3> V = new List<Vec3>();
        public Vec3 Normal;
        public int Argb;
        /// <summary>1-based id of the member the face belongs to; 0 means none.</summary>
        public int Owner;
    }
}
