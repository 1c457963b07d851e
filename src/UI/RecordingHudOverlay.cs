using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Rendering;
using BonelabCinematicCamera.Util;
using UnityEngine;

namespace BonelabCinematicCamera.UI
{
    /// <summary>The badge in front of the operator's view camera: REC, countdown, or stand-by.</summary>
    /// <remarks>
    /// One badge, not a HUD: it answers "what is my camera doing right now" and nothing else.
    /// It is built on the <see cref="DisplaySurface"/> pattern the monitors use (a quad with its
    /// own material, owned by this object).
    /// </remarks>
    public sealed class RecordingHudOverlay : System.IDisposable
    {
        /// <summary>
        /// 440×64 leaves room for the icon, the label, the preset tag and the right-aligned clock
        /// at 2× scale.
        /// </summary>
        private const int CanvasWidth = 440;
        private const int CanvasHeight = 64;
        private const float WorldWidth = 0.28f;
        /// <summary>
        /// Seconds between camera sweeps.
        /// </summary>
        private const float CameraSweepInterval = 1f;

        /// <summary>REC label foreground.</summary>
        private static readonly Color32 RecRed = new Color32(255, 35, 35, 255);
        private static readonly Color32 RecGlow = new Color32(255, 110, 110, 240);
        private static readonly Color32 RecWhite = new Color32(255, 255, 255, 255);
        private static readonly Color32 RecCyan = new Color32(0, 240, 255, 255);
        /// <summary>Standby amber — reads as "armed", unmistakable against the red capture dot.</summary>
        private static readonly Color32 StbyAmber = new Color32(255, 190, 25, 255);
        private static readonly Color32 StbyGold = new Color32(255, 215, 55, 255);
        /// <summary>Standby green — the preset tag.</summary>
        private static readonly Color32 StbyGreen = new Color32(50, 255, 175, 255);
        private static readonly Color32 StbyClock = new Color32(245, 220, 160, 255);
        private static readonly Color32 CountOrange = new Color32(255, 130, 20, 255);
        private static readonly Color32 CountGlow = new Color32(255, 175, 70, 240);
        private static readonly Color32 ShadowBlack = new Color32(0, 0, 0, 220);

        private readonly PlayerReference _player;
        private readonly CameraAssets _assets;
        private readonly ModSettings _settings;

        private HudCanvas _canvas;
        private DisplaySurface _surface;
        private bool _disposed;
        private bool _loggedCameraSweep;
        private UnityEngine.Camera _playerCamera;

        /// <summary>
        /// Starting below zero makes the first Tick sweep at once.
        /// </summary>
        private float _cameraSweepTimer = -1f;
        private bool _visible;
        private bool _lastBlink;
        /// <summary>
        /// -1 is the same value Tick computes outside REC, so the first REC second always differs
        /// from it.
        /// </summary>
        private int _lastSecond = -1;
        private string _lastMode;
        private CameraPreset _lastPreset;
        private float _lastHeightOffset = float.NaN;

        /// <param name="player">Resolves the operator's head pose.</param>
        /// <param name="assets">Shared runtime shader and materials for the badge surface.</param>
        /// <param name="settings">Optional saved settings supplying the badge's height offset.</param>
        public RecordingHudOverlay(PlayerReference player, CameraAssets assets, ModSettings settings = null)
        {
            _player = player ?? throw new System.ArgumentNullException(nameof(player));
            _assets = assets ?? throw new System.ArgumentNullException(nameof(assets));
            _settings = settings;
        }

