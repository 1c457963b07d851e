/*
 * Builds a grabbable, physics-driven camera prop and then manages how it is held and how it
 * collides. Attach adds a Rigidbody and BoxCollider from the settings and layout, then tries to
 * add the Marrow body, host, grip and force-pull components, writing failures into the shared
 * GrabComponents record. FinishActivation must run afterwards, once the object is active and
 * parented: it links the body, wires the grip to its host, re-applies the grip settings, enables
 * hovering and records the solid colliders that SetPassThrough toggles. The only static state is
 * the cached interactable layer index, which InvalidateLayerCache clears.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// Makes the camera grabbable by a Marrow hand. The grip's hand configuration comes from
    /// <see cref="GripTemplate"/>.
    /// </summary>
    public static class GrabSystem
    {
        /// <summary>
        /// -1 means not yet resolved; any value of 0 or more is returned directly by
        /// ResolveInteractableLayer until InvalidateLayerCache resets it.
        /// </summary>
        private static int _cachedLayer = -1;

        /// <summary>The index of the lowest layer set in the given layer mask, or 0 when none is set.</summary>
        public static int LayerIndexOf(GameLayers layer)
        {
            int bits = (int)layer;
            // Scans bits from 0 upward and returns the first set one, so a mask of 128 (only bit 7
            // set) gives 7. A multi-bit mask gives its lowest index. An empty mask gives 0, which
            // looks the same as a mask with only bit 0 set.
            for (int i = 0; i < 32; i++)
            {
                // At i = 31 the shift gives int.MinValue, and the AND still tests the sign bit
                // correctly.
                if ((bits & (1 << i)) != 0) return i;
            }
            return 0;
        }

        /// <summary>The hand interaction layer index, resolved once and cached.</summary>
        public static int ResolveInteractableLayer()
        {
            // A cached index short-circuits everything below, including reading the hand.
            if (_cachedLayer >= 0) return _cachedLayer;

            // Computed before the try, so both the early exits and the catch path return it. A
            // fallback is never cached, so a later call tries the hand again.
            int fallback = LayerIndexOf(GameLayers.Interactable);
            try
            {
                // The right hand is preferred; the left hand is used only when the right one is
                // null.
                var hand = Player.RightHand != null ? Player.RightHand : Player.LeftHand;
                if (hand == null)
                {
                    ModLog.Debug("No hand available yet; using the default Interactable layer.");
                    return fallback;
                }

                int mask = hand.hoverLayerMask.value;
                // An empty hover mask gives no information, so the default layer is returned and
                // nothing is cached.
                if (mask == 0) return fallback;

                // Prefer the canonical interactable layer when the hand advertises it.
                var candidates = new[]
                {
                    GameLayers.Interactable,
                    GameLayers.ItemReceiverRegularHand,
                    GameLayers.Default,
                };

                // Array order sets the priority: the first candidate whose bits overlap the mask
                // wins and is cached. If the mask holds the ItemReceiverRegularHand and Default
                // layers but not Interactable, the ItemReceiverRegularHand index is chosen.
                foreach (var candidate in candidates)
                {
                    if ((mask & (int)candidate) != 0)
                    {
                        int idx = LayerIndexOf(candidate);
                        _cachedLayer = idx;
                        ModLog.Info($"Grab layer resolved to index {idx} ({LayerMask.LayerToName(idx)}) " +
                                    $"from the hand hover mask 0x{mask:X}.");
                        return idx;
                    }
                }

                // Reached only when no candidate matched. The mask is nonzero here, so this loop
                // always finds a bit and caches the lowest one. The final return below is
                // therefore reached only through the catch.
                for (int i = 0; i < 32; i++)
                {
                    if ((mask & (1 << i)) != 0)
                    {
                        _cachedLayer = i;
                        ModLog.Warn($"Falling back to layer index {i} for grabbing; none of the " +
                                    "expected interactable layers were in the hand hover mask.");
                        return i;
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing is cached on failure, so the next call retries the hand.
                ModLog.Warn("Could not read the hand hover mask: " + ModLog.Describe(ex));
            }
            return fallback;
        }

        /// <summary>Forget the cached layer. Called after a level unload so it is re-resolved.</summary>
        public static void InvalidateLayerCache() => _cachedLayer = -1;

        /// <summary>
        /// Attach the rigidbody, box collider and Marrow grip stack to the given free-floating object,
        /// using a grip configured by <see cref="GripTemplate"/>.
        /// </summary>
        public static GrabComponents Attach(GameObject target, CameraLayout layout, ModSettings settings)
        {
            // This method throws on a null target, while the other public methods here return
            // silently.
            if (target == null) throw new ArgumentNullException(nameof(target));

            // Collects every component created. Any step that fails leaves its member null rather
            // than aborting the whole attach.
            var result = new GrabComponents();

            // --- Physics -------------------------------------------------------------------------
            result.Rigidbody = target.AddComponent<Rigidbody>();
            result.Rigidbody.mass = settings.CameraMass;
            // Gravity on and not kinematic, so the prop falls freely and is moved by forces such
            // as the hand's joint.
            result.Rigidbody.useGravity = true;
            result.Rigidbody.isKinematic = false;
            result.Rigidbody.drag = settings.LinearDamping;
            result.Rigidbody.angularDrag = settings.AngularDamping;
            result.Rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            // ContinuousDynamic is used only when the setting asks for it. ApplyTunables repeats
            // this choice, but only for non-kinematic bodies.
            result.Rigidbody.collisionDetectionMode = settings.ContinuousCollision
                ? CollisionDetectionMode.ContinuousDynamic
                : CollisionDetectionMode.Discrete;
            // The centre of mass comes from the layout in local space; ApplyTunables re-applies it
            // with the same value source.
            result.Rigidbody.centerOfMass = layout.CentreOfMass;
            // This 12 rad/s angular speed cap is repeated in ApplyTunables, so the two values must
            // be changed together.
            result.Rigidbody.maxAngularVelocity = 12f;

            // --- Collider ------------------------------------------------------------------------
            result.Collider = target.AddComponent<BoxCollider>();
            result.Collider.center = Vector3.zero;
            // This box collider is later the grip's only grip collider and the body's only
            // collider, so its size drives grabbing, physics and the body bounds.
            result.Collider.size = layout.ColliderSize;

            // Must follow the collider creation, because the grip is pointed at result.Collider.
            // The Marrow steps never throw out of here; they record failures in result.Warning.
            TryAttachMarrowStack(target, result);
            return result;
        }

        /// <summary>
        /// The order is body, host, grip, then force pull. A body failure only warns and the chain
        /// continues. A host or grip failure returns early, so no grip or force pull is added. Each
        /// failure, and a missing donor, overwrites Warning, so it holds only the latest message.
        /// </summary>
        private static void TryAttachMarrowStack(GameObject target, GrabComponents result)
        {
            // Body (best-effort).
            try
            {
                result.Body = target.AddComponent<MarrowBody>();
            }
            catch (Exception ex)
            {
                result.Warning = "MarrowBody could not be attached: " + ModLog.Describe(ex);
                ModLog.Warn(result.Warning);
            }

            // Host.
            try
            {
                result.Host = target.AddComponent<InteractableHost>();
            }
            catch (Exception ex)
            {
                result.Warning = "InteractableHost could not be attached: " + ModLog.Describe(ex);
                ModLog.Error(result.Warning);
                return;
            }

            // Grip.
            try
            {
                var grip = target.AddComponent<GenericGrip>();
                result.Grip = grip;
                // Configured now and again in FinishActivation, because some settings only take
                // effect once the object is active.
                ConfigureGrip(grip, result.Collider);

                // Copy the hand configuration from an existing grip.
                if (!GripTemplate.Apply(result.Grip))
                {
                    // GripTemplate.Apply has already logged an error when it returns false, so
                    // only the warning is recorded here.
                    result.Warning = "No donor grip was available, so the camera may not be grabbable in this level.";
                }
            }
            catch (Exception ex)
            {
                result.Warning = "The grip could not be attached: " + ModLog.Describe(ex);
                ModLog.Error(result.Warning);
                return;
            }

            // Distance grabbing: lets you pull the camera with the hand laser.
            result.ForcePull = GripTemplate.AttachForcePull(target, result.Grip);
        }

        /// <summary>
        /// Sets up the grip's behaviour and points it at the camera's collider.
        /// </summary>
        private static void ConfigureGrip(GenericGrip grip, BoxCollider collider)
        {
            // With no grip nothing is set. With no collider, only the behaviour fields above the
            // collider check are set.
            if (grip == null) return;

            grip.isThrowable = true;
            // A priority of 10 is used when more than one grip competes for the hand.
            grip.priority = 10f;

            // The grip never breaks under load.
            grip.minBreakForce = float.PositiveInfinity;
            // Infinite break forces mean joint load never releases the hand; only an explicit
            // release such as ForceRelease does.
            grip.maxBreakForce = float.PositiveInfinity;

            // How far a hand can be to still take this grip. Infinite lets distance pulls engage.
            grip.defaultGripDistance = float.PositiveInfinity;
            grip.gripDistance = float.PositiveInfinity;
            // The squared distance is kept in step with the plain distances, and infinity squared
            // is still infinity.
            grip.gripDistanceSqr = float.PositiveInfinity;

            grip.radius = 0.05f;

            // ForceHand, Pull and Throw are combined as flags into one options value.
            grip.gripOptions = InteractionOptions.ForceHand | InteractionOptions.Pull | InteractionOptions.Throw;

            if (collider == null) return;

            // An existing target transform is kept; only a missing one is set to the grip's own
            // transform.
            if (grip.targetTransform == null)
            {
                grip.targetTransform = grip.transform;
            }

            // The box collider becomes the single grip collider. The additional list is set to an
            // empty array, not null. Each call builds new collections, so repeated calls replace
            // the lists instead of appending to them.
            grip.gripColliders = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(
                new Collider[] { collider });

            grip.additionalGripColliders = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(0);

            var targetColliders = new Il2CppSystem.Collections.Generic.List<Collider>();
            targetColliders.Add(collider);
            grip._targetColliders = targetColliders;
        }

        /// <summary>
        /// Final re-assertion once the object is active and parented. Some setters only behave
        /// correctly in that state.
        /// </summary>
        public static void FinishActivation(GrabComponents components, GameObject target)
        {
            // A null record or target makes this a no-op. After that, each stage has its own try
            // so one failure does not block the later stages.
            if (components == null || target == null) return;

            try { LinkBody(components); }
            catch (Exception ex) { ModLog.Error("Could not link the body to its rigidbody.", ex); }

            // Wire the grip to its host now that both are active.
            try
            {
                // Wires the grip only when it has no host yet, so a repeated call leaves an
                // existing host in place. If TryCast returns null, the grip stays unwired.
                if (components.Grip != null && components.Host != null && !components.Grip.HasHost)
                {
                    var host = components.Host.TryCast<IGrippable>();
                    if (host != null)
                    {
                        components.Grip.Host = host;
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not attach the grip to its host: " + ModLog.Describe(ex));
            }

            // Re-assert the grip settings.
            try
            {
                // The pattern match is false for a null grip or a grip of another type, so
                // ConfigureGrip is skipped for those.
                if (components.Collider != null && components.Grip is GenericGrip generic)
                {
                    ConfigureGrip(generic, components.Collider);
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not re-assert the grip's hover settings: " + ModLog.Describe(ex));
            }

            // Enable hovering.
            try
            {
                if (components.Grip != null)
                {
                    components.Grip.IsEnabled = true;
                    components.Grip.EnableInteraction();
                }

                if (components.Host != null)
                {
                    components.Host.EnableInteraction();
                    components.Host.IsInteractionDisabled = false;
                    components.Host.IsStatic = false;
                    components.Host.EnableFarHover();
                    components.Host.IsFarHoverEnabled = true;
                    components.Host.EnableColliders();
                }

                if (components.Collider != null)
                {
                    // The box collider is forced solid before CaptureSolidColliders runs, so it is
                    // always included in the solid set.
                    components.Collider.enabled = true;
                    components.Collider.isTrigger = false;
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not enable interaction on the camera: " + ModLog.Describe(ex));
            }

            // Runs outside the try blocks above, but it catches its own exceptions.
            CaptureSolidColliders(components, target);

            // The donor line shows whatever GripTemplate last copied from, which may come from an
            // earlier Apply call for another grip.
            components.Report = Describe(components, target);
            ModLog.Info("Camera interaction: " + components.Report);
            ModLog.Info("Grip ours:  " + DescribeGrip(components.Grip));
            ModLog.Info("Grip donor: " + DescribeGrip(GripTemplate.LastDonorGrip));
        }

        /// <summary>
        /// Remember which of the prop's colliders are solid, skipping triggers.
        /// This is what <see cref="SetPassThrough"/> toggles.
        /// </summary>
        public static void CaptureSolidColliders(GrabComponents components, GameObject root)
        {
            // Capture must happen while pass-through is off, because triggers are skipped; a
            // collider switched to a trigger at that moment would be left out.
            if (components == null || root == null) return;

            try
            {
                // The true argument includes colliders on inactive children.
                var all = root.GetComponentsInChildren<Collider>(true);
                var list = new System.Collections.Generic.List<Collider>(all.Length);

                for (int i = 0; i < all.Length; i++)
                {
                    var c = all[i];
                    if (c == null) continue;

                    // Leave any trigger exactly as it is.
                    if (c.isTrigger) continue;

                    list.Add(c);
                }

                // SolidColliders is replaced only on success. An exception keeps the previous
                // array, or null.
                components.SolidColliders = list.ToArray();
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not capture the prop's solid colliders: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Make the prop's solid colliders pass through things instead of colliding, or put
        /// them back. Pass-through is <c>isTrigger</c>.
        ///
        /// Only ever touches the solid colliders captured at attach time.
        /// </summary>
        public static void SetPassThrough(GrabComponents components, GameObject root, bool passThrough)
        {
            if (components == null) return;

            // Captures lazily if FinishActivation never did. With a null root the capture does
            // nothing and the method returns at the next null check.
            if (components.SolidColliders == null)
            {
                CaptureSolidColliders(components, root);
            }

            var colliders = components.SolidColliders;
            if (colliders == null) return;

            for (int i = 0; i < colliders.Length; i++)
            {
                var c = colliders[i];
                if (c == null) continue;

                try
                {
                    // Only writes when the state differs. Example: a prop has a solid box and a
                    // trigger child. Passing true turns the box into a trigger, passing false
                    // restores it, and the trigger child is never touched either way.
                    if (c.isTrigger != passThrough)
                    {
                        c.isTrigger = passThrough;
                    }
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "Could not set pass-through on a collider: " + ModLog.Describe(ex));
                }
            }
        }

        /// <summary>Point the body at the prop's own rigidbody and collider.</summary>
        private static void LinkBody(GrabComponents components)
        {
            // Without a body nothing is linked, including the host's body reference.
            if (components.Body == null) return;

            if (components.Rigidbody != null)
            {
                components.Body._rigidbody = components.Rigidbody;
                components.Body.HasRigidbody = true;
            }

            if (components.Collider != null)
            {
                // The body's collider list holds exactly the box collider, marked enabled. The
                // trigger lists are empty arrays, not null.
                components.Body._colliders = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(1)
                {
                    [0] = components.Collider,
                };

                var states = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<bool>(1);
                states[0] = true;
                components.Body._colliderStates = states;

                components.Body._triggers = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(0);
                components.Body._triggerStates = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<bool>(0);
                // The bounds use the collider's local centre and size; for a default centre and
                // size (0.2, 0.1, 0.3) this gives a box of that size around the origin.
                components.Body._bounds = new Bounds(components.Collider.center, components.Collider.size);
            }

            // The host's body reference is filled only when empty, so an existing link is kept.
            if (components.Host != null && components.Host._marrowBody == null)
            {
                components.Host._marrowBody = components.Body;
            }
        }

        /// <summary>
        /// Log the configuration of a grip.
        /// Compare the "Grip ours" and "Grip donor" lines in the log directly.
        /// </summary>
        public static string DescribeGrip(Grip grip)
        {
            if (grip == null) return "none";

            try
            {
                // A count of -1 marks a null array, as distinct from an empty one (0).
                int colCount = grip.gripColliders != null ? grip.gripColliders.Length : -1;
                int extraColCount = grip.additionalGripColliders != null ? grip.additionalGripColliders.Length : -1;

                return $"'{grip.name}' enabled={grip.isActiveAndEnabled} " +
                       $"recvEnabled={grip.IsEnabled} " +
                       $"layer={grip.gameObject.layer} " +
                       $"host={grip.HasHost} " +
                       $"target={(grip.targetTransform != null)} " +
                       $"colliders={colCount} extra={extraColCount} " +
                       $"radius={grip.radius:0.000} " +
                       $"gripDist={grip.defaultGripDistance:0.000} " +
                       $"priority={grip.priority:0.0} " +
                       $"jointCfg={grip._handJointConfig != null} " +
                       $"curve={grip.handleAmplifyCurve != null} " +
                       $"pose={grip.handPose != null} " +
                       $"options={grip.gripOptions} " +
                       $"throwable={grip.isThrowable} " +
                       $"disabled={grip.IsInteractionDisabled}";
            }
            catch (Exception ex)
            {
                // Any exception while reading becomes a string, so logging a grip never throws.
                return "unreadable: " + ModLog.Describe(ex);
            }
        }

        /// <summary>
        /// A null record or target throws inside the try and is reported as state unavailable, not
        /// rethrown.
        /// </summary>
        public static string Describe(GrabComponents components, GameObject target)
        {
            try
            {
                bool gripHosted = components.Grip != null && components.Grip.HasHost;
                string layerName = LayerMask.LayerToName(target.layer);
                bool jointConfig = components.Grip != null && components.Grip._handJointConfig != null;
                bool curve = components.Grip != null && components.Grip.handleAmplifyCurve != null;
                bool pose = components.Grip != null && components.Grip.handPose != null;

                return $"layer={target.layer}({layerName}) " +
                       $"entity={components.Entity != null} " +
                       $"body={components.Body != null} " +
                       $"host={components.Host != null} " +
                       $"grip={components.Grip != null} " +
                       $"gripHost={gripHosted} " +
                       $"jointConfig={jointConfig} curve={curve} pose={pose} " +
                       $"forcePull={components.ForcePull != null} " +
                       $"donor={GripTemplate.LastDonor} " +
                       $"collider={(components.Collider != null ? components.Collider.size.ToString("0.000") : "none")} " +
                       $"colEnabled={components.Collider != null && components.Collider.enabled} " +
                       $"colTrigger={components.Collider != null && components.Collider.isTrigger} " +
                       $"hostDisabled={components.Host != null && components.Host.IsInteractionDisabled} " +
                       $"hostStatic={components.Host != null && components.Host.IsStatic} " +
                       $"hostRb={components.Host != null && components.Host.HasRigidbody} " +
                       $"kinematic={components.Rigidbody != null && components.Rigidbody.isKinematic}";
            }
            catch (Exception ex)
            {
                return "state unavailable: " + ModLog.Describe(ex);
            }
        }

        public static void ApplyTunables(GrabComponents components, ModSettings settings, CameraLayout layout)
        {
            // A null record or a missing rigidbody makes this a no-op.
            if (components?.Rigidbody == null) return;

            // Mass and both damping values are handed to BodyPhysics.SetMass instead of being
            // written to the rigidbody here.
            BodyPhysics.SetMass(components, settings.CameraMass, settings.LinearDamping, settings.AngularDamping);
            components.Rigidbody.centerOfMass = layout.CentreOfMass;
            components.Rigidbody.maxAngularVelocity = 12f;

            // Collision mode is changed only on non-kinematic bodies; a kinematic body keeps its
            // current mode.
            if (!components.Rigidbody.isKinematic)
            {
                components.Rigidbody.collisionDetectionMode = settings.ContinuousCollision
                    ? CollisionDetectionMode.ContinuousDynamic
                    : CollisionDetectionMode.Discrete;
            }
        }

        /// <summary>
        /// Make the hand drop the camera through the host's <c>ForceDetach</c>.
        /// </summary>
        public static void ForceRelease(GrabComponents components)
        {
            // Without a host there is nothing to detach from.
            if (components?.Host == null) return;

            try
            {
                components.Host.ForceDetach(true);
            }
            catch (Exception ex)
            {
                // A failed detach is logged only at debug level and otherwise ignored.
                ModLog.Debug(() => "ForceDetach failed: " + ModLog.Describe(ex));
            }
        }

        public static bool IsHeld(GrabComponents components, GameObject root)
        {
            // True when either hand's attached object is the root or one of its descendants.
            return GetHoldingHand(components, root) != null;
        }

        /// <summary>
        /// The Marrow <see cref="Hand"/> currently holding the camera, or null when nobody holds it.
        /// Reads each hand's <c>m_CurrentAttachedGO</c> directly.
        /// </summary>
        public static Hand GetHoldingHand(GrabComponents components, GameObject root)
        {
            if (root == null) return null;

            // The right hand is checked first, so when both hands hold the prop the right one is
            // returned.
            return MatchHand(Player.RightHand, root) ?? MatchHand(Player.LeftHand, root);
        }

        private static Hand MatchHand(Hand hand, GameObject root)
        {
            if (hand == null) return null;

            try
            {
                var attached = hand.m_CurrentAttachedGO;
                if (attached == null) return null;

                // The attached object may be a child rather than the root itself, so an exact match is not enough.
                if (attached == root || ReferenceEquals(attached, root)) return hand;

                // Transform.IsChildOf is also true for the root's own transform, and it matches
                // descendants at any depth.
                return attached.transform.IsChildOf(root.transform) ? hand : null;
            }
            catch
            {
                // Any exception while reading a hand counts as not holding.
                return null;
            }
        }
    }
}
