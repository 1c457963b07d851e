using System;
using BonelabCinematicCamera.Core;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// Owns how the camera is grabbed: copies the hand-joint configuration, amplify curve and hand pose
    /// from an existing grip onto the camera's grip, and adds distance grabbing.
    /// </summary>
    public static class GripTemplate
    {
        /// <summary>What the last apply sourced the configuration from, for the log.</summary>
        public static string LastDonor { get; private set; } = "none";

        /// <summary>The donor grip copied from, if any, so its configuration can be logged for comparison.</summary>
        public static Grip LastDonorGrip { get; private set; }

        /// <summary>
        /// Configure <paramref name="target"/> as a grippable the hand can actually aim at.
        /// </summary>
        /// <returns>True when a configuration was copied.</returns>
        public static bool Apply(Grip target)
        {
            if (target == null) return false;

            try
            {
                // Donor order: a box grip from a level prop first, then the player's world grip.
                // fromProp is taken before the fallback so the log can tell the two apart.
                Grip donor = FindBoxGripDonor(target);
                bool fromProp = donor != null;
                if (donor == null)
                {
                    donor = FindWorldGripDonor();
                }

                if (donor == null)
                {
                    LastDonor = "none found";
                    ModLog.Error("No existing grip was found to copy hand-joint settings from; " +
                                 "the camera will not be grabbable in this level.");
                    return false;
                }

                // The hand-joint configuration is always overwritten. The curve and pose are
                // copied only when the donor has them, so values already on the target survive a
                // donor that lacks them.
                CopyBaseGrip(donor, target);

                // Without a pose the hand has no target orientation for the grip.
                if (target.handPose == null)
                {
                    // Runs only when neither the donor nor the target supplied a pose. If the rig
                    // has none either, the pose stays unset.
                    ApplyFallbackHandPose(target);
                }

                LastDonorGrip = donor;
                LastDonor = donor.GetType().Name + " '" + donor.name + "'" + (fromProp ? " (prop)" : " (world)");
                ModLog.Info("Grip configuration copied from " + LastDonor + ".");
                return true;
            }
            catch (Exception ex)
            {
                LastDonor = "failed: " + ModLog.Describe(ex);
                ModLog.Error("Copying the grip configuration failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Configure a grip against a wrap grip donor when one exists, falling back to <see cref="Apply"/>.
        /// </summary>
        public static bool ApplyHandle(Grip target)
        {
            if (target == null) return false;

            try
            {
                // A wrap donor is tried first. No donor, or any exception, falls through to Apply
                // and its box-then-world order. After a partial copy, Apply overwrites the joint
                // configuration again.
                var donor = FindCylinderGripDonor();
                if (donor == null)
                {
                    return Apply(target);
                }

                CopyBaseGrip(donor, target);

                if (target.handPose == null)
                {
                    ApplyFallbackHandPose(target);
                }

                // Overwrites the same static donor fields that Apply sets.
                LastDonorGrip = donor;
                LastDonor = "CylinderGrip '" + donor.name + "' (wrap)";
                ModLog.Info("Handle grip configuration copied from " + LastDonor + ".");
                return true;
            }
            catch (Exception ex)
            {
                ModLog.Warn("Copying a wrap grip failed, falling back: " + ModLog.Describe(ex));
                return Apply(target);
            }
        }

        /// <summary>
        /// A wrap grip with an amplify curve and a hand-joint configuration, preferring one that
        /// also carries a hand pose.
        /// </summary>
        private static CylinderGrip FindCylinderGripDonor()
        {
            try
            {
                // FindObjectsOfType returns only active objects, so grips on disabled props are
                // never donors.
                var grips = UnityEngine.Object.FindObjectsOfType<CylinderGrip>();
                if (grips == null) return null;

                CylinderGrip fallback = null;

                for (int i = 0; i < grips.Length; i++)
                {
                    var grip = grips[i];
                    if (grip == null) continue;

                    if (grip.handleAmplifyCurve == null) continue;
                    if (grip._handJointConfig == null) continue;

                    // The first qualifying grip with a pose wins at once. Otherwise the first
                    // qualifying one without a pose is used.
                    if (grip.handPose != null)
                    {
                        return grip;
                    }

                    if (fallback == null)
                    {
                        fallback = grip;
                    }
                }

                return fallback;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Scanning for a cylinder grip donor failed: " + ModLog.Describe(ex));
                return null;
            }
        }

        /// <summary>The first box grip with an amplify curve, other than <paramref name="exclude"/>.</summary>
        private static BoxGrip FindBoxGripDonor(Grip exclude)
        {
            try
            {
                var grips = UnityEngine.Object.FindObjectsOfType<BoxGrip>();
                if (grips == null) return null;

                for (int i = 0; i < grips.Length; i++)
                {
                    var grip = grips[i];
                    if (grip == null) continue;
                    // Compared by instance ID, so identity comes from the underlying Unity object,
                    // not the wrapper reference.
                    if (exclude != null && grip.GetInstanceID() == exclude.GetInstanceID()) continue;

                    // Both the curve and a hand-joint configuration are required here.
                    if (grip.handleAmplifyCurve == null) continue;
                    if (grip._handJointConfig == null) continue;

                    return grip;
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Scanning for a box grip donor failed: " + ModLog.Describe(ex));
            }

            return null;
        }

        private static Grip FindWorldGripDonor()
        {
            try
            {
                var rigManager = Player.RigManager;
                if (rigManager != null && rigManager.worldGrip != null)
                {
                    return rigManager.worldGrip;
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not reach the player's world grip: " + ModLog.Describe(ex));
            }

            return null;
        }

        private static void CopyBaseGrip(Grip donor, Grip target)
        {
            target._handJointConfig = donor._handJointConfig;

            if (donor.handleAmplifyCurve != null)
            {
                target.handleAmplifyCurve = donor.handleAmplifyCurve;
            }

            if (donor.handPose != null)
            {
                target.handPose = donor.handPose;
            }
        }

        /// <summary>
        /// Falls back to the world grip's hand pose.
        /// </summary>
        private static void ApplyFallbackHandPose(Grip target)
        {
            try
            {
                var rigManager = Player.RigManager;
                if (rigManager != null && rigManager.worldGripHandPose != null)
                {
                    target.handPose = rigManager.worldGripHandPose;
                }
            }
            catch
            {
                // Leave the pose unset rather than blocking the grip.
            }
        }

        /// <summary>
        /// Add a <see cref="ForcePullGrip"/> so the hand laser can pull the camera toward it.
        /// Copies its tuning from a donor when one exists.
        /// </summary>
        public static ForcePullGrip AttachForcePull(GameObject target, Grip grip)
        {
            if (target == null || grip == null) return null;

            try
            {
                var pull = target.AddComponent<ForcePullGrip>();
                // Links the pull to the grip it drives.
                pull._grip = grip;

                // Seed tuning from an existing one if the level has any.
                var donor = FindForcePullDonor();
                if (donor != null)
                {
                    pull.maxForce = donor.maxForce;
                    pull.maxSpeed = donor.maxSpeed;
                    ModLog.Debug(() => $"Force-pull tuning copied from '{donor.name}' " +
                                       $"(force {donor.maxForce}, speed {donor.maxSpeed}).");
                }
                else
                {
                    // Used when the level has no active force-pull with a positive max speed.
                    pull.maxForce = 50f;
                    pull.maxSpeed = 10f;
                }

                return pull;
            }
            catch (Exception ex)
            {
                ModLog.Warn("Distance grabbing could not be enabled: " + ModLog.Describe(ex));
                return null;
            }
        }

        private static ForcePullGrip FindForcePullDonor()
        {
            try
            {
                var pulls = UnityEngine.Object.FindObjectsOfType<ForcePullGrip>();
                if (pulls == null || pulls.Length == 0) return null;

                for (int i = 0; i < pulls.Length; i++)
                {
                    var pull = pulls[i];
                    if (pull == null) continue;
                    // Donors with zero or negative max speed are skipped, so copied tuning always
                    // carries a positive speed.
                    if (pull.maxSpeed <= 0f) continue;

                    return pull;
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Scanning for a force-pull donor failed: " + ModLog.Describe(ex));
            }

            return null;
        }
    }
}
