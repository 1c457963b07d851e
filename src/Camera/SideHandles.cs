/*
 * Builds two grabbable handles, one on each side of a root object, and tracks them so they can be
 * removed again. Attach sizes the handles from the asset bounds and the shell's half-extents, then
 * calls BuildHandle once per side. Each call makes a mesh child, a trigger capsule collider and a
 * GenericGrip, then registers that grip with the grab host. Everything built is gathered in a
 * HandleSet whose Dispose takes the grips off the host's list and destroys the objects. Attach
 * disposes that set itself when building throws.
 */
using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Core;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering;

namespace BonelabCinematicCamera.Camera
{
    public static class SideHandles
    {
        private const float HandlePriority = 30f;
        private const string HandleObjectName = "CinematicSideHandle";

        /// <summary>
        /// Always sets report and returns null when the assets cannot load, when the model has no
        /// length, or on an exception. For example, halfExtents.y = 0.1 gives 0.205 m wanted, which
        /// lies inside the 0.10–0.42 limits.
        /// </summary>
        public static HandleSet Attach(GameObject root, GrabComponents grab, HandleAssets assets, Vector3 halfExtents, Vector3 centre, out string report)
        {
            report = "not attached";
            if (root == null || assets == null || !assets.EnsureLoaded())
            {
                report = "handle assets unavailable" + (assets?.LoadError != null ? ": " + assets.LoadError : string.Empty);
                return null;
            }

            var set = new HandleSet { Grab = grab };
            try
            {
                Bounds model = assets.ModelBounds;
                Bounds shaft = assets.ShaftBounds;
                // Guards the division by model.size.x on the scale line below.
                if (model.size.x < 0.0001f)
                {
                    report = "handle model has no length";
                    return null;
                }

                // The bar spans about the shell's height, within fixed limits.
                float wanted = Mathf.Clamp(halfExtents.y * 2.05f, 0.10f, 0.42f);
                // Maps the model's x length onto the wanted height: 0.205 m wanted over a 0.5 m
                // model gives scale 0.41.
                float scale = wanted / model.size.x;
                // Radius is half the shaft's larger cross-section, taken into world units. A shaft
                // 0.06 by 0.05 at scale 0.41 gives 0.06 × 0.5 × 0.41 ≈ 0.0123, just above the
                // 0.012 floor.
                float shaftRadius = Mathf.Clamp(Mathf.Max(shaft.size.y, shaft.size.z) * 0.5f * scale, 0.012f, 0.045f);
                // Keeping the length at least 2.2 radii makes it exceed the diameter, so Unity
                // treats the collider as a capsule rather than a sphere.
                float shaftLength = Mathf.Max(shaftRadius * 2.2f, shaft.size.x * scale);
                // Stand them just outside the shell.
                float sideOffset = halfExtents.x + (model.extents.z * scale);

                // The right handle is built first, then the left. A null grip still adds the
                // handle object to the set.
                set.Add(BuildHandle(root, grab, assets, true, sideOffset, centre, shaft, shaftLength, shaftRadius, scale, out Grip rightGrip), rightGrip);
                set.Add(BuildHandle(root, grab, assets, false, sideOffset, centre, shaft, shaftLength, shaftRadius, scale, out Grip leftGrip), leftGrip);

                int grips = set.Grips.Count;
                report = $"{set.Count} handle(s), {grips} grip(s), {wanted:0.000} m tall, bar {shaftLength:0.000} m x {(shaftRadius * 2f):0.000} m across";
                // Happens when AttachGrip failed for both sides; the set is still returned.
                if (grips == 0)
                {
                    ModLog.Warn("The handles were built but carry no grips, so they cannot be held.");
                }
                return set;
            }
            catch (Exception ex)
            {
                report = "failed: " + ModLog.Describe(ex);
                ModLog.Error("Attaching the side handles failed.", ex);
                // Removes whatever handles were already added before the throw.
                set.Dispose();
                return null;
            }
        }

