/*
 * Detects a lattice tower in a set of frame members and proposes a rotation angle for each
 * angle-section member so its legs line up with the tower geometry. Detect finds the leg chains
 * and the plan centre by alternating centre estimates and leg searches, and records notes on the
 * DetectedTower it returns. Solve runs Detect first, then classifies each frame as leg, face
 * bracing or plan bracing and turns that role into two target directions. SolveFor solves the
 * rotation for those targets, and RefineUnequalSection then weighs swapped or mirrored sections
 * for unequal angles through SolveCandidate and AcceptSectionCandidate. The result is one
 * RotProposal per input frame, in input order, and summary notes are added to the tower after
 * every frame has been handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>
    /// Tower Rotation — solver that aligns each angle member's leg directions with
    /// the tower structure. Pure logic: no DRADEREX type leaks out.
    ///
    ///   1. Detect the tower: its leg chains (near-vertical, outermost angle members grouped
    ///      by plan angle around the centre) and the centre. Fewer than 3 legs → "no tower
    ///      detected", no angles changed.
    ///   2. Classify every frame: LEG (a detected leg chain's member),
    ///      FACE BRACING (lies in a tower-face plane),
    ///      PLAN BRACING (horizontal), or neither → left unchanged.
    ///   3. Solve the rotation by a coarse sweep plus golden-section refinement of the
    ///      leg-direction misalignment, snapped to 0.01°.
    ///
    /// Unequal angles: a b↔h swapped section or a true mirror section is proposed when it
    /// clearly improves the residual.
    /// </summary>
    public static class TowerRotationSolver
    {
        /// <summary>
        /// World +Z. It serves as the upward target for bracing and as the starting value of the
        /// best normal and best face point in the face search.
        /// </summary>
        private static readonly Vec3 Up = new Vec3(0, 0, 1);
        /// <summary>
        /// Serves two roles: the residual in degrees below which unequal bracing angles are left as
        /// they are, and the slope tolerance that marks a member as horizontal plan bracing.
        /// </summary>
        private const double UnequalOkBracingDeg = 0.05;
        /// <summary>
        /// Residual in degrees above which leg members try alternative sections and above which a
        /// rotation-only result is reported in the tower notes.
        /// </summary>
        private const double UnequalNeedsFixDeg = 1.0;
        /// <summary>
        /// Smallest drop in residual, in degrees, that a leg's alternative section must bring
        /// before it is accepted.
        /// </summary>
        private const double LegImproveMinDeg = 5.0;

        /// <summary>Wrap an angle (degrees) into (-180, 180].</summary>
        public static double Wrap180(double a)
        {
            // C# % keeps the sign of the dividend, so a lands in (-360, 360) and the two
            // corrections below finish the job: 370 → 10, -190 → 170, -180 → 180, 540 → 180.
            a %= 360.0;
            if (a > 180) a -= 360;
            if (a <= -180) a += 360;
            return a;
        }

        /// <summary>
        /// Every later step that calls AngleLegs.FromProfile on a frame relies on this check having
        /// passed first.
        /// </summary>
        private static bool IsAngle(TowerFrame f)
            => f.Profile != null && SectionProfileBuilder.IsAngleDesignation(f.Designation) && AngleLegs.FromProfile(f.Profile) != null;

        /// <summary>
        /// Outstanding-leg directions of a member at a stored rotation angle, in world coordinates:
        /// heel offset and the unit directions of both legs.
        /// </summary>
        public static void LegWorld(TowerFrame f, AngleLegs legs, double storeDeg, out Vec3 heel, out Vec3 dA, out Vec3 dB)
        {
            // BuildAxes gives the member's local section axes b and c for the I→J axis at the
            // display form of the stored angle; the profile's section-plane (Y, Z) coordinates are
            // then mapped onto them.
            Vec3 b, c;
            DraderexFrameSolidOrientation.BuildAxes(
                f.I.X, f.I.Y, f.I.Z, f.J.X, f.J.Y, f.J.Z,
                DraderexFrameSolidOrientation.ToDisplayRotateDeg(storeDeg), true, out b, out c);
            heel = b * legs.Heel.Y + c * legs.Heel.Z;
            // The leg directions are normalised so that their dot products with unit targets are
            // cosines.
            dA = (b * legs.DirA.Y + c * legs.DirA.Z).Normalized();
            dB = (b * legs.DirB.Y + c * legs.DirB.Z).Normalized();
        }

        private static double PlanAngle(Vec3 p, Vec3 c)
        {
            // Counter-clockwise plan angle about c, ignoring Z, shifted into [0, 360); for example
            // p - c = (0, -1) gives -90, which becomes 270.
            double a = Math.Atan2(p.Y - c.Y, p.X - c.X) * 180.0 / Math.PI;
            return a < 0 ? a + 360 : a;
        }

        private static double PlanR(Vec3 p, Vec3 c)
        {
            // Horizontal distance from c; Z is ignored, so the centre's own Z has no effect.
            double x = p.X - c.X, y = p.Y - c.Y;
            return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Smallest separation of two angles, in [0, 180]; for example 359 and 1 give Wrap180(358)
        /// = -2, so the result is 2.
        /// </summary>
        private static double AngDiff(double a, double b) => Math.Abs(Wrap180(a - b));

        /// <summary>Detect the tower's leg chains and centre.</summary>
        public static DetectedTower Detect(IList<TowerFrame> frames)
        {
            // Each early return leaves Detected unset; it is set only at the very end, once at
            // least 3 legs are found.
            var T = new DetectedTower();
            if (frames == null || frames.Count == 0) { T.Notes.Add("No frames."); return T; }
            T.ZMin = frames.Min(f => Math.Min(f.I.Z, f.J.Z));
            T.ZMax = frames.Max(f => Math.Max(f.I.Z, f.J.Z));
            // Model height H scales the Z band, chain-length and regularity tolerances below.
            double H = T.ZMax - T.ZMin;
            if (H < 1e-6) { T.Notes.Add("Model is flat (no height): no tower detected."); return T; }

            // Assumed center: centroid of all joint points.
            var joints = new List<Vec3>();
            // When leg hints are present, frames explicitly hinted as non-legs are left out;
            // if that leaves nothing, fall back to every frame's joints.
            bool anyHint = frames.Any(f => f.LegHint.HasValue);
            foreach (var f in frames)
            {
                if (anyHint && f.LegHint == false) continue;
                joints.Add(f.I);
                joints.Add(f.J);
            }
            if (joints.Count == 0) foreach (var f in frames) { joints.Add(f.I); joints.Add(f.J); }
            // The centre has Z = 0 because only its plan position is used by PlanR and PlanAngle.
            var center = new Vec3(joints.Average(p => p.X), joints.Average(p => p.Y), 0);

            // Iterate: center estimate -> legs -> new center -> legs ... (2 passes converge).
            for (int pass = 0; pass < 2; pass++)
            {
                // Joints are sorted by Z so that outerAt can binary-search a height band.
                var byZ = joints.OrderBy(q => q.Z).ToArray();
                var zs = byZ.Select(q => q.Z).ToArray();
                // Band half-width is at least 0.01 and grows with height; for H = 50 it is 0.05.
                double zTol = Math.Max(0.01, 1e-3 * H);
                double outerAt(Vec3 pt) // max planar r of joints within +-zTol of pt.Z
                {
                    double m = 0;
                    // BinarySearch returns the complement of the insertion index when there is no
                    // exact match; the walk back on the next line reaches the first of several
                    // equal entries, because BinarySearch may land on any of them.
                    int lo = Array.BinarySearch(zs, pt.Z - zTol);
                    if (lo < 0) lo = ~lo;
                    while (lo > 0 && zs[lo - 1] >= pt.Z - zTol) lo--;
                    // Scans only joints inside the Z band and returns the largest plan radius from
                    // the current centre, or 0 if none are found.
                    for (int j = lo; j < zs.Length && zs[j] <= pt.Z + zTol; j++) m = Math.Max(m, PlanR(byZ[j], center));
                    return m;
                };

                // Chains are rebuilt from scratch on every pass, using the centre from the
                // previous pass.
                T.Legs.Clear();
                // Candidate legs: angle members not hinted as non-legs, whose axis is ~vertical,
                // which lie on a ray from the center and are outermost at both ends.
                var cand = new List<TowerFrame>();
                foreach (var f in frames)
                {
                    if (!IsAngle(f) || f.Length < 1e-6) continue;
                    if (f.LegHint == false) continue; // caller-asserted non-leg
                    // |Axis.Z| ≥ 0.7 keeps members within about 45.6° of vertical.
                    if (Math.Abs(f.Axis.Z) < 0.7) continue; // diagonal brace, strut, hip
                    double r1 = PlanR(f.I, center), r2 = PlanR(f.J, center);
                    // The plan angle of a point at the centre is undefined, so such members cannot
                    // be tested as rays.
                    if (r1 < 1e-3 || r2 < 1e-3) continue;       // a point at the centre (hip convergence)
                    // Both ends must lie within 2° in plan angle, so the member sits in a vertical
                    // half-plane through the centre.
                    if (AngDiff(PlanAngle(f.I, center), PlanAngle(f.J, center)) > 2) continue; // not a ray
                    // For example, if the outermost radius at an end's height is 4, an end at 3.5
                    // is rejected because 3.5 < 3.6.
                    if (r1 < 0.9 * outerAt(f.I) || r2 < 0.9 * outerAt(f.J)) continue; // not outermost: lower/splice segment
                    cand.Add(f);
                }
                // Group by plan angle around the center (3 deg tolerance).
                foreach (var f in cand)
                {
                    // A member joins the first chain within 3° of its mid-point plan angle; a
                    // chain keeps the angle of the member that seeded it, so the result depends on
                    // frame order.
                    double a = PlanAngle(f.Mid, center);
                    var g = T.Legs.FirstOrDefault(l => AngDiff(l.PlanAngleDeg, a) < 3.0);
                    if (g == null) { g = new LegChain { PlanAngleDeg = a }; T.Legs.Add(g); }
                    g.Members.Add(f);
                }
                foreach (var l in T.Legs)
                {
                    l.ZMin = l.Members.Min(f => Math.Min(f.I.Z, f.J.Z));
                    l.ZMax = l.Members.Max(f => Math.Max(f.I.Z, f.J.Z));
                }
                // Keep substantial chains only (bbox covers ≥20% of tower height).
                T.Legs.RemoveAll(l => (l.ZMax - l.ZMin) < 0.2 * H);
                // The new centre is the mean of the chains' points at mid-height; with fewer than
                // 3 chains the previous centre is carried over to the next pass.
                if (T.Legs.Count >= 3) // centroid of leg mid-axes (needs ≥3 legs to be a good centre)
                {
                    var acc = new Vec3(0, 0, 0);
                    double zm = 0.5 * (T.ZMin + T.ZMax);
                    foreach (var l in T.Legs) acc += l.PointAt(zm);
                    acc *= 1.0 / T.Legs.Count;
                    center = new Vec3(acc.X, acc.Y, 0);
                }
            }

            T.Center = center;
            // Plan angles are recomputed against the final centre and sorted ascending, so leg Ids
            // run counter-clockwise and face k lies between legs k and k+1.
            foreach (var l in T.Legs) l.PlanAngleDeg = PlanAngle(l.PointAt(0.5 * (T.ZMin + T.ZMax)), center);
            T.Legs.Sort((a, b) => a.PlanAngleDeg.CompareTo(b.PlanAngleDeg));
            for (int i = 0; i < T.Legs.Count; i++) T.Legs[i].Id = i;

            // Detected stays unset, so Solve marks every angle frame "no tower detected".
            if (T.Legs.Count < 3) { T.Notes.Add("No tower detected: fewer than 3 corner legs found (" + T.Legs.Count + ")."); return T; }
            if (T.Legs.Count > 8) T.Notes.Add("Unusual tower: " + T.Legs.Count + " leg lines detected.");

            // Regularity: max plan-angle deviation from 360/n (reported as a note, not an error).
            double ideal = 360.0 / T.Legs.Count, maxDev = 0;
            for (int i = 0; i < T.Legs.Count; i++)
            {
                // Gap to the next leg, with the last leg wrapped to the first; for legs at 45,
                // 135, 225 and 315 the last gap is 45 - 315 + 360 = 90, so the deviation is 0.
                double d = T.Legs[(i + 1) % T.Legs.Count].PlanAngleDeg - T.Legs[i].PlanAngleDeg;
                if (d <= 0) d += 360;
                maxDev = Math.Max(maxDev, Math.Abs(d - ideal));
            }
            if (maxDev > 5) T.Notes.Add("Legs are not evenly spaced in plan (max deviation " + maxDev.ToString("F1") +
                " deg): results follow the actual faces, symmetry is approximate.");
            // The reported corner angle is 180 - 360/n: 60 for 3 legs, 120 for 6.
            if (T.Legs.Count != 4) T.Notes.Add(T.Legs.Count + "-leg tower: 90 deg angle legs cannot lie in both faces (corner " +
                (180 - ideal).ToString("F0") + " deg); legs are oriented symmetric about the corner bisector.");

            // A leg spanning less than 90% of H is reported but still used.
            foreach (var l in T.Legs)
                if ((l.ZMax - l.ZMin) < 0.9 * H) T.Notes.Add("Leg " + (l.Id + 1) + " covers only z " + l.ZMin.ToString("F2") +
                    ".." + l.ZMax.ToString("F2") + " m of the model height.");
            T.Detected = true;
            return T;
        }

        /// <summary>Face k (legs k, k+1): point on the face at z + outward unit normal.</summary>
        public static bool FacePlane(DetectedTower T, int k, double z, out Vec3 origin, out Vec3 nOut)
        {
            var la = T.Legs[k];
            var lb = T.Legs[(k + 1) % T.Legs.Count];
            // a and b are the two chains' points at height z, and tn sums their changes over a Z
            // span of one unit, giving the mean leg slope of the face.
            var a = la.PointAt(z);
            var b = lb.PointAt(z);
            var tn = la.PointAt(z + 0.5) - la.PointAt(z - 0.5) + (lb.PointAt(z + 0.5) - lb.PointAt(z - 0.5));
            // The normal is perpendicular to both the chord between the legs and the mean leg
            // slope, so it follows a tapered face.
            nOut = Vec3.Cross(b - a, tn);
            // origin is assigned before the degenerate check, so the out values are set even when
            // false is returned.
            origin = (a + b) * 0.5;
            if (nOut.Length() < 1e-9) return false;
            nOut = nOut.Normalized();
            var to = T.CenterAt(z);
            // The normal is turned away from the tower centre at that height so that it points
            // outward.
            if (Vec3.Dot(nOut, origin - to) < 0) nOut = nOut * -1.0;
            return true;
        }

        /// <summary>
        /// Classify + solve. Returns one RotProposal per frame (applied and unchanged alike).
        /// </summary>
        public static List<RotProposal> Solve(IList<TowerFrame> frames, RotationOptions o, out DetectedTower tower)
        {
            // A null options object is replaced by defaults.
            if (o == null) o = new RotationOptions();
            tower = Detect(frames);
            var proposals = new List<RotProposal>();
            var chainOf = new Dictionary<TowerFrame, LegChain>();
            // Maps each member to its leg chain.
            foreach (var lg in tower.Legs) foreach (var m in lg.Members) chainOf[m] = lg;
            int planarThroughCenter = 0;

            foreach (var f in frames)
            {
                // The proposal is added before any check, so the list has one entry per frame in
                // input order; frames that are skipped keep the proposal's initial Role.
                var p = new RotProposal { Frame = f };
                proposals.Add(p);
                if (!IsAngle(f)) { p.Note = "not an angle section"; continue; }
                if (!tower.Detected) { p.Note = "no tower detected"; continue; }
                // Only restricts solving to frames whose Index it contains; other frames are still
                // returned, with a note.
                if (o.Only != null && !o.Only.Contains(f.Index)) { p.Note = "not selected"; continue; }
                var legs = AngleLegs.FromProfile(f.Profile);
                Vec3 ax = f.Axis;

                if (chainOf.TryGetValue(f, out var chain))
                {
                    p.Role = RotRole.Leg;
                    p.Leg = chain.Id;
                    int L = tower.Legs.Count;
                    double zm = f.Mid.Z;
                    var ap = chain.PointAt(zm);
                    // Neighbour legs wrap around: with 4 legs, leg 0 uses leg 3 as the previous
                    // leg and leg 1 as the next.
                    var an = tower.Legs[(chain.Id + L - 1) % L];
                    var bn = tower.Legs[(chain.Id + 1) % L];
                    // Targets point from this leg toward its two neighbours at the member's
                    // mid-height, made perpendicular to the member axis; anyOrder lets either
                    // angle leg take either target.
                    Vec3 t1 = Perp(an.PointAt(zm) - ap, ax), t2 = Perp(bn.PointAt(zm) - ap, ax);
                    SolveFor(p, legs, t1, t2, anyOrder: true);
                    RefineUnequalSection(p, t1, t2, anyOrder: true, o);
                    continue;
                }

                // Face bracing: find the closest face plane containing this member.
                int bestFace = -1; double bestRes = double.MaxValue;
                Vec3 bestN = Up, bestQ = Up; double bestTol = 0;
                double zmRef = f.Mid.Z;
                for (int k = 0; k < tower.Legs.Count; k++)
                {
                    if (!FacePlane(tower, k, f.Mid.Z, out var fo, out var fn)) continue;
                    double mlen = (tower.Legs[(k + 1) % tower.Legs.Count].PointAt(zmRef) -
                                   tower.Legs[k].PointAt(zmRef)).Length();
                    // Tolerance is 1% of the face width at mid-height, with a floor of 0.02; a
                    // face 6 wide gives 0.06.
                    double faceTol = Math.Max(0.02, 1e-2 * mlen);
                    // Margin: the larger distance of both ends from the face plane at their own height.
                    FacePlane(tower, k, f.I.Z, out var oi, out var ni);
                    FacePlane(tower, k, f.J.Z, out var oj, out var nj);
                    // Each end is measured against the face plane at its own height, so members on
                    // a tapered face still fit.
                    double margin = Math.Max(Math.Abs(Vec3.Dot(f.I - oi, ni)), Math.Abs(Vec3.Dot(f.J - oj, nj)));
                    double distC = (f.Mid - fo).Length();
                    if (margin > faceTol) continue;
                    // Ties on the margin go to the face whose mid point is nearer the member's mid point.
                    if (!(margin < bestRes - 1e-9))
                    {
                        // A margin that is not strictly smaller must tie within 1e-9 and be nearer
                        // by mid-point distance to replace the current best; the first fitting
                        // face always wins, because bestRes starts at MaxValue.
                        if (!(Math.Abs(margin - bestRes) < 1e-9)) continue;
                        if (!(distC < (bestQ - f.Mid).Length())) continue;
                    }
                    bestRes = margin; bestFace = k; bestN = fn; bestQ = fo; bestTol = faceTol;
                }
                if (bestFace >= 0)
                {
                    p.Role = RotRole.FaceBracing;
                    p.Face = bestFace;
                    // Second target: the face's outward normal, or the inward one when
                    // OutstandingInward is set.
                    Vec3 cross = o.OutstandingInward ? bestN * -1.0 : bestN;
                    // Outstanding direction: as close to vertical as possible,
                    // else perpendicular to the axis and horizontal within the face.
                    Vec3 vert = Up - ax * Vec3.Dot(Up, ax) - bestN * Vec3.Dot(Up, bestN);
                    Vec3 Ry;
                    if (vert.Length() > 0.15) Ry = vert.Normalized();
                    else
                    {
                        // Horizontal direction inside the face, across the member; the sign of
                        // side then turns it toward the face's mid point.
                        Vec3 planDir = Vec3.Cross(bestN, ax).Normalized(); // in-face horizontal
                        double side = Vec3.Dot(planDir, bestQ - f.Mid);
                        if (Math.Abs(side) < bestTol)
                        {
                            // Vertical member lies on the face centreline: pick the +plan rotation side.
                            Vec3 plus = Vec3.Cross(Up, bestN);
                            if (Vec3.Dot(planDir, plus) < 0) planDir = planDir * -1.0;
                            p.Note = "vertical member on face centreline: connected leg toward +plan rotation (rule)";
                        }
                        else if (side < 0) planDir = planDir * -1.0;
                        Ry = planDir;
                        // Only set when the centreline branch has not already written a note.
                        if (p.Note == "") p.Note = "vertical member in face: connected leg toward the face centre";
                    }
                    // With anyOrder false, an unequal angle's longer leg is matched to Ry and the
                    // shorter one to cross.
                    SolveFor(p, legs, Ry, cross, anyOrder: false);
                    RefineUnequalSection(p, Ry, cross, anyOrder: false, o);
                    continue;
                }

                // Plan bracing: horizontal member. The tolerance is in degrees and ax.Z is the sine
                // of the slope, so the tolerance is turned into a sine first.
                if (Math.Abs(ax.Z) < Math.Sin(UnequalOkBracingDeg * Math.PI / 180.0))
                {
                    p.Role = RotRole.PlanBracing;
                    Vec3 cross = o.PlanOutstandingDown ? Up * -1.0 : Up;
                    // Horizontal direction perpendicular to the member; the checks below turn it
                    // toward the tower centre.
                    Vec3 tan = Vec3.Cross(Up, ax).Normalized();
                    Vec3 c = tower.CenterAt(f.Mid.Z);
                    Vec3 sd = c - f.Mid; sd = new Vec3(sd.X, sd.Y, 0);
                    // Positive when tan already points toward the centre's plan position.
                    double side = Vec3.Dot(tan, sd);
                    // Plan member through the tower axis: connected-leg side chosen counter-clockwise
                    // from the end with the smaller plan angle.
                    if (Math.Abs(side) < 0.02 + 1e-3 * (tower.ZMax - tower.ZMin))
                    {
                        // Cross(Up, along) is along turned 90° counter-clockwise in plan, so tan
                        // takes that side of the end with the smaller plan angle.
                        Vec3 along = PlanAngle(f.I, c) <= PlanAngle(f.J, c) ? f.I - c : f.J - c;
                        along = new Vec3(along.X, along.Y, 0);
                        var plus = Vec3.Cross(Up, along);
                        if (Vec3.Dot(tan, plus) < 0) tan = tan * -1.0;
                        p.Note = "plan member through tower axis: connected-leg side chosen by rule (counter-clockwise)";
                        planarThroughCenter++;
                    }
                    else if (side < 0) tan = tan * -1.0;
                    SolveFor(p, legs, tan, cross, anyOrder: false);
                    RefineUnequalSection(p, tan, cross, anyOrder: false, o);
                    continue;
                }

                // Remaining angle members keep their initial role; the text of this note is
                // matched by prefix when they are counted below.
                p.Note = "not in a tower face or a horizontal plane (internal/hip/out-of-plane): unchanged";
            }
            if (planarThroughCenter > 0)
                tower.Notes.Add(planarThroughCenter + " plan member(s) pass through the tower axis; their connected-leg side follows a counter-clockwise rule (rotationally symmetric, not mirror symmetric).");
            // Counts by note prefix, so this prefix and the note text above must change together.
            int skip = proposals.Count(p => p.Role == RotRole.Skipped && p.Note.StartsWith("not in a tower face"));
            if (skip > 0) tower.Notes.Add(skip + " angle member(s) are neither legs, face bracing nor plan bracing and are left unchanged.");
            int nSwap = proposals.Count(p => p.SectionAction == RotSectionAction.SwapBH);
            int nTrue = proposals.Count(p => p.SectionAction == RotSectionAction.TrueMirror);
            if (nSwap > 0) tower.Notes.Add(nSwap + " unequal-angle member(s): Swap b↔h section + rotation.");
            if (nTrue > 0) tower.Notes.Add(nTrue + " unequal-angle member(s): true mirror section + rotation.");
            // Reported only for classified frames with a new angle, a residual above 1° and no
            // section action.
            foreach (var p in proposals)
                if (p.HasNew && p.ResidualDeg > UnequalNeedsFixDeg && p.Role != RotRole.Skipped && p.SectionAction == RotSectionAction.None)
                    tower.Notes.Add("F" + p.Frame.Index + ": cannot be aligned exactly (residual " + p.ResidualDeg.ToString("F1") + " deg).");
            return proposals;
        }

        /// <summary>
        /// Removes the component along ax and normalises; ax is taken to be unit length.
        /// </summary>
        private static Vec3 Perp(Vec3 v, Vec3 ax) => (v - ax * Vec3.Dot(v, ax)).Normalized();

        /// <summary>
        /// 5° sweep + golden-section refinement of the leg-direction misalignment, snapped to
        /// 0.01°; the residual is evaluated at the snapped angle.
        /// </summary>
        private static void SolveFor(RotProposal P, AngleLegs legs, Vec3 t1, Vec3 t2, bool anyOrder)
        {
            var f = P.Frame;
            // Order 0 pairs leg A with t1 and B with t2, order 1 swaps them, and -1 takes the
            // better pairing; legs equal within 1e-3 always use -1.
            int order; // 0 A→t1, 1 B→t1, -1 either
            if (anyOrder || Math.Abs(legs.LenA - legs.LenB) < 1e-3) order = -1;
            else order = legs.LenA > legs.LenB ? 0 : 1;
            // The objective is the negated sum of the cosines between each leg and its target, so
            // a perfect fit scores -2.
            Func<double, double> objective = deg =>
            {
                LegWorld(f, legs, deg, out _, out var dA, out var dB);
                double a0 = Vec3.Dot(dA, t1) + Vec3.Dot(dB, t2), a1 = Vec3.Dot(dB, t1) + Vec3.Dot(dA, t2);
                double score = order == 0 ? a0 : order == 1 ? a1 : Math.Max(a0, a1);
                return -score; // minimise
            };
            double bestDeg = 0, bestV = double.MaxValue;
            // 72 samples at 5° steps, from 0 to 355.
            for (double deg = 0; deg < 360.0; deg += 5.0)
            {
                double v = objective(deg);
                if (v < bestV) { bestV = v; bestDeg = deg; }
            }
            // The golden-section bracket spans ±5° around the best sample; it may reach below 0 or
            // above 360, which the wrapping below absorbs.
            double lo = bestDeg - 5.0, hi = bestDeg + 5.0, ratio = (Math.Sqrt(5) - 1) / 2;
            double x1 = hi - ratio * (hi - lo), x2 = lo + ratio * (hi - lo);
            double f1 = objective(x1), f2 = objective(x2);
            // 32 steps shrink the 10° bracket by 0.618^32, to about 2e-6°.
            for (int i = 0; i < 32; i++)
            {
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - ratio * (hi - lo); f1 = objective(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + ratio * (hi - lo); f2 = objective(x2); }
            }
            double raw = 0.5 * (lo + hi);
            // Snapped to 0.01°, so a raw 123.456 becomes 123.46.
            double test = Math.Round(raw / 0.01, MidpointRounding.ToEven) * 0.01;
            // Keep the stored value while the solved angle is within 0.005 deg of it.
            double rounded = Math.Abs(Wrap180(test - f.OldDeg)) < 5e-3 ? f.OldDeg : (test % 360 + 360) % 360;
            // Re-rounding after the modulo removes floating drift, and a value that rounds to 360
            // wraps to 0.
            rounded = Math.Round(rounded * 100, MidpointRounding.ToEven) / 100;
            if (rounded >= 360) rounded -= 360;
            P.NewDeg = rounded;
            LegWorld(f, legs, P.NewDeg, out _, out var cA, out var cB);
            double A0 = Ang(cA, t1), B1 = Ang(cB, t2), A1 = Ang(cA, t2), B0 = Ang(cB, t1);
            // The residual is the worse of the two leg-to-target angles in degrees for the chosen
            // pairing, or the smaller such value over both pairings when the order is free.
            P.ResidualDeg = order == 0 ? Math.Max(A0, B1) : order == 1 ? Math.Max(A1, B0) : Math.Min(Math.Max(A0, B1), Math.Max(A1, B0));
        }

        /// <summary>
        /// Solves the rotation for a candidate leg geometry without changing any proposal.
        /// </summary>
        public static void SolveCandidate(TowerFrame f, AngleLegs legs, Vec3 t1, Vec3 t2, bool anyOrder,
            out double newDeg, out double residual)
        {
            // Null inputs return NaN with a residual of 180.
            newDeg = double.NaN;
            residual = 180;
            if (f == null || legs == null) return;
            // Repeats SolveFor step for step so that candidate residuals compare directly with the
            // proposal's; any change to one should be made to the other.
            int order;
            if (anyOrder || Math.Abs(legs.LenA - legs.LenB) < 1e-3) order = -1;
            else order = legs.LenA > legs.LenB ? 0 : 1;
            Func<double, double> objective = deg =>
            {
                LegWorld(f, legs, deg, out _, out var dA, out var dB);
                double a0 = Vec3.Dot(dA, t1) + Vec3.Dot(dB, t2), a1 = Vec3.Dot(dB, t1) + Vec3.Dot(dA, t2);
                double score = order == 0 ? a0 : order == 1 ? a1 : Math.Max(a0, a1);
                return -score;
            };
            double bestDeg = 0, bestV = double.MaxValue;
            for (double deg = 0; deg < 360.0; deg += 5.0)
            {
                double v = objective(deg);
                if (v < bestV) { bestV = v; bestDeg = deg; }
            }
            double lo = bestDeg - 5.0, hi = bestDeg + 5.0, ratio = (Math.Sqrt(5) - 1) / 2;
            double x1 = hi - ratio * (hi - lo), x2 = lo + ratio * (hi - lo);
            double f1 = objective(x1), f2 = objective(x2);
            for (int i = 0; i < 32; i++)
            {
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - ratio * (hi - lo); f1 = objective(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + ratio * (hi - lo); f2 = objective(x2); }
            }
            double raw = 0.5 * (lo + hi);
            double test = Math.Round(raw / 0.01, MidpointRounding.ToEven) * 0.01;
            double rounded = Math.Abs(Wrap180(test - f.OldDeg)) < 5e-3 ? f.OldDeg : (test % 360 + 360) % 360;
            rounded = Math.Round(rounded * 100, MidpointRounding.ToEven) / 100;
            if (rounded >= 360) rounded -= 360;
            newDeg = rounded;
            LegWorld(f, legs, newDeg, out _, out var cA, out var cB);
            double A0 = Ang(cA, t1), B1 = Ang(cB, t2), A1 = Ang(cA, t2), B0 = Ang(cB, t1);
            residual = order == 0 ? Math.Max(A0, B1) : order == 1 ? Math.Max(A1, B0)
                : Math.Min(Math.Max(A0, B1), Math.Max(A1, B0));
        }

        /// <summary>
        /// For unequal angles, tries a b↔h swapped section and a true mirror section and keeps
        /// the candidate that clearly improves the residual.
        /// </summary>
        private static void RefineUnequalSection(RotProposal P, Vec3 t1, Vec3 t2, bool anyOrder, RotationOptions o)
        {
            // Only proposals that already hold a solved angle are refined.
            if (P == null || !P.HasNew || P.Frame == null || P.Frame.Profile == null) return;
            var legs = AngleLegs.FromProfile(P.Frame.Profile);
            if (legs == null) return;
            // For equal legs a swap or mirror gives the same section, so any section action is
            // cleared.
            if (Math.Abs(legs.LenA - legs.LenB) < 1e-3) { P.SectionAction = RotSectionAction.None; P.ProposedProfile = null; return; }

            double residual0 = P.ResidualDeg, oldDeg = P.NewDeg;
            bool isLeg = P.Role == RotRole.Leg;
            // For legs the threshold is at least residual0 + 0.05, e.g. 12.05 when residual0 is
            // 12, so acceptance rests mainly on the 5° improvement; bracing must reach 0.05°.
            double okThresh = isLeg ? Math.Max(UnequalNeedsFixDeg, residual0 + UnequalOkBracingDeg) : UnequalOkBracingDeg;
            if (!isLeg && residual0 <= okThresh)
            {
                P.SectionAction = RotSectionAction.None;
                P.ProposedProfile = null;
                return;
            }
            if (isLeg && residual0 <= UnequalNeedsFixDeg)
            {
                P.SectionAction = RotSectionAction.None;
                P.ProposedProfile = null;
                return;
            }

            // Depth and width come from the frame when both are set, otherwise from the profile's
            // legs.
            ResolveAngleDims(P.Frame, legs, out var depth0, out var width0, out var thick0);

            // Swap b↔h
            var swapProfile = SectionProfileBuilder.SwapAngleProfile(width0, depth0, thick0);
            var swapLegs = AngleLegs.FromProfile(swapProfile);
            // If a candidate profile yields no legs its residual stays at MaxValue, which
            // AcceptSectionCandidate rejects.
            double bestSwapDeg = oldDeg, bestSwapResidual = double.MaxValue;
            if (swapLegs != null)
                SolveCandidate(P.Frame, swapLegs, t1, t2, anyOrder, out bestSwapDeg, out bestSwapResidual);

            // True mirror
            var mirrorProfile = SectionProfileBuilder.MirrorAngleProfile(P.Frame.Profile);
            var mirrorLegs = AngleLegs.FromProfile(mirrorProfile);
            double mirrorDeg = oldDeg, mirrorResidual = double.MaxValue;
            if (mirrorLegs != null)
                SolveCandidate(P.Frame, mirrorLegs, t1, t2, anyOrder, out mirrorDeg, out mirrorResidual);

            int action = 0;
            double best = residual0;
            bool swapAccepted = AcceptSectionCandidate(isLeg, residual0, bestSwapResidual, okThresh);
            bool mirrorAccepted = AcceptSectionCandidate(isLeg, residual0, mirrorResidual, okThresh);

            // Mirror replaces swap only when strictly better. For example, a leg with residual0
            // 20, swap 3 and mirror 2: both are accepted (threshold 20.05) and the mirror wins.
            if (swapAccepted && bestSwapResidual < best - 1e-9) { action = 3; best = bestSwapResidual; }
            if (mirrorAccepted && mirrorResidual < best - 1e-9) { action = 4; best = mirrorResidual; }

            if (action == 0)
            {
                P.SectionAction = RotSectionAction.None;
                P.ProposedProfile = null;
                // With no acceptable candidate, a residual still above its threshold is flagged.
                if (residual0 > (isLeg ? UnequalNeedsFixDeg : UnequalOkBracingDeg))
                {
                    P.MirrorUnachievable = true;
                    if (P.Note != "") P.Note += "; ";
                    P.Note += "unequal L: orientation not fully achievable (best residual " +
                        residual0.ToString("F1") + " deg)";
                }
                return;
            }

            if (action == 3)
            {
                P.SectionAction = RotSectionAction.SwapBH;
                P.NewDeg = bestSwapDeg;
                P.ResidualDeg = bestSwapResidual;
                P.ProposedProfile = swapProfile;
                // Depth and width are exchanged for the swapped section.
                P.EnsureDepth = width0; P.EnsureWidth = depth0; P.EnsureThickness = thick0;
                P.NewSectionName = SectionProfileBuilder.AngleSectionNameMm(P.EnsureDepth, P.EnsureWidth, thick0);
                // When the generated name equals the current trimmed name, "_S" is appended so the
                // swapped section has its own name.
                if (P.NewSectionName == NormalizeSecName(P.Frame.SectionName))
                    P.NewSectionName = P.NewSectionName + "_S";
                if (P.Note != "") P.Note += "; ";
                P.Note += "Swap b↔h → " + P.NewSectionName;
                // Only a note is added; the swap is still proposed.
                if (!o.SectionEditAvailable)
                {
                    if (P.Note != "") P.Note += "; ";
                    P.Note += "needs API 2.9 section edit to Apply section";
                }
                return;
            }

            // True mirror: name = current + "_M" when the section has no _M suffix
            string mirrored = string.IsNullOrEmpty(P.Frame.SectionName)
                ? SectionProfileBuilder.AngleSectionNameMm(depth0, width0, thick0)
                : P.Frame.SectionName.Trim();
            // "_M" is appended unless the name already ends with it, ignoring case.
            string mirrorName = mirrored.EndsWith("_M", StringComparison.OrdinalIgnoreCase) ? mirrored : mirrored + "_M";

            if (o.TrueMirrorAvailable)
            {
                P.SectionAction = RotSectionAction.TrueMirror;
                P.NewDeg = mirrorDeg;
                P.ResidualDeg = mirrorResidual;
                P.ProposedProfile = mirrorProfile;
                P.EnsureDepth = depth0; P.EnsureWidth = width0; P.EnsureThickness = thick0;
                P.NewSectionName = mirrorName;
                P.NeedsApi211 = false;
                if (P.Note != "") P.Note += "; ";
                P.Note += "True mirror → " + mirrorName;
                return;
            }

            // True mirror not available: fall back to the swap if it is acceptable.
            P.NeedsApi211 = true;
            // This point is reached only when the mirror beat the swap, so the swap is used as the
            // fallback if it was acceptable on its own.
            if (swapAccepted && bestSwapResidual < residual0 - 1e-9)
            {
                P.SectionAction = RotSectionAction.SwapBH;
                P.NewDeg = bestSwapDeg;
                P.ResidualDeg = bestSwapResidual;
                P.ProposedProfile = swapProfile;
                P.EnsureDepth = width0; P.EnsureWidth = depth0; P.EnsureThickness = thick0;
                P.NewSectionName = SectionProfileBuilder.AngleSectionNameMm(P.EnsureDepth, P.EnsureWidth, thick0);
                if (P.NewSectionName == NormalizeSecName(P.Frame.SectionName))
                    P.NewSectionName = P.NewSectionName + "_S";
                if (P.Note != "") P.Note += "; ";
                P.Note += "true mirror needs DRADEREX API 2.11; applying Swap b↔h → " + P.NewSectionName +
                    " (mirror residual would be " + mirrorResidual.ToString("F2") + " deg)";
                return;
            }

            // Otherwise keep the rotation-only result and flag it.
            P.SectionAction = RotSectionAction.None;
            // oldDeg is the angle solved for the original section before refinement.
            P.NewDeg = oldDeg;
            P.ResidualDeg = residual0;
            P.ProposedProfile = null;
            if (P.Note != "") P.Note += "; ";
            P.Note += "true mirror needs DRADEREX API 2.11 (mirror residual " + mirrorResidual.ToString("F2") +
                " deg); keeping rotation-only";
            if (residual0 > (isLeg ? UnequalNeedsFixDeg : UnequalOkBracingDeg)) P.MirrorUnachievable = true;
        }

        private static bool AcceptSectionCandidate(bool isLeg, double res0, double resCand, double ok)
        {
            // Rejects NaN and the MaxValue placeholder used for candidates that could not be
            // solved.
            if (double.IsNaN(resCand) || resCand >= 1e300) return false;
            if (isLeg)
            {
                // Leg sections need a real improvement and must also meet the threshold.
                if (res0 - resCand < LegImproveMinDeg - 1e-9) return false;
                return resCand <= ok + 1e-9;
            }
            return resCand <= ok + 1e-9;
        }

        private static void ResolveAngleDims(TowerFrame f, AngleLegs legs, out double depth, out double width, out double thick)
        {
            // Thickness comes from the frame, then from the profile legs, then falls back to
            // 0.008.
            thick = f.Thickness > 1e-9 ? f.Thickness : (legs.T > 1e-9 ? legs.T : 0.008);
            if (f.Depth > 1e-9 && f.Width > 1e-9)
            {
                depth = f.Depth;
                width = f.Width;
                return;
            }
            double la = legs.LenA, lb = legs.LenB;
            // From the legs, the longer leg is the depth and the shorter the width; a zero width
            // is set equal to the depth.
            depth = Math.Max(la, lb);
            width = Math.Min(la, lb);
            if (width < 1e-6) width = depth;
        }

        /// <summary>
        /// Null becomes an empty string, and surrounding whitespace is trimmed before names are
        /// compared.
        /// </summary>
        private static string NormalizeSecName(string s) => (s ?? "").Trim();

        private static double Ang(Vec3 a, Vec3 b)
        {
            // The 1e-12 floor avoids division by zero; a zero-length vector gives cos 0, so the
            // result is 90°.
            double c = Vec3.Dot(a, b) / Math.Max(1e-12, a.Length() * b.Length());
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, c))) * 180.0 / Math.PI;
        }
    }
}
