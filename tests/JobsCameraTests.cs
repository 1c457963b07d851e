using System.IO;
using System.Linq;
using BonelabCinematicCamera.Core;
using UnityEngine;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    /// <summary>Spawning, swapping, presets, freeze and surface mount, driven through the example host.</summary>
    public class JobsCameraTests
    {
        // The host's player stands with the feet at the origin facing +Z; the head is 1.6 m up.
        static readonly Vector3 Head = new Vector3(0f, 1.6f, 0f);

        // The newest object of that name (a level's cameras are named from the live count).
        static Transform Body(string name = "CinematicCamera_1") =>
            Object.FindObjectsOfType<GameObject>().Last(o => o.name == name).transform;

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

        static string Press(string side, string button) =>
            $"button {side} {button} down\nframes 1\nbutton {side} {button} up\nframes 20";

        static void Do(HostRun run, params string[] commands) =>
            run.Run(commands.SelectMany(c => c.Split('\n')).ToArray());

        static string Saved(HostRun run, string key) =>
            File.ReadLines(run.SettingsFile)
                .First(l => l.StartsWith(key + " = ")).Substring(key.Length + 3);

        [Fact]
        public void SpawnPlacesCamerasInFrontAndInEachHandAndRefusesPastTheLimit()
        {
            using (var run = new HostRun())
            {
                var rig = run.Host.Rig.physicsRig;
                // A second press in the same frame is refused by the cooldown.
                Do(run, "press Cinematic Camera/Spawn Camera", "press Cinematic Camera/Spawn Camera", "frames 30");
                Assert.Contains("Spawning too quickly; try again in a moment.", run.Log);
                // Spawn Distance 0.55 along the head's flat forward, Spawn Height Offset -0.15.
                Near(Head + new Vector3(0f, -0.15f, 0.55f), Body().position);

                Do(run, "press Spawn in Right Hand", "frames 30", "press Spawn in Left Hand", "frames 30");
                Assert.Contains("Camera 2 picked up (RIGHT hand)", run.Log);
                Assert.Contains("Camera 3 picked up (LEFT hand)", run.Log);
                Assert.Equal("CinematicCamera_2", rig.rightHand.m_CurrentAttachedGO.name);
                Assert.Equal("CinematicCamera_3", rig.leftHand.m_CurrentAttachedGO.name);

                Do(run, "press Cinematic Camera/Spawn Camera", "frames 5");
                Assert.Contains("Camera limit reached (3). Remove one first.", run.Log);
                Assert.Contains("Cameras: 3/3", run.Run("menu"));
            }

            // Barcode mode spawns the chassis crate and adapts it once the game hands it over.
            using (var run = new HostRun("GrabMode = 1", "MaxCameras = 2"))
            {
                Do(run, "press Cinematic Camera/Spawn Camera", "press Cinematic Camera/Spawn Camera");
                Assert.Contains("A camera is still being spawned.", run.Log);
                Do(run, "frames 30", "press Spawn in Left Hand", "frames 30");
                Assert.Contains("Camera spawned (1/2). Chassis: c1534c5a-87ce-436d-b00c-ef9547726176", run.Log);
                Assert.Contains("Camera 2 picked up (LEFT hand)", run.Log);
                Assert.Equal("CinematicCamera_2", run.Host.Rig.physicsRig.leftHand.m_CurrentAttachedGO.name);
                Near(Head + new Vector3(0f, -0.15f, 0.55f), Body().position);
            }

            // Remove Nearest Camera removes the camera nearest the head, not the newest one.
            using (var run = new HostRun())
            {
                Do(run, "press Cinematic Camera/Spawn Camera", "move 5 0 5", "frames 30", "press Cinematic Camera/Spawn Camera",
                    "move 0 0 0", "frames 5", "press Remove Nearest Camera", "frames 5");
                var left = ((Camera.CameraRegistry)HostRun.Field(run.Service, "_registry")).Cameras.Single();
                Near(new Vector3(5f, 1.45f, 5.55f), left.Transform.position);
            }
        }

        [Fact]
        public void SwapChordReplacesTheCameraButNotWhileRecording()
        {
            const string chord = "button right b down\nbutton right trigger down\nframes 2\nbutton right b up\nbutton right trigger up\nframes 40";
            using var run = new HostRun("Resolution = 1", "FrameRate = 2");
            var hand = run.Host.Rig.physicsRig.rightHand;
            Do(run, "press Spawn in Right Hand", "frames 30");
            var held = Body();
            Do(run, chord);
            Assert.Contains("Camera swap: Camera replaced.", run.Log);
            Assert.False(hand.HasAttachedObject());
            Assert.True(held == null);
            Near(Head + new Vector3(0f, -0.15f, 0.55f), Body().position);

            // Right after a spawn the replacement is refused by the cooldown, and the user is told the old one went.
            Do(run, "press Cinematic Camera/Spawn Camera", chord);
            Assert.Contains("Camera swap: Old camera removed, but the new one failed: Spawning too quickly", run.Log);

            Do(run, "press Cinematic Camera/Start Recording", "frames 10", chord);
            Assert.Contains("Camera swap: Stop the recording before swapping the camera.", run.Log);
            Assert.Contains("Cameras: 1/3", run.Run("frames 60", "menu"));
        }

        [Fact]
        public void EveryPresetDrivesTheBodyAsThePlayerMovesAndTheChosenFiguresHold()
        {
            // No smoothing, so the body stands where the preset puts it on each fixed tick.
            using var run = new HostRun("PositionSmoothing = 0", "PositionDamping = 0");
            // The second camera is held in the left hand: Gun Side Tracking films what the hands hold.
            Do(run, "press Cinematic Camera/Spawn Camera", "frames 30", "press Spawn in Left Hand", "frames 30");
            var body = Body();
            foreach (CameraPreset preset in Camera.Presets.PresetCycle.Order)
            {
                Do(run, "move 0 0 0", "set Current Camera Preset " + preset, "frames 30");
                Vector3 position = body.position;
                Quaternion rotation = body.rotation;
                Do(run, "move 3 0 2", "frames 30");
                bool moved = Vector3.Distance(position, body.position) > 0.05f || Quaternion.Angle(rotation, body.rotation) > 1f;
                Assert.True(moved == (preset != CameraPreset.FreeCamera), preset + " moved: " + moved);
            }

            // The player at (3, 0, 2) turned to face +X; figures set from the menu rows.
            Do(run, "turn 90", "set Orbit Camera/Orbit Radius 3", "set Orbit Camera/Orbit Height 2",
                "set Current Camera Preset OrbitCamera", "frames 90");
            Vector3 head = new Vector3(3f, 1.6f, 2f);
            Vector3 flat = body.position - head;
            Assert.Equal(2f, body.position.y, 2);
            flat.y = 0f;
            Assert.Equal(3f, flat.magnitude, 2);
            // It looks at the player's centre, Orbit Look-At Height (1.35 m) above the feet.
            Near((new Vector3(3f, 1.35f, 2f) - body.position).normalized, body.rotation * Vector3.forward);

            Do(run, "set Dolly Follow/Follow Distance 2.5", "set Dolly Follow/Follow Height 1.2",
                "set Current Camera Preset DollyFollow", "frames 90");
            Near(new Vector3(0.5f, 1.2f, 2f), body.position);
            Near((head - body.position).normalized, body.rotation * Vector3.forward);

            Do(run, "set Top Down/Height 4", "set Current Camera Preset TopDown", "frames 90");
            Near(new Vector3(3f, 4f, 2f), body.position);
            // Looking down, with the top of the frame where the player faces.
            Near(Vector3.down, body.rotation * Vector3.forward);
            Near(Vector3.right, body.rotation * Vector3.up);
            Assert.DoesNotContain("[ERROR]", run.Log);
        }

        [Fact]
        public void PresetButtonCyclesAndIsRefusedWhileRecordingUnlessAllowed()
        {
            using var run = new HostRun("Resolution = 1", "FrameRate = 2");
            // Freeze Button defaults to Secondary, so A on the holding hand cycles the preset.
            Do(run, "press Spawn in Right Hand", "frames 30", Press("right", "a"));
            Assert.Equal("1", Saved(run, "CurrentPreset"));

            Do(run, "press Cinematic Camera/Start Recording", "frames 10", Press("right", "a"));
            Assert.Equal("1", Saved(run, "CurrentPreset"));

            Do(run, "set Allow Preset Change While Recording true", Press("right", "a"));
            Assert.Equal("2", Saved(run, "CurrentPreset"));

            // Released, the camera follows the preset it was cycled to: an orbit at the default 2.2 m.
            Do(run, "release right", "frames 60");
            Vector3 flat = Body().position - Head;
            flat.y = 0f;
            Assert.Equal(2.2f, flat.magnitude, 1);
        }

        [Fact]
        public void FreezeHoldsTheCameraStillWhileThePlayerMovesAndUnfreezeHandsItBackToThePreset()
        {
            // Freeze Button A: A freezes, B cycles the preset.
            using var run = new HostRun("FreezeButton = 0", "PositionDamping = 0");
            Do(run, "press Spawn in Right Hand", "frames 30", "set Current Camera Preset DollyFollow", Press("right", "a"), "release right", "frames 10");
            var body = Body();
            Vector3 frozenAt = body.position;
            Do(run, "move 2 0 3", "frames 60");
            Near(frozenAt, body.position, 0.001f);

            Do(run, "grab right CinematicCamera_1", "frames 30", Press("right", "a"), "release right", "frames 60");
            // Unfrozen, Dolly Follow takes it 2 m behind the head at 1.6 m.
            Near(new Vector3(2f, 1.6f, 1f), body.position);

            Do(run, "grab right CinematicCamera_1", "frames 30", Press("right", "b"));
            Assert.Equal(((int)CameraPreset.CraneRise).ToString(), Saved(run, "CurrentPreset"));
        }

        [Fact]
        public void SurfaceMountChordAttachesTheCameraToAWallAndDetachesIt()
        {
            const string chord = "button right stick down\nbutton right trigger down\nframes 2\nbutton right stick up\nbutton right trigger up\nframes 30";
            var wall = new GameObject("Wall");
            try
            {
                using var run = new HostRun();
                // A wall just beyond the right hand (the hand is 0.35 m ahead of the player, 1.2 m up).
                wall.transform.position = new Vector3(0f, 1.2f, 0.65f);
                wall.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 0.2f);
                Do(run, "press Spawn in Right Hand", "frames 30", chord);
                Assert.Contains("Camera 1 mounted on Wall.", run.Log);
                Assert.False(run.Host.Rig.physicsRig.rightHand.HasAttachedObject());

                // It stays on the wall as the player walks off, and goes with the wall when that moves.
                var body = Body();
                Vector3 mountedAt = body.position;
                Do(run, "move 0 0 -2", "frames 20");
                Near(mountedAt, body.position, 0.001f);
                wall.transform.position += new Vector3(1f, 0f, 0f);
                Do(run, "frames 5");
                Near(mountedAt + new Vector3(1f, 0f, 0f), body.position, 0.001f);

                Do(run, "move 0 0 0", "grab right CinematicCamera_1", "frames 30", chord);
                Assert.Contains("Camera 1 unmounted.", run.Log);

                // Held far from any surface, the chord finds nothing to mount on.
                Do(run, "move 0 0 -3", "frames 30", chord);
                Assert.Contains("Camera 1: nothing within reach to mount on.", run.Log);
                Assert.True(run.Host.Rig.physicsRig.rightHand.HasAttachedObject());
            }
            finally
            {
                Object.Destroy(wall);
            }
        }
    }
}
