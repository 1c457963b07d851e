// Stand-in for the game's Marrow types (Il2CppSLZ.Marrow hands and controllers), not the real game code.
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>A player hand. It holds one object; with no physics here, the host carries it along.</summary>
    public class Hand : MonoBehaviour
    {
        public Handedness handedness;
        public LayerMask hoverLayerMask;
        public GameObject m_CurrentAttachedGO;

        private InteractableHost _attachedHost;
        private Transform _carried;
        private Vector3 _carryPosition;
        private Quaternion _carryRotation = Quaternion.identity;

        public bool HasAttachedObject() => m_CurrentAttachedGO != null;

        /// <summary>Takes hold of the object (the one that carries the grip), keeping where it is relative to the hand.</summary>
        public void AttachObject(GameObject objectToAttach)
        {
            DetachObject();
            if (objectToAttach == null) return;

            m_CurrentAttachedGO = objectToAttach;
            _attachedHost = objectToAttach.GetComponentInParent<InteractableHost>();
            if (_attachedHost != null && !_attachedHost._hands.Contains(this)) _attachedHost._hands.Add(this);

            // The object that moves is the body: the rigidbody's object, else the host's, else the object itself.
            var body = objectToAttach.GetComponentInParent<Rigidbody>();
            _carried = body != null ? body.transform : _attachedHost != null ? _attachedHost.transform : objectToAttach.transform;
            _carryPosition = transform.InverseTransformPoint(_carried.position);
            _carryRotation = Quaternion.Inverse(transform.rotation) * _carried.rotation;
        }

        /// <summary>Lets go of the held object.</summary>
        public void DetachObject()
        {
            if (_attachedHost != null) _attachedHost._hands.Remove(this);
            _attachedHost = null;
            _carried = null;
            m_CurrentAttachedGO = null;
        }

        /// <summary>Host hook: moves the held object to follow the hand (call after moving the player).</summary>
        public void CarryAttached()
        {
            if (m_CurrentAttachedGO == null || _carried == null) return;
            _carried.position = transform.TransformPoint(_carryPosition);
            _carried.rotation = transform.rotation * _carryRotation;
        }
    }

    /// <summary>Buttons the host can press on a controller.</summary>
    public enum ControllerButton
    {
        A,
        B,
        Trigger,
        Grip,
        Thumbstick,
    }

    /// <summary>
    /// A VR controller. The host sets button states with SetButton and clears the down/up
    /// edges with ClearEdges after each frame.
    /// </summary>
    public class BaseController : MonoBehaviour
    {
        public bool _aButton, _aButtonDown, _aButtonUp;
        public bool _bButton, _bButtonDown, _bButtonUp;
        public bool _primaryInteractionButton, _primaryInteractionButtonDown, _primaryInteractionButtonUp;
        public bool _secondaryInteractionButton, _secondaryInteractionButtonDown, _secondaryInteractionButtonUp;
        public bool _thumbstick, _thumbstickDown, _thumbstickUp;

        public bool GetAButton() => _aButton;
        public bool GetAButtonDown() => _aButtonDown;
        public bool GetBButton() => _bButton;
        public bool GetBButtonDown() => _bButtonDown;
        public bool GetPrimaryInteractionButton() => _primaryInteractionButton;
        public bool GetThumbStick() => _thumbstick;
        public bool GetThumbStickDown() => _thumbstickDown;

        public void Haptic(float amplitude) { }

        /// <summary>Host hook: presses or releases a button; a change sets its down or up edge.</summary>
        public void SetButton(ControllerButton button, bool pressed)
        {
            switch (button)
            {
                case ControllerButton.A: Set(ref _aButton, ref _aButtonDown, ref _aButtonUp, pressed); break;
                case ControllerButton.B: Set(ref _bButton, ref _bButtonDown, ref _bButtonUp, pressed); break;
                case ControllerButton.Trigger: Set(ref _primaryInteractionButton, ref _primaryInteractionButtonDown, ref _primaryInteractionButtonUp, pressed); break;
                case ControllerButton.Grip: Set(ref _secondaryInteractionButton, ref _secondaryInteractionButtonDown, ref _secondaryInteractionButtonUp, pressed); break;
                case ControllerButton.Thumbstick: Set(ref _thumbstick, ref _thumbstickDown, ref _thumbstickUp, pressed); break;
            }
        }

        /// <summary>Host hook: ends the frame's down and up edges.</summary>
        public void ClearEdges()
        {
            _aButtonDown = _aButtonUp = false;
            _bButtonDown = _bButtonUp = false;
            _primaryInteractionButtonDown = _primaryInteractionButtonUp = false;
            _secondaryInteractionButtonDown = _secondaryInteractionButtonUp = false;
            _thumbstickDown = _thumbstickUp = false;
        }

        private static void Set(ref bool held, ref bool down, ref bool up, bool pressed)
        {
            if (held == pressed) return;
            held = pressed;
            if (pressed) down = true; else up = true;
        }
    }
}