        private static GameObject BuildHandle(GameObject root, GrabComponents grab, HandleAssets assets, bool rightSide, float sideOffset, Vector3 centre, Bounds shaft, float shaftLength, float shaftRadius, float scale, out Grip grip)
        {
            grip = null;

            var handle = new GameObject(HandleObjectName + (rightSide ? "Right" : "Left"));
            // Starts inactive so the components added below are configured before Unity runs their
            // Awake and OnEnable, which happens on SetActive(true).
            handle.SetActive(false);
            handle.transform.SetParent(root.transform, false);
            handle.layer = root.layer;

            Vector3 side = rightSide ? Vector3.right : Vector3.left;
            handle.transform.localPosition = centre + (side * sideOffset);
            // Mirrored rotations point each handle's local z back toward the centre, matching the
            // sideOffset that pushes it out by the model's z extent.
            handle.transform.localRotation = rightSide
                ? Quaternion.LookRotation(Vector3.left, Vector3.back)
                : Quaternion.LookRotation(Vector3.right, Vector3.forward);
            handle.transform.localScale = Vector3.one * scale;

            var meshGo = new GameObject("HandleMesh");
            meshGo.transform.SetParent(handle.transform, false);
            meshGo.layer = handle.layer;
            var filter = meshGo.AddComponent<MeshFilter>();
            // Assigns the shared mesh and material from the assets, so every handle renders the
            // same instances.
            filter.sharedMesh = assets.Mesh;
            var renderer = meshGo.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = assets.Material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;

            // The collider is a capsule along the bar, sized in world units
            // rather than in the model's scaled units.
            CapsuleCollider capsule = BuildShaftCollider(handle, shaft, shaftLength, shaftRadius, scale);

            // May be null. The handle is kept anyway, and RegisterWithHost then returns early.
            grip = AttachGrip(handle, grab, capsule, shaftRadius);

            handle.SetActive(true);
            RegisterWithHost(grip, handle, grab);
            return handle;
        }

        private static CapsuleCollider BuildShaftCollider(GameObject handle, Bounds shaft, float length, float radius, float scale)
        {
            var go = new GameObject("HandleShaft");
            go.transform.SetParent(handle.transform, false);
            go.layer = handle.layer;

            // Scale the child by the inverse of the parent's scale so the
            // capsule reads at its own size whatever scale the handle has.
            float undo = scale > 0.00001f ? 1f / scale : 1f;
            // Scale 0.41 gives undo ≈ 2.44, so the child's world scale is 1 and the radius and
            // height stay in world units. A near-zero scale falls back to 1 to avoid dividing by
            // zero.
            go.transform.localScale = Vector3.one * undo;
            // The parent's scale still applies to this position, so the shaft centre is given in
            // model units.
            go.transform.localPosition = shaft.center;

            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.direction = 0; // X
            capsule.radius = radius;
            capsule.height = Mathf.Max(radius * 2.2f, length);
            capsule.center = Vector3.zero;
            // As a trigger it gives no collision response and only serves as the grip's collider.
            capsule.isTrigger = true;
            return capsule;
        }

        /// <summary>
        /// One grip per handle, aimed at the collider along its bar:
        /// throwable, unbreakable and with no limit on grip distance.
        /// </summary>
        private static Grip AttachGrip(GameObject handle, GrabComponents grab, CapsuleCollider shaft, float radius)
        {
            // Any exception is logged and yields null, leaving the handle without a grip.
            try
            {
                var generic = handle.AddComponent<GenericGrip>();
                generic.isThrowable = true;
                generic.priority = HandlePriority;
                generic.minBreakForce = float.PositiveInfinity;
                generic.maxBreakForce = float.PositiveInfinity;
                generic.defaultGripDistance = float.PositiveInfinity;
                generic.gripDistance = float.PositiveInfinity;
                generic.gripDistanceSqr = float.PositiveInfinity;
                generic.radius = radius;
                generic.gripOptions = InteractionOptions.Pinchable | InteractionOptions.Grippable;
                // Falls back to the handle's own transform when there is no shaft collider.
                generic.targetTransform = shaft != null ? shaft.transform : generic.transform;

                if (shaft != null)
                {
                    // The shaft is this grip's only collider; the additional list is left empty.
                    generic.gripColliders = new Il2CppReferenceArray<Collider>(new Collider[] { shaft });
                    generic.additionalGripColliders = new Il2CppReferenceArray<Collider>(0);

                    var targets = new Il2CppSystem.Collections.Generic.List<Collider>();
                    targets.Add(shaft);
                    generic._targetColliders = targets;
                }

                // A false result only logs a warning; the grip is still returned.
                if (!GripTemplate.ApplyHandle(generic))
                {
                    ModLog.Warn("No donor grip was available for a handle, so it may not be grabbable.");
                }
                return generic;
            }
            catch (Exception ex)
            {
                ModLog.Error("A handle grip could not be attached.", ex);
                return null;
            }
        }

