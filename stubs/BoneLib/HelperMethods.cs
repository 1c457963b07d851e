// Stand-in for BoneLib (the game's modding library), not the real library: helper methods.
using System;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace BoneLib
{
    public static class HelperMethods
    {
        /// <summary>Spawns a crate through the game stand-in; the callback runs when the host's CrateSpawner.Update finishes it.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy, Action<GameObject> spawnAction)
        {
            CrateSpawner.SpawnLater(barcode, position, rotation, scale, spawnAction);
        }
    }
}
