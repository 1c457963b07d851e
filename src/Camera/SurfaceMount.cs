using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Util;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// Stands the camera on a nearby surface. The camera sits at a fixed offset
    /// in that surface's own frame, so when the surface turns the camera turns
    /// with it.
    /// </summary>
    internal sealed class SurfaceMount
    {
        private readonly Transform _target;
        private readonly Rigidbody _body;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        private SurfaceMount(Transform target, Rigidbody body, string label)
        {
            _target = target;
            _body = body;
            Label = label;
        }

        /// <summary>What the surface is called, for confirming a snap.</summary>
        public string Label { get; }
        /// <summary>
        /// False once the target is destroyed or inactive in the hierarchy; any exception also
        /// counts as invalid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                try
                {
                    return _target != null && _target.gameObject.activeInHierarchy;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Finds a surface near the camera, skipping the camera's own colliders
        /// and the player's rig, and lets the policy pick among the rest by
        /// distance and whether they are physical.
        /// </summary>
        public static SurfaceMount Find(GameObject self, Vector3 centre, float radius)
        {
            Collider[] colliders;
            try
            {
                // Two layer bits are masked out, and triggers are ignored.
                int mask = ~(32 | ModLayers.HudBit);
                colliders = Physics.OverlapSphere(centre, radius, mask, QueryTriggerInteraction.Ignore);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Surface search failed: " + ModLog.Describe(ex));
                return null;
            }

            if (colliders == null || colliders.Length == 0)
            {
                return null;
            }

            Transform player = null;
            try
            {
                RigManager rig = BoneLib.Player.RigManager;
                if (rig != null)
                {
                    player = rig.transform;
                }
            }
            catch
            {
            }

            // The three lists share one index, which is what the policy returns.
            var candidates = new List<Collider>();
            var distances = new List<float>();
            var physical = new List<bool>();
            foreach (Collider collider in colliders)
            {
                if (collider == null)
                {
                    continue;
                }
                Transform transform = collider.transform;

                if (self != null && transform.IsChildOf(self.transform))
                {
                    continue;
                }
                if (player != null && transform.IsChildOf(player))
                {
                    continue;
                }

                candidates.Add(collider);
                distances.Add(DistanceTo(collider, centre));
                physical.Add(collider.attachedRigidbody != null);
            }

            int index = SurfaceMountPolicy.Pick(distances, physical);
            // A negative index means no surface was chosen, including when every collider was
            // skipped.
            if (index < 0)
            {
                return null;
            }

            Collider chosen = candidates[index];
            Rigidbody body = chosen.attachedRigidbody;
            // A collider on a rigidbody mounts to the body's transform, so the body's own motion
            // is followed.
            Transform target = body != null ? body.transform : chosen.transform;
            return new SurfaceMount(target, body, CleanName(target.name));
        }

        private static float DistanceTo(Collider collider, Vector3 point)
        {
            try
            {
                // A non-convex MeshCollider is the only one Unity will not answer
                // ClosestPoint for.
                MeshCollider mesh = collider.TryCast<MeshCollider>();
                if (mesh != null && !mesh.convex)
                {
                    return Vector3.Distance(collider.bounds.ClosestPoint(point), point);
                }
                return Vector3.Distance(collider.ClosestPoint(point), point);
            }
            catch
            {
                // A collider that cannot be measured reports MaxValue.
                return float.MaxValue;
            }
        }

        /// <summary>
        /// The surface's hierarchy name, cut before any bracket and trimmed;
        /// "SURFACE" when there is nothing usable to show.
        /// </summary>
        private static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "SURFACE";
            }
            int cut = name.IndexOfAny(new[] { '(', '[' });
            // Cutting only when cut > 0 means a name that starts with a bracket is kept whole.
            // "Crate (3)" becomes "Crate", while "(3)" stays "(3)".
            string head = cut > 0 ? name.Substring(0, cut) : name;
            head = head.Trim();
            return head.Length > 0 ? head : "SURFACE";
        }

        /// <summary>
        /// Records where the camera sits relative to the surface at this
        /// instant, so it holds where it was put rather than snapping to the
        /// surface's centre.
        /// </summary>
        public void Capture(Transform camera)
        {
            if (camera == null || !IsValid)
            {
                return;
            }

            // Capture always reads the visual pose, the same one visual frames use in TryGetPose.
            GetSurfacePose(visual: true, out Vector3 origin, out Quaternion orientation);

            Quaternion inverse = Quaternion.Inverse(orientation);
            // The offset is stored in the surface's frame, and TryGetPose inverts it as origin +
            // orientation * local. With no movement, that returns exactly the captured pose.
            _localPosition = inverse * (camera.position - origin);
            _localRotation = inverse * camera.rotation;
        }

        public bool TryGetPose(bool visual, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;
            if (!IsValid)
            {
                return false;
            }

            GetSurfacePose(visual, out Vector3 origin, out Quaternion orientation);
            position = origin + (orientation * _localPosition);
            rotation = orientation * _localRotation;
            return true;
        }

        private void GetSurfacePose(bool visual, out Vector3 position, out Quaternion rotation)
        {
            // The rigidbody updates in fixed steps, so it is read only for
            // physics frames; visual frames track the transform instead.
            if (!visual && _body != null)
            {
                position = _body.position;
                rotation = _body.rotation;
                return;
            }

            position = _target.position;
            rotation = _target.rotation;
        }
    }
}