        /// <summary>Update the badge each frame.</summary>
        /// <remarks>
        /// Shown only when <paramref name="shouldShow"/> is set. The badge is repainted only when the
        /// mode, blink phase, clock second or preset changes.
        /// </remarks>
        public void Tick(float deltaTime,
                         bool shouldShow,
                         bool recording,
                         bool standby,
                         System.TimeSpan elapsed,
                         CameraPreset preset)
        {
            if (_disposed)
            {
                return;
            }
            // Sweeps run even while the badge is hidden, so cameras created later already render
            // the HUD layer by the time it appears.
            _cameraSweepTimer -= deltaTime;
            if (_cameraSweepTimer <= 0f)
            {
                _cameraSweepTimer = CameraSweepInterval;
                EnsurePlayerCamerasRenderBadge();
            }
            if (!shouldShow)
            {
                // The surface is only hidden, never destroyed. The _visible check avoids a
                // renderer write on every frame.
                if (_visible)
                {
                    SetVisible(false);
                }
                return;
            }
            EnsureSurface();
            // Unity's null check also catches a quad destroyed elsewhere; EnsureSurface rebuilds
            // it on the next tick.
            if (_surface == null || _surface.GameObject == null)
            {
                return;
            }
            // Without settings the badge sits 0.14 m above the view axis. Placement runs every
            // frame, so offset changes apply at once.
            var heightOffset = _settings != null ? _settings.HudVerticalOffset : 0.14f;
            PlaceBadge(heightOffset);
            // The blink cycle is 1.2 s with the core lit for the first 0.72 s (60%). It is false
            // whenever recording is off.
            var blink = recording && ((UnityEngine.Time.time % 1.2f) < 0.72f);
            // Outside REC the second stays -1, so elapsed-time changes cause no repaints.
            var second = recording ? (int)elapsed.TotalSeconds : -1;
            var mode = recording ? "REC" : standby ? "COUNTDOWN" : "STAND-BY";
            // Redraw only when something shown has changed. !_visible forces a repaint on re-show,
            // because the canvas may hold stale content.
            if (!_visible
                || blink != _lastBlink
                || second != _lastSecond
                || !string.Equals(mode, _lastMode, System.StringComparison.Ordinal)
                || preset != _lastPreset)
            {
                Draw(mode, blink, recording, standby, elapsed, preset);
                _lastBlink = blink;
                _lastSecond = second;
                _lastMode = mode;
                _lastPreset = preset;
            }
            // This comes after Draw, so the first visible frame already has the current content.
            if (!_visible)
            {
                SetVisible(true);
            }
        }

        /// <summary>Convenience overload that shows the badge whenever recording or standby is set.</summary>
        /// <param name="deltaTime">Seconds since the previous tick.</param>
        /// <param name="recording">Whether a clip is open.</param>
        /// <param name="standby">Whether the controller is armed and waiting.</param>
        /// <param name="elapsed">Recording elapsed time (the REC clock).</param>
        /// <param name="preset">The active camera preset.</param>
        public void Tick(float deltaTime,
                         bool recording,
                         bool standby,
                         System.TimeSpan elapsed,
                         CameraPreset preset)
        {
            // This overload skips RecordingIndicatorPolicy and shows the badge whenever recording
            // or standby is set.
            Tick(deltaTime,
                shouldShow: recording || standby,
                recording: recording,
                standby: standby,
                elapsed: elapsed,
                preset: preset);
        }

        /// <summary>Convenience overload for callers that supply no preset (free camera is shown).</summary>
        public void Tick(float deltaTime, bool recording, bool standby, System.TimeSpan elapsed)
        {
            Tick(deltaTime,
                shouldShow: recording || standby,
                recording: recording,
                standby: standby,
                elapsed: elapsed,
                preset: CameraPreset.FreeCamera);
        }

