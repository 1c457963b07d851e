using System;
using System.IO;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Core;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public class PresetTests : IDisposable
    {
        const float Dt = 1f / 72f;
        static readonly Vector3 Feet = new Vector3(2f, 0.5f, -1f);
        static readonly Vector3 Head = Feet + new Vector3(0f, 1.6f, 0f);

        readonly string _dir = Path.Combine(Path.GetTempPath(), "cc-presets-" + Guid.NewGuid().ToString("N"));
        readonly ModSettings _settings;
        readonly RigManager _rig;
        readonly PlayerReference _player = new PlayerReference();

        public PresetTests()
        {
            _settings = new ModSettings(_dir);
            // The player stands facing world +X.
            _rig = RigManager.Build(Feet, Quaternion.Euler(0f, 90f, 0f));
            BoneLib.Player.RigManager = _rig;
        }

        public void Dispose()
        {
            BoneLib.Player.RigManager = null;
            UnityEngine.Object.Destroy(_rig.gameObject);
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        // Runs the preset for three seconds of fixed ticks, the camera following each motion, with
        // the context built as the camera instance builds it (no obstacle layers here).
        PresetMotion Settle(ICameraPreset preset)
        {
            Vector3 position = Head + new Vector3(1f, 0f, 1f);
            Quaternion rotation = Quaternion.identity;
            PresetMotion motion = default;
            for (int i = 0; i < 216; i++)
            {
                _player.Sample(Dt);
                PresetContext context = _player.BuildContext(_settings, position, rotation, 0, 0.05f);
                if (i == 0) preset.Enter(context);
                motion = preset.Evaluate(context, Dt);
                if (motion.DrivesPosition) position = motion.Position;
                if (motion.DrivesRotation) rotation = motion.Rotation;
            }
            return motion;
        }

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
            => Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void OrbitKeepsItsRadiusAroundTheHeadAndItsHeightAboveTheFeet()
        {
            _settings.PositionSmoothing = 0f;
            _settings.OrbitRadius = 3f;
            _settings.OrbitHeight = 2f;

            PresetMotion motion = Settle(new OrbitCameraPreset());

            Vector3 flat = motion.Position - Head;
            flat.y = 0f;
            Assert.Equal(3f, flat.magnitude, 3);
            Assert.Equal(Feet.y + 2f, motion.Position.y, 3);
            Vector3 lookAt = new Vector3(Head.x, Feet.y + _settings.OrbitLookAtHeight, Head.z);
            Near((lookAt - motion.Position).normalized, motion.Rotation * Vector3.forward);
        }

        [Fact]
        public void DollyFollowSettlesItsDistanceBehindThePlayer()
        {
            _settings.FollowDistance = 3f;
            _settings.FollowHeight = 1.2f;

            PresetMotion motion = Settle(new DollyFollowPreset());

            Near(new Vector3(Head.x - 3f, Feet.y + 1.2f, Head.z), motion.Position);
            Near((Head - motion.Position).normalized, motion.Rotation * Vector3.forward);
        }

        [Fact]
        public void TopDownHoldsItsHeightAboveThePlayerLookingDown()
        {
            _settings.TopDownHeight = 6f;

            PresetMotion motion = Settle(new TopDownPreset());

            Near(new Vector3(Head.x, Feet.y + 6f, Head.z), motion.Position);
            Near(Vector3.down, motion.Rotation * Vector3.forward);
            // The top of the frame is where the player faces.
            Near(Vector3.right, motion.Rotation * Vector3.up);
        }
    }
}
