using BonelabCinematicCamera.Core;
using MelonLoader;

// The loader reads these to find the mod's entry type and to load it only into the game it is
// made for. The name and version match what ModEntry logs at start-up.
[assembly: MelonInfo(typeof(ModEntry), "Cinematic Camera", "1.15.2", "Cinematic Camera developers")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