        /// <summary>Set the badge position: in front of the view camera, raised by the height offset.</summary>
        private void PlaceBadge(float heightOffset)
        {
            var transform = _surface.Transform;
            if (transform == null)
            {
                return;
            }
            // The layer is reasserted every frame, because lenses exclude the badge only while it
            // stays on the HUD layer.
            var hudLayer = ModLayers.HudLayer();
            if (_surface.GameObject != null && _surface.GameObject.layer != hudLayer)
            {
                _surface.GameObject.layer = hudLayer;
            }
            var viewCamera = _playerCamera;
            if (viewCamera != null && viewCamera.transform != null)
            {
                // A child of the observed camera keeps the badge locked to that camera for every
                // body mode.
                if (transform.parent != viewCamera.transform)
                {
                    // worldPositionStays false makes the local values below relative to the
                    // camera: 0.42 m ahead, raised by heightOffset, facing the same way.
                    transform.SetParent(viewCamera.transform, worldPositionStays: false);
                }
                transform.localPosition = new UnityEngine.Vector3(0f, heightOffset, 0.42f);
                transform.localRotation = UnityEngine.Quaternion.identity;
                return;
            }
            // With no view camera the badge is detached and placed in head space each frame, using
            // the same offset as the camera-child case.
            if (transform.parent != null)
            {
                transform.SetParent(null, worldPositionStays: false);
            }
            var rotation = _player.HeadRotation;
            transform.position = _player.HeadPosition + (rotation * new UnityEngine.Vector3(0f, heightOffset, 0.42f));
            transform.rotation = rotation;
        }

        private void EnsureSurface()
        {
            if (_surface != null && _surface.GameObject != null)
            {
                return;
            }
            if (_canvas == null)
            {
                _canvas = new HudCanvas(CanvasWidth, CanvasHeight, "RecordingHudCanvas");
            }
            // 64 / 440 ≈ 0.145, so the quad is 0.28 m × about 0.041 m and texels stay square.
            var aspect = CanvasHeight / (float)CanvasWidth;
            // The quad is created top-level. PlaceBadge parents it to the view camera once one is
            // known.
            _surface = new DisplaySurface(
                parent: null,
                name: "RecordingHud",
                localPosition: UnityEngine.Vector3.zero,
                localRotation: UnityEngine.Quaternion.identity,
                size: new UnityEngine.Vector2(WorldWidth, WorldWidth * aspect),
                material: _assets.CreateOverlayMaterial("RecordingHudMat"));
            _surface.SetTexture(_canvas.Texture);
            // Put the quad on the HUD layer so the operator's view renders it and the lenses
            // leave it out.
            if (_surface.GameObject != null)
            {
                _surface.GameObject.layer = ModLayers.HudLayer();
                ModLog.Info(
                    $"Recording badge placed on layer {ModLayers.HudLayer()}; " +
                    "lenses exclude it from every clip and photo.");
            }
            // The quad starts hidden. Tick reveals it only after the first Draw.
            SetVisible(false);

            // The player camera may appear later — sweep now, then retry once a second from Tick.
            EnsurePlayerCamerasRenderBadge();
        }

