using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// Physics settings for a grabbable camera body.
    ///
    /// Each setting is written both to the live rigidbody and to Marrow's
    /// cached RigidbodyInfo, so Marrow re-applying its cached settings does
    /// not undo the change.
    /// </summary>
    public static class BodyPhysics
    {
        /// <summary>
        /// This flag is static, so the cache-write warning is logged at most once per process,
        /// across all cameras.
        /// </summary>
        private static bool _cacheFailureLogged;

        /// <summary>
        /// Re-reads the rigidbody from Marrow when the held reference is
        /// gone, for example after Marrow replaced it. Returns whether a new
        /// rigidbody was adopted.
        /// </summary>
        public static bool Rebind(GrabComponents components)
        {
            if (components == null)
            {
                return false;
            }

            // A live reference means no rebind. Unity's == null also treats a destroyed rigidbody
            // as null, so a destroyed one counts as gone.
            if (components.Rigidbody != null)
            {
                return false;
            }

            UnityEngine.Rigidbody rigidbody = null;

            try
            {
                MarrowBody body = components.Body;
                if (body != null)
                {
                    // The lookups run in order: Marrow's own field, then a component on the body,
                    // then the host's parents.
                    if (body.HasRigidbody)
                    {
                        rigidbody = body._rigidbody;
                    }

                    if (rigidbody == null)
                    {
                        rigidbody = body.GetComponent<UnityEngine.Rigidbody>();
                    }
                }

                if (rigidbody == null && components.Host != null)
                {
                    rigidbody = components.Host.GetComponentInParent<UnityEngine.Rigidbody>();
                }
            }
            catch (System.Exception ex)
            {
                // A failed lookup is only logged at debug level, and the method then returns
                // false.
                ModLog.Debug(
                    () => "Looking for a rebuilt rigidbody failed: " +
                    ModLog.Describe(ex));
            }

            if (rigidbody == null)
            {
                return false;
            }

            components.Rigidbody = rigidbody;
            // RigidbodyGeneration goes up by one each time a new rigidbody is adopted.
            components.RigidbodyGeneration++;

            // A fresh rigidbody carries none of the pass-through setup; the
            // next enforce re-captures and re-applies it.
            components.PassThroughGeneration = 0;

            ModLog.Debug(() => "Rigidbody rebuilt by Marrow; physics settings re-applied.");
            return true;
        }

        /// <summary>
        /// Writes a settings change into Marrow's cached rigidbody info, so
        /// the change also holds when Marrow applies that info later, even
        /// if the rigidbody is currently gone.
        /// </summary>
        private static void WriteCache(
            GrabComponents components, System.Action<RigidbodyInfo> write)
        {
            // With null components or no Marrow body, there is no cache to write and the call does
            // nothing.
            MarrowBody marrowBody = components != null ? components.Body : null;
            if (marrowBody == null)
            {
                return;
            }

            try
            {
                RigidbodyInfo info =
                    marrowBody._cachedRigidbodyInfo;
                // A missing cached info is skipped silently. Only an exception is reported, and
                // only once.
                if (info != null)
                {
                    write(info);
                }
            }
            catch (System.Exception ex)
            {
                if (_cacheFailureLogged)
                {
                    return;
                }

                _cacheFailureLogged = true;
                ModLog.Warn(
                    "Could not update Marrow's cached rigidbody settings; a prop " +
                    "that hibernates may wake with stale physics: " +
                    ModLog.Describe(ex));
            }
        }

        public static void SetGravity(GrabComponents components, bool useGravity)
        {
            UnityEngine.Rigidbody rigidbody = components != null ? components.Rigidbody : null;
            if (rigidbody != null)
            {
                // A match on the live body returns before the cache write. The cache is written
                // only when the live value changed or there is no rigidbody.
                if (rigidbody.useGravity == useGravity)
                {
                    return;
                }

                rigidbody.useGravity = useGravity;
            }

            WriteCache(components, info => info.useGravity = useGravity);
        }

        public static void SetKinematic(GrabComponents components, bool isKinematic)
        {
            UnityEngine.Rigidbody rigidbody = components != null ? components.Rigidbody : null;
            if (rigidbody != null)
            {
                if (rigidbody.isKinematic == isKinematic)
                {
                    return;
                }

                // Clear any motion before the body turns kinematic.
                if (isKinematic)
                {
                    rigidbody.velocity = UnityEngine.Vector3.zero;
                    rigidbody.angularVelocity = UnityEngine.Vector3.zero;
                }

                rigidbody.isKinematic = isKinematic;
            }

            WriteCache(components, info => info.isKinematic = isKinematic);
        }

        public static void SetConstraints(
            GrabComponents components, RigidbodyConstraints constraints)
        {
            UnityEngine.Rigidbody rigidbody = components != null ? components.Rigidbody : null;
            if (rigidbody != null)
            {
                if (rigidbody.constraints == constraints)
                {
                    return;
                }

                rigidbody.constraints = constraints;
            }

            WriteCache(components, info => info.constraints = constraints);
        }

        /// <summary>
        /// Mass and drag, written onto the live body and into Marrow's
        /// cached info alike.
        /// </summary>
        public static void SetMass(
            GrabComponents components, float mass, float drag, float angularDrag)
        {
            // Unlike the other setters, this one never short-circuits and always writes both the
            // live body and the cache.
            UnityEngine.Rigidbody rigidbody = components != null ? components.Rigidbody : null;
            if (rigidbody != null)
            {
                rigidbody.mass = mass;
                rigidbody.drag = drag;
                rigidbody.angularDrag = angularDrag;
            }

            WriteCache(components, info =>
            {
                info.mass = mass;
                info.drag = drag;
                info.angularDrag = angularDrag;
            });
        }

        public static void EnsureCollisionDetection(GrabComponents components)
        {
            UnityEngine.Rigidbody rigidbody = components != null ? components.Rigidbody : null;
            if (rigidbody != null)
            {
                // Collisions are only ever switched on here, never off.
                if (rigidbody.detectCollisions)
                {
                    return;
                }

                rigidbody.detectCollisions = true;
            }

            WriteCache(components, info => info.detectCollisions = true);
        }

        /// <summary>
        /// Leaves the body in the state an ordinary prop wakes up as: free
        /// constraints, dynamic, gravity on, collisions on.
        /// </summary>
        public static void MakeOrdinary(GrabComponents components)
        {
            // Each setter skips itself when its value is already in place, so calling this
            // repeatedly costs little.
            SetConstraints(components, RigidbodyConstraints.None);
            SetKinematic(components, false);
            SetGravity(components, true);
            EnsureCollisionDetection(components);
        }

        /// <summary>
        /// Keeps the grab volume enabled only while the body has a rigidbody
        /// and its collider is enabled; a change resets the pass-through
        /// generation.
        /// </summary>
        public static void SyncGrabVolume(GrabComponents components)
        {
            UnityEngine.Collider volume = components != null ? components.GrabVolume : null;
            if (volume == null)
            {
                return;
            }

            // A missing collider counts as enabled, but without a rigidbody the volume is always
            // off.
            bool colliderEnabled = components.Collider == null || components.Collider.enabled;
            bool wanted = components.Rigidbody != null && colliderEnabled;
            if (volume.enabled == wanted)
            {
                return;
            }

            volume.enabled = wanted;
            // Any toggle clears the pass-through generation, as Rebind does, so pass-through is
            // set up again.
            components.PassThroughGeneration = 0;
        }

        /// <summary>
        /// Whether any hand currently holds the camera: our own grab
        /// tracking, or any hand Marrow has on the camera's host.
        /// </summary>
        public static bool IsHeldByAnyone(GrabComponents components, UnityEngine.GameObject root)
        {
            // Our own grab tracking is checked first. Marrow's hand list is consulted only when
            // that finds no hold.
            if (GrabSystem.IsHeld(components, root))
            {
                return true;
            }

            try
            {
                InteractableHost host = components != null ? components.Host : null;
                // Any hand on the host counts, whoever it belongs to.
                return host != null && host._hands != null && host._hands.Count > 0;
            }
            catch
            {
                // The host may already be destroyed.
                return false;
            }
        }
    }
}
