using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.UI
{
    /// <summary>A CPU-drawable texture that an overlay <see cref="Rendering.DisplaySurface"/> shows.</summary>
    public sealed class HudCanvas : System.IDisposable
    {
        /// <summary>
        /// Rows are stored bottom row first, as SetPixels32 expects for Unity textures. Every write
        /// flips the top-left y to match.
        /// </summary>
        private readonly Color32[] _pixels;
        private Texture2D _texture;
        private bool _dirty;
        private bool _disposed;

        /// <param name="width">Canvas width in pixels.</param>
        /// <param name="height">Canvas height in pixels.</param>
        /// <param name="name">The texture name (diagnostics).</param>
        public HudCanvas(int width, int height, string name)
        {
            // Clamping happens before the array is sized, so _pixels always holds exactly
            // Width*Height entries. For example, 2000×8 becomes 1024×16.
            Width = Mathf.Clamp(width, 32, 1024);
            Height = Mathf.Clamp(height, 16, 1024);
            _pixels = new Color32[Width * Height];
            _texture = new Texture2D(Width, Height, TextureFormat.RGBA32, mipChain: false)
            {
                name = name,
            };
            // Point filtering keeps the block glyph edges hard. Clamp stops edge texels from
            // sampling the opposite edge.
            _texture.filterMode = FilterMode.Point;
            _texture.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of scene saves and asset unloads, so Dispose
            // is what releases it.
            _texture.hideFlags = HideFlags.HideAndDontSave;
            // The canvas starts transparent and is uploaded at once, so the quad never shows
            // uninitialised texture memory.
            Clear(new Color32(0, 0, 0, 0));
            Apply();
        }

        /// <summary>Canvas width in pixels.</summary>
        public int Width { get; }

        /// <summary>Canvas height in pixels.</summary>
        public int Height { get; }

        /// <summary>The Unity texture wrapping the canvas content.</summary>
        public Texture2D Texture => _texture;

        /// <summary>Fill the whole canvas with one colour.</summary>
        /// <param name="colour">The colour to write (use alpha 0 for a clear pass).</param>
        public void Clear(Color32 colour)
        {
            for (var i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = colour;
            }
            _dirty = true;
        }

        /// <summary>Upload drawn pixels to the texture (call once per tick, after all drawing).</summary>
        public void Apply()
        {
            // Only a dirty canvas is uploaded. If the upload throws, _dirty stays true and the
            // next Apply tries again.
            if (_disposed || !_dirty || _texture == null)
            {
                return;
            }
            try
            {
                _texture.SetPixels32(_pixels);
                // The CPU copy stays readable so that later SetPixels32 calls keep working.
                _texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                _dirty = false;
            }
            catch (System.Exception exception)
            {
                ModLog.Warn("HUD texture upload failed: " + ModLog.Describe(exception));
            }
        }

        /// <summary>Write one pixel <paramref name="colour"/> at <paramref name="x"/>,<paramref name="y"/>.</summary>
        public void SetPixel(int x, int y, Color32 colour)
        {
            // Off-canvas writes are dropped silently, so shapes may overhang the edges.
            if (x < 0 || y < 0 || x >= Width || y >= Height)
            {
                return;
            }
            // Flip from top-left to the stored order. With Height 64, y = 0 goes to row 63, index
            // 63*Width + x.
            _pixels[(Height - 1 - y) * Width + x] = colour;
            _dirty = true;
        }

        /// <summary>Fill a rectangle <paramref name="colour"/> (origin top-left).</summary>
        public void FillRect(int x, int y, int width, int height, Color32 colour)
        {
            // The rectangle is clipped to the canvas. For example, x = -5 with width 10 covers
            // columns 0..4. A zero or negative size returns early.
            var x0 = Mathf.Max(0, x);
            var y0 = Mathf.Max(0, y);
            var x1 = Mathf.Min(Width, x + width);
            var y1 = Mathf.Min(Height, y + height);
            if (x1 <= x0 || y1 <= y0)
            {
                return;
            }
            for (var row = y0; row < y1; row++)
            {
                var offset = (Height - 1 - row) * Width;
                for (var column = x0; column < x1; column++)
                {
                    _pixels[offset + column] = colour;
                }
            }
            _dirty = true;
        }

        /// <summary>Outline a rectangle <paramref name="colour"/> (origin top-left).</summary>
        public void DrawRectOutline(int x, int y, int width, int height, int thickness, Color32 colour)
        {
            // The four strips overlap at the corners. A thickness of half the size or more fills
            // the rectangle solid.
            if (width <= 0 || height <= 0 || thickness <= 0)
            {
                return;
            }
            FillRect(x, y, width, thickness, colour);
            FillRect(x, y + height - thickness, width, thickness, colour);
            FillRect(x, y, thickness, height, colour);
            FillRect(x + width - thickness, y, thickness, height, colour);
        }

        /// <summary>Fill a circle <paramref name="colour"/>.</summary>
        /// <param name="centreX">Centre X in canvas pixels.</param>
        /// <param name="centreY">Centre Y in canvas pixels.</param>
        /// <param name="radius">Radius in canvas pixels.</param>
        /// <param name="colour">Fill colour.</param>
        public void FillCircle(int centreX, int centreY, int radius, Color32 colour)
        {
            if (radius <= 0)
            {
                return;
            }
            // Each row spans floor(sqrt(r² - dy²)) pixels on each side of the centre. With r = 6
            // and dy = 3, sqrt(27) gives 5, so the row is 11 pixels wide. The full diameter is 2r
            // + 1.
            var radiusSquared = radius * radius;
            for (var dy = -radius; dy <= radius; dy++)
            {
                var y = centreY + dy;
                if (y < 0 || y >= Height)
                {
                    continue;
                }
                var span = (int)Mathf.Sqrt(Mathf.Max(0, radiusSquared - (dy * dy)));
                for (var dx = -span; dx <= span; dx++)
                {
                    SetPixel(centreX + dx, y, colour);
                }
            }
        }

        /// <summary>Draw an oscillating audio visualizer (vertical equalizer bars).</summary>
        /// <param name="x">Left edge X.</param>
        /// <param name="y">Top edge Y (origin top-left).</param>
        /// <param name="width">Total visualizer width.</param>
        /// <param name="height">Total visualizer height.</param>
        /// <param name="barCount">Number of equalizer bars.</param>
        /// <param name="animTime">Animation time (drives the oscillation).</param>
        /// <param name="colour">Base bar colour.</param>
        /// <param name="active">Whether the recording is active (drives activity level).</param>
        public void DrawAudioVisualizer(int x, int y, int width, int height, int barCount, float animTime, Color32 colour, bool active)
        {
            if (width <= 0 || height <= 0 || barCount <= 0)
            {
                return;
            }

            // Bars sit on a (barWidth + 2) pitch, with barWidth never below 2. Width 60 with 10
            // bars gives 4-px bars every 6 px. Bars are clipped only to the canvas, not to width.
            var barWidth = System.Math.Max(2, width / barCount - 2);
            for (var i = 0; i < barCount; i++)
            {
                float level;
                if (active)
                {
                    // Three waves at different rates, each with its own per-bar phase, keep
                    // neighbouring bars from moving in step.
                    var a = Mathf.Sin((animTime * 10f) + (i * 1.7f));
                    var b = Mathf.Cos((animTime * 6f) - (i * 0.9f));
                    var c = Mathf.Sin((animTime * 14f) + (i * 2.3f));
                    level = Mathf.Clamp01(0.25f + ((Mathf.Abs(a * 0.45f) + Mathf.Abs(b * 0.35f) + Mathf.Abs(c * 0.2f)) * 0.5f));
                }
                else
                {
                    // While idle every bar sits flat at 15% of the height.
                    level = 0.15f;
                }

                // Bars grow upward from the bottom edge and are at least 2 px tall. Height 20 at
                // level 0.15 rounds to 3 px.
                var barHeight = Mathf.Clamp(Mathf.RoundToInt(height * level), 2, height);
                var barX = x + (i * (barWidth + 2));
                var barY = y + height - barHeight;
                var barColour = colour;
                // The warning tints keep the caller's alpha.
                if (active && level > 0.8f)
                {
                    barColour = new Color32(255, 100, 100, colour.a);
                }
                else if (active && level > 0.55f)
                {
                    barColour = new Color32(255, 200, 50, colour.a);
                }

                FillRect(barX, barY, barWidth, barHeight, barColour);
            }
        }

        /// <summary>Draw a progress bar (background + filled portion).</summary>
        /// <param name="x">Left edge X.</param>
        /// <param name="y">Top edge Y (origin top-left).</param>
        /// <param name="width">Total bar width.</param>
        /// <param name="height">Total bar height.</param>
        /// <param name="progress">Fill progress from 0.0 (empty) to 1.0 (full).</param>
        /// <param name="bg">Background colour.</param>
        /// <param name="fill">Fill colour.</param>
        /// <param name="glow">Bright edge / glow colour at the fill boundary.</param>
        public void DrawProgressBar(int x, int y, int width, int height, float progress, Color32 bg, Color32 fill, Color32 glow)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }

            FillRect(x, y, width, height, bg);
            // The outline uses the background colour at full alpha, so a translucent background
            // still gets a solid edge.
            DrawRectOutline(x, y, width, height, thickness: 1, new Color32(bg.r, bg.g, bg.b, 255));

            var clampedProgress = Mathf.Clamp01(progress);
            // The fill width is truncated: width 100 at progress 0.337 fills 33 px. The fill is
            // inset by 1 px inside the outline, hence the -2 on each size.
            var fillWidth = Mathf.Max(0, (int)(width * clampedProgress));
            if (fillWidth > 0)
            {
                FillRect(x + 1, y + 1, fillWidth - 2, height - 2, fill);

                // The 3-px glow strip is kept inside the bar. With x = 10, width 100 and a full
                // fill, the clamp of 108 gives 107, so the strip covers columns 107..109.
                var glowX = Mathf.Clamp(x + fillWidth - 2, x, x + width - 3);
                FillRect(glowX, y, 3, height, glow);
            }
        }

        /// <summary>Fill a thin line between two points (Bresenham, origin top-left).</summary>
        /// <param name="x0">Start X in canvas pixels.</param>
        /// <param name="y0">Start Y in canvas pixels (origin top-left).</param>
        /// <param name="x1">End X in canvas pixels.</param>
        /// <param name="y1">End Y in canvas pixels.</param>
        /// <param name="colour">Stroke colour.</param>
        /// <param name="thickness">Line thickness in pixels (≥1).</param>
        public void DrawLine(int x0, int y0, int x1, int y1, Color32 colour, int thickness = 1)
        {
            var dx = System.Math.Abs(x1 - x0);
            var dy = System.Math.Abs(y1 - y0);
            var sx = x0 < x1 ? 1 : -1;
            var sy = y0 < y1 ? 1 : -1;
            // sx and sy cover all octants, and err tracks how far the line is from the ideal path.
            // Both endpoints are drawn.
            var err = dx - dy;
            while (true)
            {
                if (thickness <= 1)
                {
                    SetPixel(x0, y0, colour);
                }
                else
                {
                    // Thick lines stamp squares centred on each point. With an even thickness the
                    // square reaches one pixel further left and up: thickness 4 covers -2..+1.
                    FillRect(x0 - (thickness / 2), y0 - (thickness / 2), thickness, thickness, colour);
                }

                // The test comes after plotting, so the end point is drawn and a zero-length line
                // still draws one stamp.
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }
                // Both tests can pass in one step, which makes a diagonal move.
                var e2 = 2 * err;
                if (e2 > -dy)
                {
                    err -= dy;
                    x0 += sx;
                }
                if (e2 < dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>Outline a circle in <paramref name="colour"/> (midpoint ring scan).</summary>
        /// <param name="centreX">Centre X in canvas pixels.</param>
        /// <param name="centreY">Centre Y in canvas pixels.</param>
        /// <param name="radius">Radius in canvas pixels.</param>
        /// <param name="thickness">Ring thickness in pixels (≥1).</param>
        /// <param name="colour">Stroke colour.</param>
        public void DrawCircleOutline(int centreX, int centreY, int radius, int thickness, Color32 colour)
        {
            if (radius <= 0 || thickness <= 0)
            {
                return;
            }
            var outerSquared = radius * radius;
            var inner = Mathf.Max(0, radius - thickness);
            // A pixel is drawn when it is inside the outer radius and outside the inner one.
            var innerSquared = inner * inner;
            for (var dy = -radius; dy <= radius; dy++)
            {
                var y = centreY + dy;
                if (y < 0 || y >= Height)
                {
                    continue;
                }
                var dySquared = dy * dy;
                var span = (int)Mathf.Sqrt(Mathf.Max(0, outerSquared - dySquared));
                // skip is the half-width of the inner hole on this row. -1 marks rows past the
                // hole, which are drawn across their full span. With r = 9 and thickness 2 the
                // inner radius is 7, so on dy = 0 the row draws dx -9..-7 and 7..9, three pixels
                // per side.
                var skip = dySquared < innerSquared ? (int)Mathf.Sqrt(innerSquared - dySquared) : -1;
                for (var dx = -span; dx <= span; dx++)
                {
                    if (skip < 0 || dx <= -skip || dx >= skip)
                    {
                        SetPixel(centreX + dx, y, colour);
                    }
                }
            }
        }

        /// <summary>Frame a region with corner brackets.</summary>
        /// <param name="x">Left edge X in canvas pixels.</param>
        /// <param name="y">Top edge Y in canvas pixels (origin top-left).</param>
        /// <param name="width">Bracket region width in pixels.</param>
        /// <param name="height">Bracket region height in pixels.</param>
        /// <param name="armLength">Each L arm's length, capped at a third of the region.</param>
        /// <param name="thickness">Bracket stroke thickness in pixels.</param>
        /// <param name="colour">Stroke colour.</param>
        public void DrawFramingCorners(int x,
                                       int y,
                                       int width,
                                       int height,
                                       int armLength,
                                       int thickness,
                                       Color32 colour)
        {
            if (width <= 0 || height <= 0 || armLength <= 0)
            {
                return;
            }
            // Arms are capped at a third of the region so opposite brackets never meet. Width 60
            // with armLength 30 gives 20. A thickness of 0 or less makes every FillRect a no-op.
            var arm = System.Math.Min(armLength, width / 3);
            var vertical = System.Math.Min(armLength, height / 3);
            // Top-left.
            FillRect(x, y, arm, thickness, colour);
            FillRect(x, y, thickness, vertical, colour);
            // Top-right.
            FillRect(x + width - arm, y, arm, thickness, colour);
            FillRect(x + width - thickness, y, thickness, vertical, colour);
            // Bottom-left.
            FillRect(x, y + height - thickness, arm, thickness, colour);
            FillRect(x, y + height - vertical, thickness, vertical, colour);
            // Bottom-right.
            FillRect(x + width - arm, y + height - thickness, arm, thickness, colour);
            FillRect(x + width - thickness, y + height - vertical, thickness, vertical, colour);
        }

        /// <summary>Draw centre crosshair lines with a gap.</summary>
        /// <param name="centreX">Centre X in canvas pixels.</param>
        /// <param name="centreY">Centre Y in canvas pixels.</param>
        /// <param name="size">Half-length of each crosshair line from the centre.</param>
        /// <param name="colour">Stroke colour.</param>
        public void DrawCrosshair(int centreX, int centreY, int size, Color32 colour)
        {
            if (size <= 0)
            {
                return;
            }
            // The arms stop 3 px from the centre, leaving pixels ±1 and ±2 empty around the single
            // centre dot.
            DrawLine(centreX - size, centreY, centreX - 3, centreY, colour, 1);
            DrawLine(centreX + 3, centreY, centreX + size, centreY, colour, 1);
            DrawLine(centreX, centreY - size, centreX, centreY - 3, colour, 1);
            DrawLine(centreX, centreY + 3, centreX, centreY + size, colour, 1);
            SetPixel(centreX, centreY, colour);
        }

        /// <summary>Draw text in the canvas's 5×7 block font (scalable).</summary>
        /// <param name="x">Left edge X in canvas pixels.</param>
        /// <param name="y">Top edge Y in canvas pixels (origin top-left).</param>
        /// <param name="text">Text to draw; drawing stops at the first line break.</param>
        /// <param name="colour">Text colour.</param>
        /// <param name="scale">Integer scale factor (≥1).</param>
        /// <returns>The x position just past the drawn text (left edge + width).</returns>
        public int DrawText(int x, int y, string text, Color32 colour, int scale = 1)
        {
            // Null or empty text returns x unchanged, so chained layout calls keep their cursor.
            if (string.IsNullOrEmpty(text) || scale <= 0)
            {
                return x;
            }
            var left = x;
            for (var index = 0; index < text.Length; index++)
            {
                var glyph = text[index];
                // Only the first line is drawn.
                if (glyph == '\n')
                {
                    break;
                }
                for (var column = 0; column < 5; column++)
                {
                    // Each glyph has 5 columns. Bit n of a column is row n counted from the top,
                    // and 7 rows are used.
                    var bits = BitmapFont.Column(glyph, column);
                    if (bits == 0)
                    {
                        continue;
                    }
                    for (var row = 0; row < 7; row++)
                    {
                        if ((bits & (1 << row)) != 0)
                        {
                            if (scale == 1)
                            {
                                SetPixel(left + column, y + row, colour);
                            }
                            else
                            {
                                FillRect(left + (column * scale), y + (row * scale), scale, scale, colour);
                            }
                        }
                    }
                }
                // Advancing 6 columns leaves one scaled column of spacing. "REC" at scale 2
                // advances 36 px, and the returned edge includes that trailing gap.
                left += 6 * scale;
            }
            return left;
        }

        /// <summary>Draw text right-aligned to a right edge (scalable, background-free).</summary>
        /// <param name="rightEdge">Right edge X in canvas pixels (the text ends here).</param>
        /// <param name="y">Top edge Y in canvas pixels (origin top-left).</param>
        /// <param name="text">Text to draw.</param>
        /// <param name="colour">Text colour.</param>
        /// <param name="scale">Integer scale factor (≥1).</param>
        public void DrawTextRight(int rightEdge, int y, string text, Color32 colour, int scale = 1)
        {
            // The text ends at rightEdge only while BitmapFont.MeasureWidth counts the same
            // advance that DrawText uses.
            var width = BitmapFont.MeasureWidth(text, scale);
            DrawText(rightEdge - width, y, text, colour, scale);
        }

        /// <summary>Destroy the wrapped texture (safe to call more than once).</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set first so repeated Dispose calls and any later Apply do nothing.
            // After this, Texture returns null.
            _disposed = true;
            if (_texture != null)
            {
                Object.Destroy(_texture);
                _texture = null;
            }
        }
    }
}
