using UnityEngine;
using BoneLib;
using Il2CppSLZ.Marrow;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// Anchors the camera beside the object held in the right hand (falling back to the left hand)
    /// and tracks its position and rotation, so the weapon and its aim direction stay on screen.
    /// The offsets are configurable.
    /// </summary>
    public sealed class GunSideTrackingPreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.GunSideTracking;
        public bool RequiresKinematic => true;

        /// <summary>
        /// Fixed tuning, independent of the user's damping settings.
        /// </summary>
        private const float PositionDamping = 0.06f;
        private const float RotationDamping = 0.25f;
        private const float MaxRotationSpeed = 360f;

        private Vector3 _smoothedPosition;
        private Quaternion _smoothedRotation = Quaternion.identity;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            _smoothedPosition = context.CameraPosition;
            _smoothedRotation = context.CameraRotation;
            _initialised = true;
        }

        public void Exit() => _initialised = false;

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(context);

            Transform weapon = ResolveWeaponTransform();
            // With nothing held the preset drives nothing; the smoothed pose is kept, so a later
            // grab eases from the last pose.
            if (weapon == null) return PresetMotion.None;

            var settings = context.Settings;

            // Offsets are in the weapon's local space: x to its right, y up, and back against its
            // forward axis.
            Vector3 localOffset = new Vector3(settings.GunSideOffset, settings.GunUpOffset, -settings.GunBackOffset);
            Vector3 target = weapon.TransformPoint(localOffset);
            // The camera copies the weapon's rotation, so the view points where the weapon points.
            Quaternion targetRotation = weapon.rotation;

            _smoothedPosition = SmoothingMath.MoveTowardsSmoothed(
                _smoothedPosition, target, PositionDamping, 0f, deltaTime);
            _smoothedRotation = SmoothingMath.RotateTowardsSmoothed(
                _smoothedRotation, targetRotation, RotationDamping, MaxRotationSpeed, deltaTime);

            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _smoothedPosition,
                Rotation = _smoothedRotation,
            };
        }

        /// <summary>Returns the transform of the weapon in the dominant (right) hand, falling back to the left.</summary>
        private static Transform ResolveWeaponTransform()
        {
            // Any exception from the hand or grip lookup counts as nothing held.
            try
            {
                // The left hand is used only when the right hand holds nothing.
                return HeldWeapon(global::BoneLib.Player.RightHand) ?? HeldWeapon(global::BoneLib.Player.LeftHand);
            }
            catch
            {
                // Weapon resolution is best-effort; null falls back gracefully.
                return null;
            }
        }

        private static Transform HeldWeapon(Hand hand)
        {
            if (hand == null) return null;
            GameObject held = BoneLib.Player.GetObjectInHand(hand);
            if (held == null) return null;
            // Prefer the weapon's own rigidbody/transform root over a child mesh so the rotation is level.
            Rigidbody rb = held.GetComponentInParent<Rigidbody>();
            // GetComponentInParent searches the held object and its ancestors, returning the
            // nearest rigidbody.
            return rb != null ? rb.transform : held.transform;
        }
    }
}
