// Stand-in for the game's Marrow types (Il2CppSLZ.Marrow.Interaction), not the real game code.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Interaction
{
    public enum Handedness
    {
        LEFT = 1,
        RIGHT = 2,
    }

    /// <summary>The object a hand holds: its grips and the hands that hold it.</summary>
    public class InteractableHost : MonoBehaviour, IGrippable
    {
        public List<Hand> _hands = new List<Hand>();
        public List<Grip> _grips = new List<Grip>();
        public MarrowBody _marrowBody;

        public bool IsStatic { get; set; }
        public bool IsInteractionDisabled { get; set; }
        public bool IsFarHoverEnabled { get; set; }
        public bool HasRigidbody => GetComponentInParent<Rigidbody>() != null;

        public void EnableInteraction() => IsInteractionDisabled = false;
        public void EnableFarHover() => IsFarHoverEnabled = true;
        public void EnableColliders() { }

        /// <summary>Makes every grip under the given transform belong to this host.</summary>
        public void DecorateHostOnChildGrips(Transform root)
        {
            foreach (var grip in root.GetComponentsInChildren<Grip>(true))
            {
                grip.Host = this;
                if (!_grips.Contains(grip)) _grips.Add(grip);
            }
        }

        /// <summary>Every hand holding this host lets go.</summary>
        public void ForceDetach(bool immediate)
        {
            foreach (var hand in _hands.ToArray())
            {
                if (hand != null) hand.DetachObject();
            }
            _hands.Clear();
        }
    }

    public class MarrowBody : MonoBehaviour
    {
        public bool HasRigidbody { get; set; }
        public Rigidbody _rigidbody;
        public RigidbodyInfo _cachedRigidbodyInfo;
        public Il2CppReferenceArray<Collider> _colliders;
        public Il2CppStructArray<bool> _colliderStates;
        public Il2CppReferenceArray<Collider> _triggers;
        public Il2CppStructArray<bool> _triggerStates;
        public Bounds _bounds;
    }

    public class MarrowEntity : MonoBehaviour
    {
    }
}
