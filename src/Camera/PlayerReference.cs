using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// Samples the player rig for the per-frame preset pipeline: the head, the feet, and a
    /// derived velocity.
    ///
    /// Velocity is computed from the sampled head position rather than read off a rigidbody.
    /// </summary>
    public sealed class PlayerReference
    {
        public bool IsValid { get; private set; }

        public Vector3 HeadPosition { get; private set; }
        public Vector3 HeadForward  { get; private set; } = Vector3.forward;

        /// <summary>The head's forward with pitch removed - see SmoothingMath.Flatten.</summary>
        public Vector3 HeadFlatForward { get; private set; } = Vector3.forward;
        public Quaternion HeadRotation { get; private set; } = Quaternion.identity;
        public Vector3 FootPosition { get; private set; }
        public Vector3 Velocity { get; private set; }

        private Vector3 _previousHeadPosition;
        private bool _hasPreviousSample;

        public void Sample(float deltaTime)
        {
            try
            {
                var head = BoneLib.Player.Head;
                var rig = BoneLib.Player.RigManager;

                // Both are required; without either, this frame has no player.
                if (head == null || rig == null)
                {
                    Invalidate();

                    return;
                }

                Vector3 headPosition = head.position;

                HeadPosition = headPosition;
                HeadForward  = head.forward;
                HeadFlatForward = SmoothingMath.Flatten(head.forward);
                HeadRotation = head.rotation;
                FootPosition = ResolveFootPosition(rig, headPosition);

                // The first sample after Invalidate has no previous point, and a zero deltaTime
                // would divide by zero.
                if (_hasPreviousSample && deltaTime > 0f)
                {
                    Vector3 measured = (headPosition - _previousHeadPosition) / deltaTime;

                    // Rig respawns and level-load blips would read as absurd speed; treat a wild
                    // sample as a discontinuity and report still rather than a velocity spike.
                    Velocity = measured.sqrMagnitude > 400f ? Vector3.zero : Vector3.Lerp(Velocity, measured, 0.35f);
                }
                else
                {
                    Velocity = Vector3.zero;
                }

                // Stored even when a spike was rejected, so the next sample measures from the new
                // place.
                _previousHeadPosition = headPosition;
                _hasPreviousSample = true;
                IsValid = true;
            }
            catch (System.Exception ex)
            {
                ModLog.Debug(() => "Player rig sample failed: " + ModLog.Describe(ex));

                Invalidate();
            }
        }

        private static Vector3 ResolveFootPosition(Il2CppSLZ.Marrow.RigManager rig, Vector3 headPosition)
        {
            try
            {
                var physicsRig = rig.physicsRig;

                if (physicsRig != null && physicsRig.feet != null)
                    return physicsRig.feet.transform.position;
            }
            catch
            {
                // Field access on a rig mid-teardown; the head-based guess below is good enough
                // until the next sample.
            }

            // Standing-height fallback below the head.
            return headPosition - new Vector3(0f, 1.6f, 0f);
        }

        private void Invalidate()
        {
            IsValid = false;
            Velocity = Vector3.zero;
            // The next valid sample then restarts velocity from zero instead of measuring across
            // the gap.
            _hasPreviousSample = false;
        }

        /// <summary>Packages the latest sample into the context a shot reads each frame.</summary>
        public PresetContext BuildContext(ModSettings settings, Vector3 cameraPosition,
                                          Quaternion cameraRotation, int obstacleMask, float cameraRadius)
        {
            // The head and foot fields keep their last valid values while invalid; consumers must
            // check HasPlayer.
            return new PresetContext
            {
                HasPlayer      = IsValid,
                HeadPosition   = HeadPosition,
                HeadForward    = HeadForward,
                HeadFlatForward = HeadFlatForward,
                HeadRotation   = HeadRotation,
                FootPosition   = FootPosition,
                PlayerVelocity = Velocity,

                CameraPosition = cameraPosition,
                CameraRotation = cameraRotation,

                Settings       = settings,

                ObstacleMask   = obstacleMask,
                CameraRadius   = cameraRadius
            };
        }
    }
}
