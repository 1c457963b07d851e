// Stand-in for the game's Marrow types (Il2CppSLZ.Marrow grips), not the real game code.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>What a grip can be: its host (an InteractableHost in this stand-in).</summary>
    public interface IGrippable
    {
    }

    [Flags]
    public enum InteractionOptions
    {
        Grippable = 1 << 0,
        Pinchable = 1 << 1,
        ForceHand = 1 << 2,
        Pull = 1 << 3,
        Throw = 1 << 4,
        FarHoverable = 1 << 5,
    }

    /// <summary>Layer masks of the game's physics layers (one bit per layer).</summary>
    [Flags]
    public enum GameLayers
    {
        Default = 1 << 0,
        Interactable = 1 << 10,
        ItemReceiverRegularHand = 1 << 11,
    }

    /// <summary>The hand shape a grip asks for.</summary>
    public class HandPose
    {
    }

    /// <summary>The joint settings a hand uses on a grip.</summary>
    public class HandJointConfig
    {
    }

    /// <summary>How a grip amplifies the hand's pull.</summary>
    public class AmplifyCurve
    {
    }

    /// <summary>A place a hand can take hold of; holds its settings.</summary>
    public class Grip : MonoBehaviour
    {
        public bool isThrowable;
        public float priority = 1f;
        public float minBreakForce = float.PositiveInfinity;
        public float maxBreakForce = float.PositiveInfinity;
        public float defaultGripDistance = 0.2f;
        public float gripDistance = 0.2f;
        public float gripDistanceSqr = 0.04f;
        public float radius = 0.05f;
        public InteractionOptions gripOptions = InteractionOptions.Grippable;
        public Transform targetTransform;
        public Il2CppReferenceArray<Collider> gripColliders;
        public Il2CppReferenceArray<Collider> additionalGripColliders;
        public Il2CppSystem.Collections.Generic.List<Collider> _targetColliders;
        public HandJointConfig _handJointConfig;
        public AmplifyCurve handleAmplifyCurve;
        public HandPose handPose;

        public IGrippable Host { get; set; }
        public bool HasHost => Host != null;
        public bool IsEnabled { get; set; } = true;
        public bool IsInteractionDisabled { get; set; }

        public void EnableInteraction() => IsInteractionDisabled = false;
    }

    public class GenericGrip : Grip
    {
    }

    public class BoxGrip : Grip
    {
    }

    public class CylinderGrip : Grip
    {
    }

    /// <summary>The grip a hand uses on the world itself (the rig holds one).</summary>
    public class WorldGrip : Grip
    {
    }

    /// <summary>Lets a hand pull its grip toward it from a distance.</summary>
    public class ForcePullGrip : MonoBehaviour
    {
        public Grip _grip;
        public float maxForce;
        public float maxSpeed;
    }
}
