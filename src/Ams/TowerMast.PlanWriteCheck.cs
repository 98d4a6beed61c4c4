/*
 * Plans, writes and checks guy cables for a tower found through tags. Plan keeps the joints of
 * frames tagged as legs, groups them into levels by height within a tolerance, and for each level
 * and guy picks the leg joint furthest along the guy's azimuth and an anchor on a ring about the
 * level's centroid, collecting problems as message keys. Write turns a ready plan into anchor
 * joints, supports and cables inside one transaction. Check reads a cable case result and rates
 * each cable touching a tower joint against a tension limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    // ---------------------------------------------------------------------
    //  Tower guyed mast.
    //
    //  The tower is existing FRAME geometry. A guyed mast is then made of ordinary
    //  CABLES between joints - each guy runs from one chosen joint on the tower's
    //  legs to a new ANCHOR joint on the ground, so no tower element is altered.
    //  The level joints are the legs' own, found by an elevation tolerance; the
    //  attachment joint on a level is its corner along the guy's azimuth.
    // ---------------------------------------------------------------------
    public static class TowerMast
    {
        public const string TransactionName = "Tower guyed mast";
        public const string LegRole = "MainChord";

        public static bool Available(AMSPRO.IAMSApi api)
        {
            // The runtime type's interfaces are searched by full name, so a host without the cable
            // interface is detected without a failed cast.
            return api != null && api.GetType().GetInterfaces().Any(delegate(Type i) { return i.FullName == "AMSPRO.IAMSCableApi"; });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TowerMastPlan Plan(AMSPRO.IAMSApi api, string towerId, TowerMastParams p)
        {
            var pl = new TowerMastPlan { Params = p };
            if (!Available(api))
            {
                pl.NoCableApi = true;
                return pl;
            }
            var ca = (AMSPRO.IAMSCableApi)api;
            // The count is informational only, and if reading it throws, ExistingCables is left
            // unset.
            try { pl.ExistingCables = ca.CableCount; } catch (Exception) { }

            // Without tag support no frames are found, and the plan reports NoTower.
            var frames = TowerAms215Probe.Tags(api) ? TowerAms215.FindPrevious(api, towerId) : new List<int>();
            if (frames.Count == 0)
            {
                pl.NoTower = true;
                return pl;
            }

            // Every parameter check runs before the return below, so all failing keys are reported
            // together rather than only the first.
            if (p.Guys != 3 && p.Guys != 4) Err(pl, "Mast_ErrGuys");
            // The negated test also rejects NaN, which a plain "<= 0" test would let through.
            if (!(p.Radius > 0)) Err(pl, "Mast_ErrRadius");
            if (!(p.PretensionKN >= 0) || double.IsInfinity(p.PretensionKN)) Err(pl, "Mast_ErrPretension");
            if (string.IsNullOrWhiteSpace(p.Section)) Err(pl, "Mast_ErrSection");
            if (p.Heights == null || p.Heights.Length == 0) Err(pl, "Mast_ErrHeights");
            if (pl.Errors.Count > 0) return pl;

            // The leg joints, by role. A level is read from these so the guys meet the
            // braced panel at the same points the members do.
            var ta = (AMSPRO.IAMSTagsApi)api;
            var jointsOfLegs = new HashSet<int>();
            FrameData fd;
            foreach (var frame in frames)
                if (string.Equals(ta.GetTag(TaggedElementKind.Frame, frame, "AMS.TowerRole"), LegRole, StringComparison.OrdinalIgnoreCase)
                    && api.TryGetFrameData(frame, out fd) && fd != null)
                {
                    jointsOfLegs.Add(fd.StartJoint);
                    jointsOfLegs.Add(fd.EndJoint);
                }
            // Leg frames that meet share joints, and the HashSet counts each such joint once.
            pl.LegJoints = jointsOfLegs.Count;

            var xyz = new Dictionary<int, JointData>();
            JointData jd;
            foreach (var j in jointsOfLegs)
                if (api.TryGetJointData(j, out jd) && jd != null) xyz[j] = jd;
            // Legs may be tagged yet yield no readable joint data, which is also treated as no
            // tower.
            if (xyz.Count == 0)
            {
                pl.NoTower = true;
                return pl;
            }

            // A non-positive tolerance falls back to 0.05, and the same tolerance is reused for
            // level matching, ring clearance, anchor depth and the minimum horizontal run.
            double tol = p.Tolerance > 0 ? p.Tolerance : 0.05;
            for (int lv = 0; lv < p.Heights.Length; lv++)
            {
                double h = p.Heights[lv];
                var level = new TowerMastLevel { Height = h };
                // Joints are sorted by number so Joints[0] and the tie-breaking in the corner
                // search are deterministic.
                level.Joints.AddRange(xyz.Where(delegate(KeyValuePair<int, JointData> kv) { return Math.Abs(kv.Value.Z - h) <= tol; })
                                         .Select(delegate(KeyValuePair<int, JointData> kv) { return kv.Key; })
                                         .OrderBy(delegate(int x) { return x; }));
                // An empty level records its height and is skipped, so later levels are still
                // checked.
                if (level.Joints.Count == 0) { Err(pl, "Mast_ErrNoJoint", h.ToString("0.###", CultureInfo.CurrentCulture)); continue; }
                // The centroid is the plain mean of the level's joints: four corners at (±1, ±1)
                // give (0, 0).
                level.Cx = level.Joints.Average(delegate(int j) { return xyz[j].X; });
                level.Cy = level.Joints.Average(delegate(int j) { return xyz[j].Y; });
                pl.Levels.Add(level);

                // The new ring must be outside every joint on the level.
                double reach = level.Joints.Max(delegate(int j) { return Math.Sqrt((xyz[j].X - level.Cx) * (xyz[j].X - level.Cx) + (xyz[j].Y - level.Cy) * (xyz[j].Y - level.Cy)); });
                // With corners at (±1, ±1) the reach is √2 ≈ 1.414, so at tolerance 0.05 the
                // radius must exceed 1.464; this check can add the same key once per level.
                if (!(p.Radius > reach + tol)) Err(pl, "Mast_ErrRadius");

                // The anchor must lie below the level.
                if (!(p.AnchorZ < h - tol)) Err(pl, "Mast_ErrAnchorZ", h.ToString("0.###", CultureInfo.CurrentCulture));

                for (int g = 0; g < p.Guys; g++)
                {
                    // The guys are spread evenly from AzimuthDeg, measured from +X toward +Y
                    // because X uses the cosine: three guys from 30 give 30, 150 and 270.
                    double az = p.AzimuthDeg + 360d * g / p.Guys;
                    double a = az * Math.PI / 180;
                    double cs = Math.Cos(a), sn = Math.Sin(a);

                    // The corner that way: furthest joint on the level along the azimuth,
                    // so each guy pulls on its own leg rather than two guys on one leg.
                    int attach = level.Joints[0];
                    // Starting at MinValue lets the first joint always win, and a later joint
                    // replaces it only when it is ahead by more than 1e-9, so on a tie the lower
                    // joint number stays.
                    double best = double.MinValue;
                    foreach (var j in level.Joints)
                    {
                        double along = (xyz[j].X - level.Cx) * cs + (xyz[j].Y - level.Cy) * sn;
                        if (along > best + 1e-9) { best = along; attach = j; }
                    }

                    var attached = xyz[attach];
                    // The anchor sits on the ring about the level centroid, not about the
                    // attachment joint, at height AnchorZ.
                    var guy = new TowerMastGuy
                    {
                        Level = lv + 1, Number = g + 1, Attach = attach, Height = h,
                        Azimuth = Norm(az),
                        X = level.Cx + p.Radius * cs, Y = level.Cy + p.Radius * sn, Z = p.AnchorZ,
                    };
                    double dx = guy.X - attached.X, dy = guy.Y - attached.Y, dz = attached.Z - guy.Z;
                    double hr = Math.Sqrt(dx * dx + dy * dy);
                    guy.Length = Math.Sqrt(hr * hr + dz * dz);
                    // SlopeDeg is the elevation above horizontal: a horizontal run of 30 and a
                    // drop of 40 give a length of 50 and a slope of about 53.13°.
                    guy.SlopeDeg = Math.Atan2(dz, hr) * 180 / Math.PI;
                    // A guy with almost no horizontal run ends planning at once, so later guys and
                    // levels are not planned.
                    if (!(hr > tol)) { Err(pl, "Mast_ErrRadius"); return pl; }
                    pl.Guys.Add(guy);
                }
            }
            return pl;
        }

        /// <summary>
        /// Norm maps any angle into [0, 360): -30 becomes 330 and 390 becomes 30.
        /// </summary>
        private static double Norm(double a) { a %= 360; return a < 0 ? a + 360 : a; }
        /// <summary>
        /// Err stores the message key and its format arguments rather than finished text.
        /// </summary>
        private static void Err(TowerMastPlan pl, string key, params object[] args) { pl.Errors.Add(new KeyValuePair<string, object[]>(key, args)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TowerMastWrite Write(AMSPRO.IAMSApi api, TowerMastPlan pl)
        {
            var w = new TowerMastWrite();
            // A null plan or one that is not Ready is refused before any transaction is opened.
            if (pl == null || !pl.Ready) { w.Error = "not ready"; return w; }
            var ca = (AMSPRO.IAMSCableApi)api;
            var p = pl.Params;
            var txn = api.BeginTransaction(TransactionName);
            try
            {
                foreach (var g in pl.Guys)
                {
                    int an = api.AddJoint(g.X, g.Y, g.Z, 0.001, true);
                    // A non-positive joint id is turned into an exception so the catch block
                    // handles it like any other failure.
                    if (an <= 0) throw new InvalidOperationException("AddJoint returned " + an);
                    // If AddJoint returns an id already seen, its support is not set again and the
                    // id is not listed twice.
                    if (!w.Anchors.Contains(an)) { api.SetSupport(an, p.Anchor); w.Anchors.Add(an); }

                    int cb = ca.AddCable(g.Attach, an, p.Section.Trim());
                    w.Cables.Add(cb);
                    // Pretension is multiplied by 1000 before the call, and a zero pretension
                    // skips the call entirely.
                    if (p.PretensionKN > 0) ca.SetCablePretension(cb, p.PretensionKN * 1000d, 0);
                }
                txn.Commit();
                w.Written = true; w.UndoSnapshotCreated = txn.UndoSnapshotCreated;
            }
            catch (Exception ex)
            {
                w.Error = ex.Message;
                var t2 = txn as AMSPRO.IAMSTransaction2;
                // Rollback is attempted only when the transaction also implements
                // IAMSTransaction2, and a rollback failure is stored apart so that Error keeps the
                // original message.
                if (t2 != null) { try { t2.Rollback(); w.RolledBack = true; } catch (Exception rb) { w.RollbackError = rb.Message; } }
            }
            finally { txn.Dispose(); }
            // After a failure the id lists are emptied, so the caller never receives ids of
            // elements that were not committed.
            if (!w.Written) { w.Cables.Clear(); w.Anchors.Clear(); }
            return w;
        }

        // -----------------------------------------------------------------
        //  Read-back: the guys are cables, so their forces come from the cable case result.
        //  A case without results says so (NoResults) rather than showing 0.
        // -----------------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TowerMastCheck Check(AMSPRO.IAMSApi api, string towerId, TowerMastParams p, string caseName, bool combination)
        {
            var c = new TowerMastCheck { Case = caseName ?? "" };
            if (!Available(api)) { c.NoCableApi = true; return c; }
            // A zero or NaN limit stops the check before any results are read.
            if (!(p.MaxTensionKN > 0)) { c.NoLimit = true; return c; }

            var ca = (AMSPRO.IAMSCableApi)api;
            var towerJoints = new HashSet<int>();
            // Tower joints here come from every frame, not only legs, so any cable touching the
            // tower is rated.
            if (TowerAms215Probe.Tags(api))
                foreach (var frame in TowerAms215.FindPrevious(api, towerId))
                {
                    FrameData fd;
                    if (api.TryGetFrameData(frame, out fd) && fd != null) { towerJoints.Add(fd.StartJoint); towerJoints.Add(fd.EndJoint); }
                }

            CableCaseResult res = null;
            // An exception while reading results becomes a warning and is then reported as
            // NoResults.
            try { res = ca.GetCableCaseResult(caseName, combination); }
            catch (Exception e) { c.Warnings.Add(e.Message); }
            if (res == null) { c.NoResults = true; return c; }
            c.Converged = res.Converged;
            c.Iterations = res.Iterations;
            c.Warnings.AddRange(res.Warnings);

            int n = ca.CableCount;
            // Cables are numbered from 1 to CableCount, and the same index is used into the TI, TJ
            // and State arrays.
            for (int i = 1; i <= n; i++)
            {
                int ji = ca.GetCableJointI(i), jj = ca.GetCableJointJ(i);
                if (!towerJoints.Contains(ji) && !towerJoints.Contains(jj)) continue;
                var row = new TowerMastCheckRow { Cable = i, JointI = ji, JointJ = jj };
                double ti = At(res.TI, i), tj = At(res.TJ, i);
                // The larger end tension is used, with NaN treated as MinValue so one missing end
                // does not hide the other: 12000 and 12500 give 12.5, and with a limit of 25 the
                // ratio is 0.5.
                double m = Math.Max(double.IsNaN(ti) ? double.MinValue : ti, double.IsNaN(tj) ? double.MinValue : tj);
                if (m > double.MinValue) { row.TensionKN = m / 1000.0; row.Ratio = row.TensionKN / p.MaxTensionKN; }
                if (res.State != null && i < res.State.Length) row.State = res.State[i].ToString();
                // A row is Ok only if the case converged and its ratio is known and no more than 1
                // (within 1e-12), so a row whose Ratio is NaN is never Ok.
                row.Ok = res.Converged && !double.IsNaN(row.Ratio) && row.Ratio <= 1.0 + 1e-12;
                c.Rows.Add(row);
            }
            return c;
        }

        /// <summary>
        /// At returns NaN for a null array or an out-of-range index rather than throwing.
        /// </summary>
        private static double At(double[] a, int i) { return a != null && i >= 0 && i < a.Length ? a[i] : double.NaN; }
    }
}
