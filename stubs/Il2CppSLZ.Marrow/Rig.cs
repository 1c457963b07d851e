// Stand-in for the game's Marrow types (Il2CppSLZ.Marrow player rig), not the real game code.
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>The player's body: feet, head and hands.</summary>
    public class PhysicsRig : MonoBehaviour
    {
        public GameObject feet;
        public Transform head;
        public Hand leftHand;
        public Hand rightHand;
    }

    /// <summary>The controllers and the button flags the game reads for the player.</summary>
    public class OpenControllerRig : MonoBehaviour
    {
        public BaseController leftController;
        public BaseController rightController;
        public bool _primaryAButton, _primaryAButtonDown, _primaryAButtonUp;
        public bool _secondaryAButton, _secondaryAButtonDown, _secondaryAButtonUp;
    }

    /// <summary>Turns controller input into locomotion (jumping here).</summary>
    public class RemapRig : MonoBehaviour
    {
        public bool jumpEnabled = true;
        public bool _jumping;
    }

    /// <summary>The player rig. <see cref="Build"/> makes a plain one for a host.</summary>
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public OpenControllerRig controllerRig;
        public RemapRig remapHeptaRig;
        public Grip worldGrip;
        public HandPose worldGripHandPose;

        /// <summary>
        /// Host hook: builds a standing player rig with its feet at the given position
        /// (head 1.6 m up, hands in front at chest height, a controller per hand).
        /// </summary>
        public static RigManager Build(Vector3 feetPosition, Quaternion rotation)
        {
            var root = new GameObject("[RigManager (Blank)]");
            root.transform.position = feetPosition;
            root.transform.rotation = rotation;
            var rig = root.AddComponent<RigManager>();

            rig.physicsRig = Child(root, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
            rig.physicsRig.feet = Child(rig.physicsRig.gameObject, "Feet", Vector3.zero);
            rig.physicsRig.head = Child(rig.physicsRig.gameObject, "Head", new Vector3(0f, 1.6f, 0f)).transform;

            rig.controllerRig = Child(root, "ControllerRig", Vector3.zero).AddComponent<OpenControllerRig>();
            rig.controllerRig.leftController = Child(rig.controllerRig.gameObject, "LeftController", new Vector3(-0.2f, 1.2f, 0.35f)).AddComponent<BaseController>();
            rig.controllerRig.rightController = Child(rig.controllerRig.gameObject, "RightController", new Vector3(0.2f, 1.2f, 0.35f)).AddComponent<BaseController>();
            rig.physicsRig.leftHand = MakeHand(rig.physicsRig.gameObject, "Hand (left)", Handedness.LEFT, rig.controllerRig.leftController);
            rig.physicsRig.rightHand = MakeHand(rig.physicsRig.gameObject, "Hand (right)", Handedness.RIGHT, rig.controllerRig.rightController);

            rig.remapHeptaRig = root.AddComponent<RemapRig>();

            // The world grip carries the hand settings a new grip can copy.
            var worldGrip = Child(root, "WorldGrip", Vector3.zero).AddComponent<WorldGrip>();
            worldGrip._handJointConfig = new HandJointConfig();
            worldGrip.handleAmplifyCurve = new AmplifyCurve();
            worldGrip.handPose = new HandPose();
            rig.worldGrip = worldGrip;
            rig.worldGripHandPose = worldGrip.handPose;
            return rig;
        }

        /// <summary>Host hook: moves the player and brings along what the hands hold.</summary>
        public void Teleport(Vector3 feetPosition, Quaternion rotation)
        {
            transform.position = feetPosition;
            transform.rotation = rotation;
            physicsRig.leftHand.CarryAttached();
            physicsRig.rightHand.CarryAttached();
        }

        private static Hand MakeHand(GameObject parent, string name, Handedness side, BaseController controller)
        {
            var hand = Child(parent, name, controller.transform.localPosition).AddComponent<Hand>();
            hand.handedness = side;
            return hand;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }
    }
}
