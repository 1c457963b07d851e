using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Core;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace BonelabCinematicCamera.Camera;

/// <summary>
/// Adapts a Poolee spawn into something a player can pick up.
///
/// The spawn may have been built as an enemy, gun, grenade or vehicle. A gun body in the
/// camera's hand could fire while someone holds or lets go of the camera. So this disables
/// the known harmful behaviours and hides the original visuals, keeping the box, grip and body.
/// </summary>
public static class CrateChassis
{
    /// <summary>Components seen on spawns that make them fire, explode or harm a player.</summary>
    private static readonly string[] UnwantedBehaviourNames =
    {
        "Gun", "SpawnGun", "ConstrainerGun", "NimbusGun", "BoardGun", "BalloonGun",
        "MeleeWeapon", "Projectile", "PropFlag", "GravityGrabber"
    };

    /// <summary>A small all-purpose camera is narrow and hard to hit at range, so it gets a fat grab volume.</summary>
    public static readonly Vector3 MinimumCameraGrabVolume = new(0.22f, 0.17f, 0.22f);

    /// <summary>The bench is a flat, wide board, so the floor of its grab volume is much larger across.</summary>
    public static readonly Vector3 MinimumGalleryGrabVolume = new(0.32f, 0.24f, 0.11f);

    /// <summary>
    /// This name is the only marker of a synthesised grab volume. FindPrimaryBox skips boxes with
    /// it and FindExistingGrabVolume reuses them, so changing it breaks both.
    /// </summary>
    private const string GrabVolumeName = "CinematicGrabVolume";

    /// <summary>
    /// Turns the spawned crate into a chassis.
    /// Returns the components that pass-through and body logic should drive afterwards.
    /// </summary>
    public static GrabComponents Adapt(GameObject crate, ModSettings settings, out string report)
    {
        // A null crate leaves report null and returns null. Any other input returns a components
        // object, even when adaptation throws part-way.
        report = null;
        if (crate == null) return null;

        // Created before the try so the catch can still return whatever references were found
        // before the failure.
        var components = new GrabComponents();
        try
        {
            // GetComponentInChildren searches inactive objects too, so nothing here depends on
            // the crate already being active.
            components.Rigidbody = crate.GetComponentInChildren<Rigidbody>(true);
            // The lookups run before any hiding or disabling. Only renderers and behaviours are
            // switched off, so colliders, grips and bodies are still found either way.
            components.Collider = FindPrimaryBox(crate);
            components.Host = crate.GetComponentInChildren<InteractableHost>(true);
            components.Body = crate.GetComponentInChildren<MarrowBody>(true);
            components.Entity = crate.GetComponentInChildren<MarrowEntity>(true);
            components.ForcePull = crate.GetComponentInChildren<ForcePullGrip>(true);
            var grip = crate.GetComponentInChildren<Grip>(true);
            components.Grip = grip;

            HideOriginalVisuals(crate);
            DisableUnwantedBehaviours(crate);
            ApplyPhysicsTunables(components, settings);
            EnableFarHover(components.Host, grip);

            // Saying which component is missing makes an unpickupable chassis diagnosable
            // from a log alone.
            report = Describe(crate, grip, components);
            // Describe is only reached with a non-null crate and components, which it dereferences
            // without checks.
            ModLog.Info($"Chassis adapted: {report}");

            if (grip == null)
            {
                ModLog.Error("The spawned chassis has no grip, so it cannot be picked up. " +
                             "Try a different Chassis Barcode in the menu.");
            }
        }
        catch (Exception ex)
        {
            report = "adaptation failed: " + ModLog.Describe(ex);
            ModLog.Error("Adapting the spawned chassis failed.", ex);
        }
        return components;
    }

