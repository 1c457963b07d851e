using System;
using System.Collections.Generic;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// The pure bookkeeping behind a multi-cam take, kept free of Unity and game types
    /// so it can be checked off-device. The runtime recorder only asks these questions.
    /// </summary>
    public static class MultiCamPlan
    {
        /// <summary>
        /// The filename tag for a camera. Defined once so the file name, the breadcrumbs
        /// and the status line can never disagree about which camera a file belongs to.
        /// </summary>
        public static string TagFor(int cameraId) => "Cam" + cameraId;

        /// <summary>
        /// The cameras allowed to ride along with a take, in the given order. The caller
        /// excludes the main recording camera and anything already recording (a second
        /// file suffix on the same camera would be a duplicate, not an angle).
        /// </summary>
        public static List<int> PickCompanions(IReadOnlyList<int> cameraIds, IReadOnlyList<bool> available,
                                               int primaryId, int limit)
        {
            // The main camera takes one of the limit's slots. A limit of 0 or 1 therefore leaves
            // nothing to pick.
            var picked = new List<int>();
            if (cameraIds == null || limit < 2) return picked;

            // This stops at limit - 1 companions, so with the main camera added the total never
            // exceeds the limit.
            for (var i = 0; i < cameraIds.Count && picked.Count < limit - 1; i++)
            {
                var id = cameraIds[i];
                if (id == primaryId) continue;
                // A null or short availability list counts the cameras it does not cover as
                // available.
                if (available != null && i < available.Count && !available[i]) continue;
                // A repeated id is only picked once.
                if (!picked.Contains(id)) picked.Add(id);
            }
            return picked;
        }

        /// <summary>True while a take owns the timeline (counting down or rolling).</summary>
        public static bool IsArmedOrRolling(RecordingState state) =>
            state == RecordingState.Countdown || state == RecordingState.Recording;
    }
}
