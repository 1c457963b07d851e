/*
 * Maps a stored integer back to a CameraPreset, treating anything outside the range from zero to
 * the largest declared enum value as FreeCamera.
 */
using System;

namespace BonelabCinematicCamera.Core
{
    public static class CameraPresets
    {
        public static int Highest
        {
            get
            {
                int highest = 0;
                foreach (CameraPreset preset in Enum.GetValues(typeof(CameraPreset)))
                {
                    int value = (int)preset;
                    if (value > highest)
                    {
                        highest = value;
                    }
                }

                return highest;
            }
        }

        public static CameraPreset FromStoredValue(int stored)
        {
            // Example: with Highest at 4, a stored 5 or -1 both yield FreeCamera.
            return stored >= 0 && stored <= Highest ? (CameraPreset)stored : CameraPreset.FreeCamera;
        }
    }
}