    /// <summary>The chassis stands in for our own drawing, so the original mesh is hidden rather than destroyed.</summary>
    private static void HideOriginalVisuals(GameObject crate)
    {
        int hidden = 0;
        try
        {
            var meshRenderers = crate.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                // The walk stops at the chassis, so the chassis's own name and its parents never
                // exempt a renderer.
                if (meshRenderers[i] == null || IsCinematicRenderer(crate.transform, meshRenderers[i].transform)) continue;
                meshRenderers[i].enabled = false;
                hidden++;
            }
            var skinned = crate.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinned.Length; i++)
            {
                if (skinned[i] == null || IsCinematicRenderer(crate.transform, skinned[i].transform)) continue;
                skinned[i].enabled = false;
                hidden++;
            }
        }
        catch (Exception ex)
        {
            ModLog.Warn("Could not hide the chassis visuals: " + ModLog.Describe(ex));
        }
        ModLog.Debug(() => $"Hid {hidden} renderer(s) on the chassis.");
    }

    /// <summary>True when the candidate or any of its parents is a cinematic camera or gallery object.</summary>
    public static bool IsCinematicPresentation(Transform candidate)
    {
        // This walks past any chassis up to the scene root, unlike IsCinematicRenderer. A null
        // candidate returns false.
        for (var current = candidate; current != null; current = current.parent)
        {
            string name = current.gameObject != null ? current.gameObject.name : null;
            // Unnamed objects don't end the search; their parents are still checked.
            if (string.IsNullOrEmpty(name)) continue;
            if (name.StartsWith("CinematicCamera", StringComparison.Ordinal) ||
                name.StartsWith("CinematicGallery", StringComparison.Ordinal) ||
                name.StartsWith("FusionCamera", StringComparison.Ordinal) ||
                name.StartsWith("FusionGallery", StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True for renderers that belong to a cinematic surface sitting inside the chassis,
    /// so hiding the chassis visuals does not blank those surfaces out.
    /// </summary>
    private static bool IsCinematicRenderer(Transform chassis, Transform candidate)
    {
        for (var current = candidate; current != null && current != chassis; current = current.parent)
        {
            string name = current.gameObject != null ? current.gameObject.name : null;
            if (string.IsNullOrEmpty(name)) continue;
            if (name.StartsWith("CinematicCamera", StringComparison.Ordinal) ||
                name.StartsWith("CinematicGallery", StringComparison.Ordinal) ||
                name.StartsWith("FusionCamera", StringComparison.Ordinal) ||
                name.StartsWith("FusionGallery", StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Disables every component whose type is on the known-bad list.</summary>
    private static void DisableUnwantedBehaviours(GameObject crate)
    {
        try
        {
            var behaviours = crate.GetComponentsInChildren<MonoBehaviour>(true);
            var disabled = new List<string>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i];
                if (behaviour == null) continue;

                string typeName;
                // A behaviour whose type name cannot be read is left enabled rather than risk
                // failing the whole pass.
                try { typeName = behaviour.GetIl2CppType().Name; }
                catch { continue; }

                for (int n = 0; n < UnwantedBehaviourNames.Length; n++)
                {
                    // This is an exact, case-sensitive match on the short type name. A subclass
                    // with another name, for example one ending in "Gun", is not caught.
                    if (!string.Equals(typeName, UnwantedBehaviourNames[n], StringComparison.Ordinal)) continue;
                    behaviour.enabled = false;
                    disabled.Add(typeName);
                    // Stop at the first match so each behaviour is disabled and logged once.
                    break;
                }
            }
            if (disabled.Count > 0)
            {
                ModLog.Info("Disabled chassis behaviours: " + string.Join(", ", disabled));
            }
        }
        catch (Exception ex)
        {
            ModLog.Warn("Could not inspect the chassis behaviours: " + ModLog.Describe(ex));
        }
    }

    /// <summary>Applies the user's mass, damping and angular limit to the rigidbody.</summary>
    private static void ApplyPhysicsTunables(GrabComponents components, ModSettings settings)
    {
        // A spawn without a rigidbody keeps its own physics. The 12 rad/s cap below is about 1.9
        // turns per second (12 / 2π).
        if (components.Rigidbody == null) return;

        BodyPhysics.SetMass(components, settings.CameraMass, settings.LinearDamping, settings.AngularDamping);
        // Hard clamp on spin speed.
        components.Rigidbody.maxAngularVelocity = 12.0f;
    }

    private static void EnableFarHover(InteractableHost host, Grip grip)
    {
        try
        {
            // Lets the chassis be targeted and grabbed from hover distance.
            if (host != null)
            {
                host.EnableFarHover();
                host.IsFarHoverEnabled = true;
            }
            if (grip != null)
                grip.gripOptions |= InteractionOptions.FarHoverable;
        }
        catch (Exception ex) { ModLog.Debug(() => "Could not enable far hover on the chassis: " + ModLog.Describe(ex)); }
    }

    /// <summary>
    /// Finds the box used as the pickup target: the largest real collider that is not one of
    /// our own grab volumes.
    ///
    /// Spawns often carry several small physics boxes, so the pick is by size rather than
    /// by position in the hierarchy.
    /// </summary>
    private static BoxCollider FindPrimaryBox(GameObject crate)
    {
        BoxCollider best = null;
        // Starting below zero lets a solid box with zero size still win, since 0 > -1.
        float bestVolume = -1f;
        try
        {
            var all = crate.GetComponentsInChildren<BoxCollider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var box = all[i];
                // Triggers don't stop a hand, so they are never picked as the solid pickup target
                // here.
                if (box == null || box.isTrigger) continue;
                if (box.gameObject != null &&
                    string.Equals(box.gameObject.name, GrabVolumeName, StringComparison.Ordinal)) continue;

                Vector3 size = box.size;
                float volume = Mathf.Abs(size.x * size.y * size.z);
                // Using <= means a tie keeps the box found first.
                if (volume <= bestVolume) continue;
                bestVolume = volume;
                best = box;
            }

            // Nothing solid in the spawn: fall back to the first box rather than inventing one,
            // so the saved offsets still refer to something that exists.
            if (best == null && all.Length > 0) best = all[0];
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "Could not inspect the chassis boxes: " + ModLog.Describe(ex));
        }
        return best;
    }

    /// <summary>
    /// Makes sure the chassis has a solid box that catches a hand grab.
    ///
    /// A small source box is grown to at least the given minimum rather than trusted.
    /// </summary>
    public static void EnsureGrabVolume(GameObject root, GrabComponents components,
        Vector3 centre, Vector3 size, Vector3 minimum)
    {
        // A null root leaves the components untouched. Later calls then see no GrabVolume.
        if (root == null) return;

        // Positive, axis-aligned floor so a thin filming camera never gets a sliver of a target.
        var floored = new Vector3(
            Mathf.Max(Mathf.Abs(size.x), minimum.x),
            Mathf.Max(Mathf.Abs(size.y), minimum.y),
            Mathf.Max(Mathf.Abs(size.z), minimum.z));

        // Example: size (0.05, -0.3, 0.1) with the camera minimum (0.22, 0.17, 0.22) floors to
        // (0.22, 0.3, 0.22).
        try
        {
            // Enlarging the volume the chassis already has is the least visible fix: no extra
            // collider to disable, tag or pass through.
            var box = components?.Collider;
            if (box != null)
            {
                // The box is forced on and solid because the fallback in FindPrimaryBox can hand
                // back a trigger or a disabled box.
                box.enabled = true;
                box.isTrigger = false;
                // The centre is overwritten, but Vector3.Max grows each axis on its own. An
                // existing 0.5 on one axis survives a 0.22 floor.
                box.center = box.transform.InverseTransformPoint(root.transform.TransformPoint(centre));
                // Never smaller than what the mod computed.
                box.size = Vector3.Max(box.size, floored);
            }

            // Keep the grab volume on the object that owns the grip host, or the root when there is none.
            var holder = components?.Host != null && components.Host.gameObject != null
                ? components.Host.gameObject
                : root;

            // The enlarged primary box already sits on the holder and serves as the grab volume,
            // so no extra box is made and GrabVolume is left as it was.
            if (box != null && box.gameObject == holder)
            {
                return;
            }

            // Volume belongs on the host that owns the grip.
            var extra = FindExistingGrabVolume(holder);
            // Reusing a volume found by name keeps repeated calls from stacking one box per call.
            if (extra == null)
            {
                var volumeObject = new GameObject(GrabVolumeName);
                // Parenting without keeping the world position, then resetting the local
                // transform, makes the volume's space equal the holder's space.
                volumeObject.transform.SetParent(holder.transform, false);
                volumeObject.transform.localPosition = Vector3.zero;
                volumeObject.transform.localRotation = Quaternion.identity;
                volumeObject.transform.localScale = Vector3.one;
                // The volume shares the holder's layer so it collides and is hovered under the
                // same layer rules.
                volumeObject.layer = holder.layer;
                extra = volumeObject.AddComponent<BoxCollider>();
            }

            extra.isTrigger = false;
            extra.enabled = true;
            if (components != null) components.GrabVolume = extra;

            // Solid, not a trigger.
            Vector3 hostCenter = root.transform.TransformPoint(centre);
            extra.center = extra.transform.InverseTransformPoint(hostCenter);
            // Dividing by the holder's world scale keeps the world size at the floored value. For
            // example, 0.22 under a lossyScale of 2 becomes 0.11 locally.
            extra.size = DivideSafely(floored, holder.transform.lossyScale);
        }
        catch (Exception ex)
        {
            ModLog.Warn("Could not enlarge the grab volume: " + ModLog.Describe(ex));
        }
    }

    private static BoxCollider FindExistingGrabVolume(GameObject holder)
    {
        try
        {
            // Inactive children are searched too, and the first box with the marker name wins.
            var all = holder.GetComponentsInChildren<BoxCollider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || all[i].gameObject == null) continue;
                if (string.Equals(all[i].gameObject.name, GrabVolumeName, StringComparison.Ordinal))
                    return all[i];
            }
        }
        catch { }
        // A lookup that throws counts as none found, so the caller creates a fresh volume.
        return null;
    }

    /// <summary>
    /// A zero or near-zero scale axis is divided by 0.0001 instead. 0.22 then becomes 2200 rather
    /// than infinity. Negative scales use their magnitude.
    /// </summary>
    private static Vector3 DivideSafely(Vector3 value, Vector3 scale)
    {
        return new Vector3(
            value.x / Mathf.Max(0.0001f, Mathf.Abs(scale.x)),
            value.y / Mathf.Max(0.0001f, Mathf.Abs(scale.y)),
            value.z / Mathf.Max(0.0001f, Mathf.Abs(scale.z)));
    }

    /// <summary>The chassis collider bounds, or conservative defaults when there is no usable box.</summary>
    public static Bounds ResolveBounds(GameObject crate, GrabComponents components)
    {
        try
        {
            if (components?.Collider != null)
            {
                // These are the box's own local centre and size, with no transform scale applied.
                return new Bounds(components.Collider.center, components.Collider.size);
            }

            // A null crate throws here and ends in the default bounds below.
            var collider = crate.GetComponentInChildren<Collider>(true);
            if (collider != null)
            {
                // collider.bounds is a world-space box. Only its centre is brought into crate
                // space.
                var b = collider.bounds;
                return new Bounds(crate.transform.InverseTransformPoint(b.center), b.size);
            }
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "Could not read the chassis bounds: " + ModLog.Describe(ex));
        }
        // The fallback is a 0.16 × 0.11 × 0.11 box centred on the crate origin.
        return new Bounds(Vector3.zero, new Vector3(0.16f, 0.11f, 0.11f));
    }

    private static string Describe(GameObject crate, Grip grip, GrabComponents components)
    {
        string gripType = "none";
        try
        {
            // Reads "none" without a grip and "unknown" when the type name cannot be read.
            if (grip != null) gripType = grip.GetIl2CppType().Name;
        }
        catch { gripType = "unknown"; }

        return $"'{crate.name}' layer={crate.layer} grip={gripType} " +
               $"host={components.Host != null} body={components.Body != null} " +
               $"entity={components.Entity != null} forcePull={components.ForcePull != null} " +
               $"rb={components.Rigidbody != null} collider={components.Collider != null}";
    }
}

/// <summary>References found on a chassis, so pass-through can restore exactly what it changed.</summary>
public sealed class GrabComponents
{
    /// <summary>
    /// Adapt fills these fields; any of them may be null when the spawn lacks that component.
    /// </summary>
    public Rigidbody Rigidbody;
    public BoxCollider Collider;
    public MarrowEntity Entity;
    public MarrowBody Body;
    public InteractableHost Host;
    public Grip Grip;
    public ForcePullGrip ForcePull;

    /// <summary>Every solid collider on the chassis, captured once so toggling works without lookups.</summary>
    public Collider[] SolidColliders;

    /// <summary>
    /// Last pass-through state written to the solid colliders, and the generation it
    /// was written at.
    /// </summary>
    public int PassThroughGeneration;
    public bool PassThroughApplied;

    /// <summary>Box synthesised for the chassis as its grab volume. Null when a real box was adopted.</summary>
    public BoxCollider GrabVolume;

    /// <summary>Generation of the last rigidbody reset.</summary>
    public int RigidbodyGeneration;

    public string Warning;
    public string Report;

    /// <summary>
    /// A rigidbody is not required. A grip and a host are enough for this check.
    /// </summary>
    public bool IsGrabbable => Grip != null && Host != null;
}