        /// <summary>
        /// Links the grip to its host and adds it to the host's grip list so
        /// engine queries that walk the host's grips can find the handles.
        /// </summary>
        private static void RegisterWithHost(Grip grip, GameObject handle, GrabComponents grab)
        {
            if (grip == null || grab?.Host == null)
            {
                return;
            }

            // Each of the three steps has its own try, so a failure in one does not skip the ones
            // after it.
            try
            {
                var iface = grab.Host.TryCast<IGrippable>();
                // A host that is not an IGrippable leaves grip.Host unset.
                if (iface != null)
                {
                    grip.Host = iface;
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("A handle grip could not be linked to its host: " + ModLog.Describe(ex));
            }

            try
            {
                grab.Host.DecorateHostOnChildGrips(handle.transform);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Host decoration skipped: " + ModLog.Describe(ex));
            }

            try
            {
                var grips = grab.Host._grips;
                if (grips == null)
                {
                    return;
                }

                // Matches by instance ID, so a grip already in the list is not added twice,
                // whatever put it there.
                for (int i = 0; i < grips.Count; i++)
                {
                    if (grips[i] != null && grips[i].GetInstanceID() == grip.GetInstanceID())
                    {
                        return;
                    }
                }
                grips.Add(grip);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "A handle grip could not be added to its host's list: " + ModLog.Describe(ex));
            }
        }

        /// <summary>Tracks the handle objects and grips so they can be removed.</summary>
        public sealed class HandleSet : IDisposable
        {
            /// <summary>
            /// Handle root objects, counted even when their grip is null.
            /// </summary>
            private readonly List<GameObject> _objects = new List<GameObject>();
            private bool _disposed;
            /// <summary>
            /// Set by Attach so Dispose can reach the host's grip list.
            /// </summary>
            internal GrabComponents Grab;

            public List<Grip> Grips { get; } = new List<Grip>();
            public int Count => _objects.Count;
            public bool IsEmpty => _objects.Count == 0;

            internal void Add(GameObject handle, Grip grip)
            {
                _objects.Add(handle);
                if (grip != null)
                {
                    Grips.Add(grip);
                }
            }

            public void Dispose()
            {
                // Makes Dispose idempotent: only the first call does any work.
                if (_disposed)
                {
                    return;
                }
                _disposed = true;

                // Grips come off the host's list before their objects are destroyed. Exceptions
                // are swallowed so the object cleanup still runs.
                if (Grab?.Host != null)
                {
                    try
                    {
                        var hostGrips = Grab.Host._grips;
                        // A null host list ends the loop at once.
                        for (int g = 0; hostGrips != null && g < Grips.Count; g++)
                        {
                            if (Grips[g] != null)
                            {
                                hostGrips.Remove(Grips[g]);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                for (int i = 0; i < _objects.Count; i++)
                {
                    // Unity's equality treats already-destroyed objects as null, so they are
                    // skipped.
                    if (_objects[i] == null)
                    {
                        continue;
                    }
                    try
                    {
                        // Unity defers the actual destruction to the end of the frame.
                        UnityEngine.Object.Destroy(_objects[i]);
                    }
                    catch
                    {
                    }
                }

                // After clearing, Count is 0 and IsEmpty is true.
                _objects.Clear();
                Grips.Clear();
            }
        }
    }
}
