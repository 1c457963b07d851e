// Stand-in for BoneLib (the game's modding library), not the real library: level load hooks.
using System;

namespace BoneLib
{
    /// <summary>The level being loaded.</summary>
    public struct LevelInfo
    {
        public string title;

        public LevelInfo(string title)
        {
            this.title = title;
        }
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoading;
        public static event Action<LevelInfo> OnLevelLoaded;

        /// <summary>Host hook: a level starts loading.</summary>
        public static void RaiseLevelLoading(LevelInfo info) => OnLevelLoading?.Invoke(info);

        /// <summary>Host hook: the level has loaded (the player rig is in place).</summary>
        public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
    }
}
