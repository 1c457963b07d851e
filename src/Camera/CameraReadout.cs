using System;
using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Recording;
using BonelabCinematicCamera.UI;
using UnityEngine;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// The viewfinder readout over the camera's rear screen: recorder state, clock, preset, the
    /// camera's FROZEN / HELD flags, the status line and, when asked for, the debug figures.
    /// </summary>
    /// <remarks>
    /// It shares the badge's look (<see cref="RecordingHudOverlay"/>): shadowed block text on a
    /// clear canvas, so the preview underneath stays visible. The owner redraws it a few times a
    /// second and advances the blink every frame.
    /// </remarks>
    public sealed class CameraReadout : IDisposable
    {
        /// <summary>
        /// The REC and countdown lamps are lit for the first 60% of each second. Draw runs about
        /// four times a second, so the lamp shows lit on two redraws and dark on the next two.
        /// </summary>
        private const float BlinkPeriod = 1f;
        private const float BlinkLitFraction = 0.6f;

        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);
        private static readonly Color32 ShadowBlack = new Color32(0, 0, 0, 220);
        private static readonly Color32 RecRed = new Color32(255, 35, 35, 255);
        private static readonly Color32 RecGlow = new Color32(255, 110, 110, 240);
        private static readonly Color32 CountOrange = new Color32(255, 130, 20, 255);
        private static readonly Color32 StbyGold = new Color32(255, 215, 55, 255);
        private static readonly Color32 SavedGreen = new Color32(50, 255, 175, 255);
        private static readonly Color32 PresetCyan = new Color32(0, 240, 255, 255);
        private static readonly Color32 FrozenBlue = new Color32(130, 200, 255, 255);
        private static readonly Color32 TextWhite = new Color32(255, 255, 255, 255);
        private static readonly Color32 DebugGrey = new Color32(200, 200, 200, 255);
        private static readonly Color32 BarBack = new Color32(20, 20, 20, 170);
        private static readonly Color32 BarGlow = new Color32(200, 255, 230, 255);

        private HudCanvas _canvas;
        private float _blinkClock;
        private bool _disposed;

        /// <param name="width">Canvas width in pixels.</param>
        /// <param name="height">Canvas height in pixels; the text scales with it.</param>
        public CameraReadout(int width, int height)
        {
            _canvas = new HudCanvas(width, height, "CameraReadoutCanvas");
        }

        /// <summary>The texture the rear overlay shows (null once disposed).</summary>
        public Texture Texture => _canvas?.Texture;

        /// <summary>Move the blink on by one frame's time.</summary>
        public void AdvanceBlink(float deltaTime)
        {
            _blinkClock = (_blinkClock + Mathf.Max(0f, deltaTime)) % BlinkPeriod;
        }

        /// <summary>Redraw the readout from <paramref name="model"/> and upload it.</summary>
        public void Draw(in ReadoutModel model)
        {
            if (_disposed || _canvas == null)
            {
                return;
            }

            var canvas = _canvas;
            // Text scale follows the height: a 128-px canvas draws 2× glyphs (14 px tall), a
            // 384-px one 6×. Both fit about 21 characters a line and seven lines.
            var scale = Mathf.Max(1, canvas.Height / 64);
            var margin = 3 * scale;
            var pitch = 8 * scale;
            var maxChars = Mathf.Max(1, (canvas.Width - (2 * margin)) / (6 * scale));
            var blinkLit = _blinkClock < BlinkPeriod * BlinkLitFraction;

            canvas.Clear(Clear);

            // Line 0: the state lamp and label on the left, the clock on the right.
            var y = margin;
            var state = model.State;
            var stateColour = StateColour(state);
            var lampRadius = 3 * scale;
            var lampX = margin + lampRadius;
            var lampY = y + (7 * scale / 2);
            var blinks = state == RecordingState.Recording || state == RecordingState.Countdown;
            // Like the badge, a blinking state keeps its ring lit so the lamp never vanishes
            // completely; only the core goes dark.
            canvas.DrawCircleOutline(lampX + 1, lampY + 1, lampRadius, Mathf.Max(1, scale / 2), ShadowBlack);
            canvas.DrawCircleOutline(lampX, lampY, lampRadius, Mathf.Max(1, scale / 2), blinks ? RecGlow : stateColour);
            if (!blinks || blinkLit)
            {
                canvas.FillCircle(lampX, lampY, Mathf.Max(1, lampRadius - scale), stateColour);
            }

            DrawShadowed(margin + (8 * scale), y, RecordingStateMachine.ShortLabel(state), stateColour, scale);
            // During the countdown the clock has not started, so the seconds left stand there
            // instead.
            var clock = state == RecordingState.Countdown
                ? model.CountdownSeconds.ToString()
                : model.PreciseTimer
                    ? RecordingClock.FormatPrecise(model.Elapsed)
                    : RecordingClock.FormatShort(model.Elapsed);
            DrawShadowedRight(canvas.Width - margin, y, clock, state == RecordingState.Recording ? TextWhite : stateColour, scale);

            // Line 1: the preset.
            y += pitch;
            DrawShadowed(margin, y, Fit(PresetCycle.DisplayName(model.Preset), maxChars), PresetCyan, scale);

            // Line 2: the camera's own flags.
            y += pitch;
            var x = margin;
            if (model.IsFrozen)
            {
                x = DrawShadowed(x, y, "FROZEN", FrozenBlue, scale) + (6 * scale);
            }
            if (model.IsHeld)
            {
                DrawShadowed(x, y, "HELD", SavedGreen, scale);
            }

            // Lines 3-5: debug figures, and the save progress when a take is being finished.
            y += pitch;
            if (model.ShowDebug)
            {
                DrawShadowed(margin, y, Fit($"{model.Width}X{model.Height} {model.FrameRate}FPS", maxChars), DebugGrey, scale);
                var load = Mathf.RoundToInt(Mathf.Clamp01(model.EncoderPressure) * 100f);
                DrawShadowed(margin, y + pitch, Fit($"DROP {model.DroppedFrames} LOAD {load}%", maxChars), DebugGrey, scale);
            }

            var progressY = y + (2 * pitch);
            if ((state == RecordingState.Encoding || state == RecordingState.Saving) && model.SaveProgress > 0f)
            {
                canvas.DrawProgressBar(margin, progressY, canvas.Width - (2 * margin), 6 * scale, model.SaveProgress, BarBack, SavedGreen, BarGlow);
            }
            else if (model.ShowDebug && !string.IsNullOrEmpty(model.StorageText))
            {
                var storage = "FREE " + model.StorageText + (model.MicrophoneLive ? " MIC" : string.Empty);
                DrawShadowed(margin, progressY, Fit(storage, maxChars), model.StorageWarning ? StbyGold : DebugGrey, scale);
            }

            // Bottom line: an error outranks the status message, and a storage warning shows
            // only when neither has anything to say.
            var bottom = canvas.Height - margin - (7 * scale);
            if (!string.IsNullOrEmpty(model.ErrorMessage))
            {
                DrawShadowed(margin, bottom, Fit(model.ErrorMessage, maxChars), RecRed, scale);
            }
            else if (!string.IsNullOrEmpty(model.StatusMessage))
            {
                DrawShadowed(margin, bottom, Fit(model.StatusMessage, maxChars), TextWhite, scale);
            }
            else if (model.StorageWarning)
            {
                DrawShadowed(margin, bottom, Fit("LOW STORAGE " + model.StorageText, maxChars), StbyGold, scale);
            }

            canvas.Apply();
        }

        private static Color32 StateColour(RecordingState state)
        {
            switch (state)
            {
                case RecordingState.Recording:
                case RecordingState.Failed:
                    return RecRed;
                case RecordingState.Countdown:
                    return CountOrange;
                case RecordingState.Completed:
                    return SavedGreen;
                case RecordingState.Idle:
                    return StbyGold;
                default:
                    // Preparing, stopping, encoding, saving and recovering are all "busy".
                    return TextWhite;
            }
        }

        /// <summary>Cuts text to one line of at most <paramref name="maxChars"/> characters.</summary>
        private static string Fit(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var newline = text.IndexOf('\n');
            if (newline >= 0)
            {
                text = text.Substring(0, newline);
            }

            return text.Length <= maxChars ? text : text.Substring(0, maxChars);
        }

        /// <summary>Shadow first, 1 px down and right, then the text; returns the text's right edge.</summary>
        private int DrawShadowed(int x, int y, string text, Color32 colour, int scale)
        {
            _canvas.DrawText(x + 1, y + 1, text, ShadowBlack, scale);
            return _canvas.DrawText(x, y, text, colour, scale);
        }

        private void DrawShadowedRight(int rightEdge, int y, string text, Color32 colour, int scale)
        {
            _canvas.DrawTextRight(rightEdge + 1, y + 1, text, ShadowBlack, scale);
            _canvas.DrawTextRight(rightEdge, y, text, colour, scale);
        }

        /// <summary>Destroy the canvas texture (safe to call more than once).</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _canvas?.Dispose();
            _canvas = null;
        }
    }
}
