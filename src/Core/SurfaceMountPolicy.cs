using System.Collections.Generic;

namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// What the mount chord should do on a given press: a mounted camera
    /// ALWAYS detaches; otherwise it mounts onto whatever surface is in
    /// reach, or does nothing when there is none. Unmounting is never
    /// blocked by having no surface.
    /// </summary>
    public enum SurfaceMountAction
    {
        NoSurface,
        Attach,
        Detach
    }

    /// <summary>
    /// Mount-onto-surface decisions, pure so the choice is testable without
    /// Unity: what the chord does (mounted always detaches; otherwise it
    /// attaches to whatever is in reach), which surface wins when several
    /// are (closest, unless a moving one is at most
    /// <see cref="MovingPreferenceMetres"/> farther away), and the follow
    /// gate that must never fight someone holding the camera.
    /// </summary>
    public static class SurfaceMountPolicy
    {
        /// <summary>
        /// How much more than the closest surface a moving surface may be
        /// away and still win the pick. Bounded on purpose: a glider passing
        /// overhead must not outrank a wall you are pointing at.
        /// </summary>
        public const float MovingPreferenceMetres = 0.05f;

        /// <summary>
        /// What one chord press should do, given whether the camera is
        /// mounted and whether a surface is in reach.
        /// </summary>
        public static SurfaceMountAction OnChord(
            bool mounted, bool surfaceInReach)
        {
            // A mounted camera detaches even when no surface is in reach.
            if (mounted)
            {
                return SurfaceMountAction.Detach;
            }

            return surfaceInReach
                ? SurfaceMountAction.Attach
                : SurfaceMountAction.NoSurface;
        }

        /// <summary>
        /// Mounted cameras follow only while we have authority and nobody
        /// holds them: a grab or a throw must win instantly, and a remote
        /// owner's camera is displayed, never driven from here.
        /// </summary>
        public static bool ShouldFollow(
            bool mounted, bool heldByAnyone, bool hasAuthority)
        {
            // This returns false when not mounted, whatever the hold or authority state.
            return mounted && hasAuthority && !heldByAnyone;
        }

        /// <summary>
        /// Which candidate wins the aim. Returns the index into the
        /// parallel arrays, or -1 when there are none: the closest
        /// surface wins unless a moving one is within
        /// <see cref="MovingPreferenceMetres"/> of it, in which case the
        /// closest moving one wins.
        /// </summary>
        public static int Pick(IReadOnlyList<float> distances,
            IReadOnlyList<bool> moving)
        {
            // A null or empty list gives -1. The moving list must have at least as many entries as
            // distances, or indexing runs out of range.
            if (distances == null || moving == null || distances.Count == 0)
            {
                return -1;
            }

            int closest = 0;
            for (int i = 1; i < distances.Count; i++)
            {
                // The comparison is strict, so on a tie the earlier index stays closest.
                if (distances[i] < distances[closest])
                {
                    closest = i;
                }
            }

            // When the closest surface is itself moving, it wins outright.
            if (moving[closest])
            {
                return closest;
            }

            // With a wall at 1.00 m, a moving surface at 1.04 m wins, but one at 1.06 m loses to
            // the wall.
            float ceiling = distances[closest] + MovingPreferenceMetres;
            int best = -1;
            for (int i = 0; i < distances.Count; i++)
            {
                // The nearest qualifying moving surface wins, and on a tie the earliest one does.
                if (moving[i] && distances[i] <= ceiling
                    && (best < 0 || distances[i] < distances[best]))
                {
                    best = i;
                }
            }

            return best < 0 ? closest : best;
        }
    }
}
