using System.Collections.Generic;

namespace DRADEREX.AddIns.Tower.Shared
{
    /// <summary>
    /// Синхронізація вибраного вузла з хостом.
    /// </summary>
    public static class SelectionSync
    {
        /// <summary>Чи треба підтягнути вибір з API (вибір у іншому вікні).</summary>
        public static bool HostDiffers(int hostSelectedJoint, int addInJoint)
        {
            // Joint numbers below 1 mean the host has no selection, which never triggers a pull.
            if (hostSelectedJoint < 1) return false;
            return hostSelectedJoint != addInJoint;
        }

        public static int PickPrimary(IList<int> selectedJoints)
        {
            // This returns 0 for no selection, matching the below-1 rule above; otherwise it
            // returns the first entry.
            if (selectedJoints == null || selectedJoints.Count == 0) return 0;
            return selectedJoints[0];
        }
    }
}
