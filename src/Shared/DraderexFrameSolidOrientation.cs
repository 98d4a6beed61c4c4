namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>
    /// How a section outline sits on its frame in the viewport. The outline's Y axis goes along
    /// local 2 and its Z axis along local 3 of the frame turned by the display angle, which is
    /// the stored rotate angle less a quarter turn. So at a stored angle of 0 the outline's Z
    /// (its depth) lies along local 2 and its Y along -3: the outline is seen as drawn from end
    /// J. With this the fixed corner angles of TowerRotation.VerticalChord put the heel of each
    /// vertical leg outside and its legs in the two faces, as the solver does.
    /// </summary>
    public static class DraderexFrameSolidOrientation
    {
        /// <summary>Display angle in (-180, 180] for a stored rotate angle.</summary>
        public static double ToDisplayRotateDeg(double storeDeg)
        {
            return TowerRotationSolver.Wrap180(storeDeg - 90.0);
        }

        /// <summary>
        /// World directions of the outline's Y (n2) and Z (n3) axes for the frame from
        /// (x1, y1, z1) to (x2, y2, z2) at a display angle; both are zero for a zero-length
        /// frame. isAngle is taken for the callers; every outline is placed the same way.
        /// </summary>
        public static void BuildAxes(double x1, double y1, double z1, double x2, double y2, double z2,
            double displayDeg, bool isAngle, out Vec3 n2, out Vec3 n3)
        {
            DraderexLocalAxis.LocalAxes(x1, y1, z1, x2, y2, z2, displayDeg, 1.0, 1.0, out _, out n2, out n3);
        }

        /// <summary>World offset from the frame axis of the outline point (y, z), as given.</summary>
        public static Vec3 SectionOffsetAsGiven(double x1, double y1, double z1, double x2, double y2, double z2,
            double displayDeg, double y, double z, bool isAngle)
        {
            Vec3 n2, n3;
            BuildAxes(x1, y1, z1, x2, y2, z2, displayDeg, isAngle, out n2, out n3);
            return n2 * y + n3 * z;
        }
    }
}
