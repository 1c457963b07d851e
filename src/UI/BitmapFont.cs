using BonelabCinematicCamera.Recording;

namespace BonelabCinematicCamera.UI
{
    /// <summary>The 5×7 block font of the HUD canvases, read by columns.</summary>
    /// <remarks>
    /// The glyphs are the ones the recorder burns into footage (<see cref="BakedLookProcessor"/>),
    /// so the viewfinder and the recorded overlays spell alike and the table exists once.
    /// </remarks>
    public static class BitmapFont
    {
        /// <summary>Glyph width in pixels; each character advances one more for the gap.</summary>
        private const int GlyphColumns = 5;
        private const int GlyphRows = 7;
        private const int Advance = GlyphColumns + 1;

        /// <summary>One column of a glyph: bit n is lit when row n (counted from the top) is set.</summary>
        /// <param name="character">The character; lower case draws as upper case, unknown ones are blank.</param>
        /// <param name="column">0 (left) to 4 (right).</param>
        public static int Column(char character, int column)
        {
            // The shared table is stored by rows with bit 4 as the leftmost column, so the
            // column is gathered one row at a time.
            int mask = 1 << (GlyphColumns - 1 - column);
            int bits = 0;
            for (int row = 0; row < GlyphRows; row++)
            {
                if ((BakedLookProcessor.GlyphRow(character, row) & mask) != 0)
                {
                    bits |= 1 << row;
                }
            }

            return bits;
        }

        /// <summary>The width <see cref="HudCanvas.DrawText"/> advances over the text's first line.</summary>
        /// <returns>6 × scale per character before the first line break, including the trailing gap; 0 for empty text.</returns>
        public static int MeasureWidth(string text, int scale)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int length = text.IndexOf('\n');
            if (length < 0)
            {
                length = text.Length;
            }

            return length * Advance * scale;
        }
    }
}