        /// <summary>Render the HUD layer on every directly observable game camera.</summary>
        /// <remarks>
        /// Body cameras can have different render flags, so patching only the first main camera
        /// misses what the player is actually looking at. This sweep is idempotent and retries after
        /// Unity creates cameras late in startup.
        /// The eligible camera with the highest depth (normally the player's operator view) is
        /// recorded for HUD placement. The badge sits relative to that camera, so it tracks every
        /// body preset instead of the head-space fallback.
        /// <para>
        /// The mod's own lenses and cameras rendering into textures are ineligible. They must keep a
        /// clean output without the badge baked into every clip.
        /// </para>
        /// </remarks>
        private void EnsurePlayerCamerasRenderBadge()
        {
            var mask = ModLayers.HudBit;
            var changed = false;
            UnityEngine.Camera viewCamera = null;
            try
            {
                // Camera.allCameras lists the enabled cameras at this moment, which is why the
                // sweep repeats.
                var cameras = (UnityEngine.Camera[])UnityEngine.Camera.allCameras;
                for (var i = 0; i < cameras.Length; i++)
                {
                    var camera = cameras[i];
                    // Mod cameras and render-texture cameras are neither patched nor considered as
                    // the view camera.
                    if (camera == null
                        || LensRig.BelongsToMod(camera)
                        || camera.targetTexture != null)
                    {
                        continue;
                    }
                    // The highest depth wins; on a tie the first camera found is kept. This runs
                    // before the mask check, so already-patched cameras still count.
                    if (viewCamera == null || camera.depth > viewCamera.depth)
                    {
                        viewCamera = camera;
                    }
                    try
                    {
                        // Cameras that already have the bit are left alone, which keeps repeated
                        // sweeps free of writes and log spam.
                        if ((camera.cullingMask & mask) != 0)
                        {
                            continue;
                        }
                        camera.cullingMask |= mask;
                        changed = true;
                        ModLog.Info("Recording badge layer added to camera '" + camera.name + "'.");
                    }
                    catch (System.Exception exception)
                    {
                        ModLog.Debug(() => "Could not patch camera '" + camera.name + "': " + ModLog.Describe(exception));
                    }
                }
            }
            catch (System.Exception exception)
            {
                ModLog.Debug(() => "Camera sweep failed: " + ModLog.Describe(exception));
            }
            if (viewCamera != null && viewCamera != _playerCamera)
            {
                _playerCamera = viewCamera;
                ModLog.Info("Recording badge now rides the player's view camera '" + viewCamera.name + "'.");
            }
            else if (viewCamera == null)
            {
                // Clearing the camera sends PlaceBadge back to the head-space fallback.
                _playerCamera = null;
            }
            // The summary line is logged once for the lifetime of the overlay.
            if (changed && !_loggedCameraSweep)
            {
                _loggedCameraSweep = true;
                ModLog.Info("The operator's view now renders the recording badge layer.");
            }
        }

        /// <summary>Draw a scaled string with a 1-px blocky black shadow; returns right edge for layout.</summary>
        /// <remarks>
        /// Block glyphs over mixed camera pixels are readable but busy; a dark offset edge keeps them
        /// legible without a backing box.
        /// </remarks>
        private int DrawTextWithShadow(int x, int y, string text, Color32 colour, int scale = 2)
        {
            // The shadow goes first, 1 px down and right, and the foreground overwrites where they
            // overlap. The returned edge is the foreground's, so the shadow's extra pixel is not
            // counted.
            _canvas.DrawText(x + 1, y + 1, text, ShadowBlack, scale);
            return _canvas.DrawText(x, y, text, colour, scale);
        }

        /// <summary>DrawTextWithShadow's right-aligned twin: shadow first, foreground on top.</summary>
        private void DrawTextRightWithShadow(int rightEdge, int y, string text, Color32 colour, int scale = 2)
        {
            // Shifting the right edge moves the shadow 1 px right, matching the left-aligned case.
            _canvas.DrawTextRight(rightEdge + 1, y + 1, text, ShadowBlack, scale);
            _canvas.DrawTextRight(rightEdge, y, text, colour, scale);
        }

