// Stand-in for the game's Marrow types (Il2CppSLZ.Marrow.Data), not the real game code.
using UnityEngine;

namespace Il2CppSLZ.Marrow.Data
{
    /// <summary>The rigidbody settings Marrow keeps so it can rebuild a body.</summary>
    public class RigidbodyInfo
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public bool detectCollisions = true;
        public RigidbodyConstraints constraints;
    }
}
