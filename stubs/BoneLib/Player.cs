// Stand-in for BoneLib (the game's modding library), not the real library: the local player.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The local player. The host sets <see cref="RigManager"/>; the rest is read from it.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static string Username { get; set; } = "Player";

        private static PhysicsRig Body => RigManager != null ? RigManager.physicsRig : null;
        private static OpenControllerRig Controllers => RigManager != null ? RigManager.controllerRig : null;

        public static Transform Head => Body != null ? Body.head : null;
        public static Hand LeftHand => Body != null ? Body.leftHand : null;
        public static Hand RightHand => Body != null ? Body.rightHand : null;
        public static BaseController LeftController => Controllers != null ? Controllers.leftController : null;
        public static BaseController RightController => Controllers != null ? Controllers.rightController : null;

        public static GameObject GetObjectInHand(Hand hand) => hand != null ? hand.m_CurrentAttachedGO : null;
    }
}
