using System;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Util
{
    /// <summary>
    /// The render layer that holds the operator's recording badge. The player's view cameras are
    /// given it and every lens leaves it out, so the badge is seen but never filmed.
    /// </summary>
    public static class ModLayers
    {
        /// <summary>
        /// Used when every candidate layer has a name. Layer 31 is not used for this, because the
        /// obstacle mask counts it as level geometry.
        /// </summary>
        private const int FallbackHudLayer = 30;

        /// <summary>
        /// Layers the mod's own masks treat as game content (ObstacleAvoidance): 8, 9, 10 and 21.
        /// These are never taken even if they happen to have no name.
        /// </summary>
        private const int GameContentLayers = (1 << 8) | (1 << 9) | (1 << 10) | (1 << 21);

        private static int _hudLayer = -1;

        /// <summary>
        /// The badge layer: the highest user layer that the game has left unnamed. Nothing of the
        /// game sits on an unnamed layer, so adding it to the player's cameras shows nothing but
        /// the badge, and removing it from the lenses hides nothing but the badge. Layer names are
        /// fixed for the whole game, so the answer is worked out once.
        /// </summary>
        public static int HudLayer()
        {
            if (_hudLayer >= 0)
            {
                return _hudLayer;
            }

            int chosen = -1;
            try
            {
                // Layers 0..7 are Unity's built-in ones, so the search stays among 8..30.
                for (int layer = 30; layer >= 8; layer--)
                {
                    if ((GameContentLayers & (1 << layer)) == 0 && string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                    {
                        chosen = layer;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Reading the layer names failed: " + ModLog.Describe(ex));
            }

            if (chosen < 0)
            {
                chosen = FallbackHudLayer;
                ModLog.Warn($"No unnamed layer is free; the recording badge uses layer {chosen}.");
            }
            else
            {
                ModLog.Info($"Recording badge layer: {chosen} (unnamed in this game).");
            }

            _hudLayer = chosen;
            return _hudLayer;
        }

        /// <summary>The culling-mask bit of <see cref="HudLayer"/>.</summary>
        public static int HudBit => 1 << HudLayer();
    }
}
