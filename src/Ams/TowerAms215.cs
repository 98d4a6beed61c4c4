using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Capability probes of AMS Pro 2.15 (tags, frame replace, rollback). Every other probe goes
    /// through <see cref="Implements"/>, so a host lacking an interface reads as "not available".
    /// </summary>
    public static class TowerAms215Probe
    {
        /// <summary>True when the host object implements AMSPRO.&lt;interfaceName&gt;, matched by full name.</summary>
        public static bool Implements(IAMSApi api, string interfaceName)
        {
            if (api == null) return false;
            try { return api.GetType().GetInterfaces().Any(t => t.FullName == "AMSPRO." + interfaceName); }
            catch (Exception) { return false; }
        }

        public static bool Tags(IAMSApi api) { return Implements(api, "IAMSTagsApi"); }

        /// <summary>Replacing a previous tower needs its tags and the frame delete.</summary>
        public static bool Replace(IAMSApi api) { return Tags(api) && Implements(api, "IAMSModelEditApi2"); }

        public static bool CanRollback(IAMSApi api, IAMSTransaction tx) { return api != null && tx is IAMSTransaction2; }
    }

    /// <summary>
    /// Tower frames on AMS Pro 2.15: found by their tower-id tag, tagged after a write, deleted for a
    /// replace, and the undo-group rollback.
    /// </summary>
    public static class TowerAms215
    {
        public const string KGroup = "AMS.Group";
        public const string KRole = "AMS.Role";
        public const string KTowerRole = "AMS.TowerRole";
        public const string KTowerId = "AMS.TowerId";

        /// <summary>The frames tagged with this tower id, in index order; empty without the tag API.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<int> FindPrevious(IAMSApi api, string towerId)
        {
            if (!TowerAms215Probe.Tags(api)) return new List<int>();
            return ((IAMSTagsApi)api).FindByTag(TaggedElementKind.Frame, KTowerId, towerId ?? "").OrderBy(f => f).ToList();
        }

        /// <summary>Tags every frame written by this export (mine) with its group, roles and tower id; returns the frames tagged.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int WriteTags(IAMSApi api, int[] frameOf, bool[] mine, TowerTagSet tags)
        {
            var t = (IAMSTagsApi)api;
            var done = new HashSet<int>();
            for (int i = 0; i < frameOf.Length && i < mine.Length && i < tags.Group.Length; i++)
            {
                int f = frameOf[i];
                // Several members can share one frame; the first one tags it.
                if (!mine[i] || f <= 0 || !done.Add(f)) continue;
                t.SetTag(TaggedElementKind.Frame, f, KGroup, tags.Group[i]);
                t.SetTag(TaggedElementKind.Frame, f, KRole, tags.Role[i]);
                t.SetTag(TaggedElementKind.Frame, f, KTowerRole, tags.TowerRole[i]);
                t.SetTag(TaggedElementKind.Frame, f, KTowerId, tags.TowerId);
            }
            return done.Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int DeleteFrames(IAMSApi api, List<int> frames)
        {
            return ((IAMSModelEditApi2)api).DeleteFrames(frames);
        }

        /// <summary>Rolls the transaction back; false when the host cannot.</summary>
        public static bool Rollback(IAMSTransaction tx)
        {
            var t2 = tx as IAMSTransaction2;
            if (t2 == null) return false;
            t2.Rollback();
            return true;
        }

        /// <summary>Frames per AMS.Role tag ("?" when untagged).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<string, int> CountByRole(IAMSApi api, List<int> frames)
        {
            var t = (IAMSTagsApi)api;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (int f in frames)
            {
                string role = t.GetTag(TaggedElementKind.Frame, f, KRole) ?? "?";
                int c; counts.TryGetValue(role, out c);
                counts[role] = c + 1;
            }
            return counts;
        }
    }
}