        /// <summary>
        /// Draw the badge — three modes with distinct shapes, not just distinct colours.
        /// <para>
        /// REC is a ring with a blinking solid core; the ring stays lit while the core blinks,
        /// so colour-only changes (which are the ones a colour-blind viewer misses) are backed by shape.
        /// Standby is solid (nothing is happening, so nothing should be alarming). Countdown reuses
        /// REC's ring so the three modes do not look like three unrelated badges.
        /// </para>
        /// </summary>
        private void Draw(string mode,
                          bool blink,
                          bool recording,
                          bool standby,
                          System.TimeSpan elapsed,
                          CameraPreset preset)
        {
            // Every repaint starts from transparent, because the modes draw different shapes at
            // the same spots.
            _canvas.Clear(new Color32(0, 0, 0, 0));
            var centreY = CanvasHeight / 2;
            // The icon is centred at x = 22 and the text starts at x = 40. textY = 25, so 2×
            // glyphs span rows 25..38 around the centre at 32.
            var iconX = 22;
            var textX = iconX + 18;
            var textY = centreY - 7; // 2x block glyph (14 px tall)
            // Active camera preset shown as a coloured tag after the mode label.
            var presetName = "[" + PresetCycle.DisplayName(preset).ToUpperInvariant() + "]";
            if (recording)
            {
                // Each shape gets a black copy offset by 1 px, drawn underneath first.
                _canvas.DrawCircleOutline(iconX + 1, centreY + 1, 9, 2, ShadowBlack);
                _canvas.DrawCircleOutline(iconX, centreY, 9, 2, RecGlow);
                if (blink)
                {
                    _canvas.FillCircle(iconX + 1, centreY + 1, 6, ShadowBlack);
                    _canvas.FillCircle(iconX, centreY, 6, RecRed);
                }
                var cursor = textX;
                cursor = DrawTextWithShadow(cursor, textY, "REC", RecRed, scale: 2);
                // 8 px of extra gap separates the mode label from the preset tag.
                DrawTextWithShadow(cursor + 8, textY, presetName, RecCyan, scale: 2);
                var clock = FormatElapsed(elapsed);
                // The clock ends at x = 430, 10 px inside the 440-px canvas.
                DrawTextRightWithShadow(430, textY, clock, RecWhite, scale: 2);
            }
            else if (standby)
            {
                _canvas.DrawCircleOutline(iconX + 1, centreY + 1, 9, 2, ShadowBlack);
                _canvas.DrawCircleOutline(iconX, centreY, 9, 2, CountGlow);
                if (blink)
                {
                    _canvas.FillCircle(iconX + 1, centreY + 1, 6, ShadowBlack);
                    _canvas.FillCircle(iconX, centreY, 6, CountOrange);
                }
                var cursor = textX;
                cursor = DrawTextWithShadow(cursor, textY, "COUNTDOWN", CountOrange, scale: 2);
                DrawTextWithShadow(cursor + 8, textY, presetName, RecCyan, scale: 2);
            }
            else
            {
                _canvas.DrawCircleOutline(iconX + 1, centreY + 1, 8, 2, ShadowBlack);
                _canvas.DrawCircleOutline(iconX, centreY, 8, 2, StbyAmber);
                _canvas.FillCircle(iconX + 1, centreY + 1, 5, ShadowBlack);
                _canvas.FillCircle(iconX, centreY, 5, StbyGold);
                var cursor = textX;
                cursor = DrawTextWithShadow(cursor, textY, "STAND-BY", StbyGold, scale: 2);
                DrawTextWithShadow(cursor + 8, textY, presetName, StbyGreen, scale: 2);
                DrawTextRightWithShadow(430, textY, "0:00", StbyClock, scale: 2);
            }
            // The texture is uploaded, then rebound. SetTexture also resets the tiling to
            // unmirrored.
            _canvas.Apply();
            _surface?.SetTexture(_canvas.Texture);
        }

        private static string FormatElapsed(System.TimeSpan elapsed)
        {
            // Fractions are truncated and minutes are unbounded: 3725 s shows "62:05".
            var seconds = (int)elapsed.TotalSeconds;
            var minutes = seconds / 60;
            var remainder = seconds % 60;
            return $"{minutes:0}:{remainder:00}";
        }

        private void SetVisible(bool visible)
        {
            // _visible records the requested state even before a surface exists, so Tick knows
            // whether to redraw and reveal.
            _visible = visible;
            if (_surface != null)
            {
                _surface.Visible = visible;
            }
        }

        /// <summary>Destroy the badge surface and its texture (safe to call more than once).</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // The surface destroys its own material and the canvas destroys the texture, so each
            // owner releases what it created.
            _surface?.Dispose();
            _surface = null;
            _canvas?.Dispose();
            _canvas = null;
        }
    }
}
