// Stand-in for the game's Marrow types (Il2CppSLZ.Marrow.Pool and crate spawning), not the real game code.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Pool
{
    /// <summary>Marks a spawned crate; despawning removes it.</summary>
    public class Poolee : MonoBehaviour
    {
        public void Despawn() => UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// Spawns crates by barcode. Every barcode spawns the same plain box: a Rigidbody, a
    /// BoxCollider, an InteractableHost with a BoxGrip, a MarrowBody, a Poolee and a
    /// MarrowEntity. The game spawns asynchronously, so <see cref="SpawnLater"/> queues the
    /// spawn and the host's per-frame <see cref="Update"/> finishes it.
    /// </summary>
    public static class CrateSpawner
    {
        /// <summary>Edge length of the spawned box in metres.</summary>
        public const float BoxSize = 0.2f;

        private static readonly List<Action> Queued = new List<Action>();

        /// <summary>Spawns the crate now; null for an empty barcode.</summary>
        public static GameObject Spawn(string barcode, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return null;

            var root = new GameObject("Crate " + barcode);
            root.layer = 10; // the Interactable layer (GameLayers.Interactable)
            root.transform.position = position;
            root.transform.rotation = rotation;
            root.transform.localScale = scale;

            var rigidbody = root.AddComponent<Rigidbody>();
            var box = root.AddComponent<BoxCollider>();
            box.size = new Vector3(BoxSize, BoxSize, BoxSize);

            var body = root.AddComponent<MarrowBody>();
            body._rigidbody = rigidbody;
            body.HasRigidbody = true;
            body._colliders = new Il2CppReferenceArray<Collider>(new Collider[] { box });
            body._cachedRigidbodyInfo = new RigidbodyInfo();

            var host = root.AddComponent<InteractableHost>();
            host._marrowBody = body;

            var grip = root.AddComponent<BoxGrip>();
            grip.Host = host;
            grip.targetTransform = root.transform;
            grip.gripColliders = new Il2CppReferenceArray<Collider>(new Collider[] { box });
            grip._handJointConfig = new HandJointConfig();
            grip.handleAmplifyCurve = new AmplifyCurve();
            grip.handPose = new HandPose();
            host._grips.Add(grip);

            root.AddComponent<Poolee>();
            root.AddComponent<MarrowEntity>();
            return root;
        }

        /// <summary>Queues a spawn; the callback gets the crate (or null) on the next <see cref="Update"/>.</summary>
        public static void SpawnLater(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, Action<GameObject> spawned)
        {
            Queued.Add(() => spawned?.Invoke(Spawn(barcode, position, rotation, scale)));
        }

        /// <summary>Host hook: finishes the queued spawns (call once a frame). Returns how many.</summary>
        public static int Update()
        {
            var due = Queued.ToArray();
            Queued.Clear();
            foreach (var spawn in due) spawn();
            return due.Length;
        }
    }
}
