/*
 * Applies one of several stylised looks to a raw YUV 4:2:0 frame in place, then stamps a matching
 * text overlay into its luma plane. Apply validates the buffer and derives a clamped strength, a
 * frame counter from the timestamp and a band count. It then pins the array and dispatches to one
 * processor per look. Each processor builds a 256-entry luma lookup table and walks luma rows in
 * parallel bands through ExecuteParallel, adding grain from the shared static NoiseTable at a
 * per-frame offset and, for some looks, a separable vignette; depending on the look, chroma is
 * then desaturated, smeared or replaced with a fixed tint. For every look except Cinema, an
 * overlay is drawn afterwards with a built-in 5×7 bitmap font through FillRect, clipped to the
 * visible area.
 */
using System;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Recording;

public static class BakedLookProcessor
{
    /// <summary>
    /// Side length of the square noise table. Because 512 is a power of two, `&amp; NoiseTableMask`
    /// wraps any offset into 0..511, including negative values produced by a wrapped cast.
    /// </summary>
    private const int NoiseTableSize = 512;
    private const int NoiseTableMask = NoiseTableSize - 1;

    /// <summary>
    /// Fills a 512×512 table from a fixed-seed xorshift sequence (shifts 13, 17, 5), so the grain
    /// pattern is the same on every run.
    /// </summary>
    private static sbyte[] BuildNoiseTable()
    {
        sbyte[] table = new sbyte[NoiseTableSize * NoiseTableSize];
        // The seed must be nonzero, because xorshift applied to a zero state stays zero forever.
        uint state = 0x853C49E6u;
        for (int i = 0; i < table.Length; i++)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // Takes the low six bits minus 32, giving -32..31: low bits 0 give -32 and 63 give 31.
            // The processors multiply this value by a scale and shift right by 5, so the grain
            // amplitude is roughly ±scale.
            table[i] = (sbyte)((state & 63) - 32);
        }
        return table;
    }

    /// <summary>
    /// Built once, when the class is first used, and afterwards only read, so all parallel bands
    /// share it.
    /// </summary>
    private static readonly sbyte[] NoiseTable = BuildNoiseTable();

    /// <summary>
    /// Works in place. frame must hold a luma plane of rowStride × sliceHeight bytes followed by
    /// the chroma data for layout; width and height are the visible area inside that plane.
    /// intensity is clamped to 0..2, and a bandCount of 0 or less means one band per processor. The
    /// timestamp drives both the grain animation and the drawn clocks.
    /// </summary>
    public static unsafe void Apply(byte[] frame, int width, int height, int rowStride, int sliceHeight, YuvLayout layout, BakedVisualLook look, float intensity, long timestampMicros, int bandCount = 0)
    {
        // None returns before any validation runs, so a null or undersized frame passes silently
        // for that look.
        if (look == BakedVisualLook.None)
        {
            return;
        }
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        // Rejects rows that would overlap (stride narrower than width) and slices shorter than the
        // visible height. Every failure reports the width parameter.
        if (width <= 0 || height <= 0 || rowStride < width || sliceHeight < height) throw new ArgumentOutOfRangeException(nameof(width));
        // The size check uses stride and slice height rather than width and height, because every
        // chroma pass below starts its data at rowStride × sliceHeight.
        if (frame.Length < ColorConverter.RequiredStridedBytes(rowStride, sliceHeight)) throw new ArgumentException("Frame is smaller than the declared YUV layout", nameof(frame));
        
        // A zero or negative intensity gives strength 0. That zeroes every grain scale but still
        // applies the strength-independent steps, such as level shifts, bars, tints and overlays.
        float strength = Clamp(intensity, 0.0f, 2.0f);
        // Counts 33,333 µs steps: 1,000,000 µs gives 30, and 16,666 µs gives 0. Non-positive
        // timestamps map to 0.
        long frameNumber = timestampMicros <= 0 ? 0 : timestampMicros / 33_333L;
        // Caps the band count at height / 2 so every band gets at least two rows, with a floor of
        // 1. For 1080 rows on 16 cores with bandCount 0 this gives 16 bands; a height of 1 gives a
        // single band.
        int bands = Math.Max(1, Math.Min(bandCount > 0 ? bandCount : Environment.ProcessorCount, height / 2));
        
        // Pins the array so the raw pointer stays valid while parallel bands write through it. The
        // overlay calls use the managed array directly and run inside the same block, after
        // processing.
        fixed (byte* bufferPtr = frame)
        {
            // Pixel effects always run before the overlay, so grain, curves and vignettes never
            // touch the drawn text. A look value that is not listed here does nothing beyond
            // validation.
            switch (look)
            {
                case BakedVisualLook.Bodycam:
                    ProcessBodycam(bufferPtr, width, height, rowStride, sliceHeight, layout, strength, frameNumber, bands);
                    DrawBodycamOsd(frame, width, height, rowStride, timestampMicros);
                    break;
                case BakedVisualLook.Vhs1998:
                    ProcessVhs(bufferPtr, width, height, rowStride, sliceHeight, layout, strength, frameNumber, bands);
                    DrawVhsOsd(frame, width, height, rowStride, timestampMicros, frameNumber);
                    break;
                case BakedVisualLook.Cctv:
                    ProcessCctv(bufferPtr, width, height, rowStride, sliceHeight, layout, strength, frameNumber, bands);
                    DrawCctvOsd(frame, width, height, rowStride, timestampMicros, frameNumber);
                    break;
                case BakedVisualLook.Cinema:
                    ProcessCinema(bufferPtr, width, height, rowStride, sliceHeight, layout, strength, frameNumber, bands);
                    break;
                case BakedVisualLook.NightOps:
                    ProcessNightOps(bufferPtr, width, height, rowStride, sliceHeight, layout, strength, frameNumber, bands);
                    DrawNightOpsOsd(frame, width, height, rowStride, timestampMicros, frameNumber);
                    break;
                case BakedVisualLook.FoundFootage:
                    ProcessFoundFootage(bufferPtr, width, height, rowStride, sliceHeight, layout, strength, frameNumber, bands);
                    DrawFoundFootageOsd(frame, width, height, rowStride, timestampMicros, frameNumber);
                    break;
            }
        }
    }

    /// <summary>
    /// VHS look. A band-parallel row pass optionally tears the bottom rows sideways, offsets odd
    /// rows by one pixel, and applies the tone curve, odd-row darkening and grain. Afterwards one
    /// pass shifts and smears the chroma to the right.
    /// </summary>
    private static unsafe void ProcessVhs(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, float strength, long frameNumber, int bands)
    {
        // Lifts black and compresses the range: input 16 maps to 22 and 235 maps to 227, so only
        // grain and level shifts can reach the extremes.
        byte* lumaLut = stackalloc byte[256];
        for (int sample = 0; sample < 256; sample++)
        {
            int vhsLuma = 22 + (int)((sample - 16) * 0.94f);
            lumaLut[sample] = ClampByte(vhsLuma);
        }
        
        // The tracking band covers the bottom eighteenth of the frame and at least 8 rows, which
        // is 60 rows at a height of 1080. Below a height of 8, trackingStart turns negative and
        // every row is treated as tracking.
        int trackingHeight = Math.Max(8, height / 18);
        int trackingStart = height - trackingHeight;
        // The frame counter moves the noise window by a different multiplier on each axis, so
        // consecutive frames get different grain. The mask keeps each offset in 0..511.
        int noiseShiftX = (int)(frameNumber * 47L) & NoiseTableMask;
        int noiseShiftY = (int)(frameNumber * 83L) & NoiseTableMask;
        // At strength 1 this gives 18, so table noise adds roughly -18..+17 to luma. Tracking rows
        // use 32 × strength instead.
        int noiseScale = (int)(18f * strength);
        // Flips between +1 and -1 each frame, so odd rows sample one pixel right on even frames
        // and one pixel left on odd frames, giving a flickering interlace comb.
        int combShift = ((frameNumber & 1L) == 0L) ? 1 : -1;

        // Each row touches only its own bytes, so bands never share writes and can run
        // concurrently.
        ExecuteParallel(bands, height, (startRow, endRow) =>
        {
            fixed (sbyte* noisePtr = NoiseTable)
            {
                // One scratch row per band call, reused for every row in the band. It holds the
                // torn row so the comb shift reads values from before this loop, not pixels it has
                // already written.
                byte* bufferCopy = stackalloc byte[width];
                for (int row = startRow; row < endRow; row++)
                {
                    byte* line = frame + row * stride;
                    int noiseRowOffset = ((row + noiseShiftY) & NoiseTableMask) * NoiseTableSize;
                    // Odd rows drop 3 levels to suggest scan lines.
                    int levelShift = (row & 1) == 0 ? 0 : -3;
                    bool isOdd = (row & 1) == 1;
                    bool isTrackingArea = row >= trackingStart;
                    // Rows in the tracking band get heavier grain than the rest of the frame.
                    int localNoiseScale = isTrackingArea ? (int)(32f * strength) : noiseScale;

                    // Tracking angled distortion
                    if (isTrackingArea)
                    {
                        int rowIndex = row - trackingStart;
                        // The tear grows with depth into the band and swings with a sine of row
                        // and frame. For example, rowIndex 20 with a sine of 0.5 gives (int)(0.5 ×
                        // 20 × 1.6) = 16 pixels.
                        int trackingTear = (int)(Math.Sin(row * 0.55 + frameNumber * 0.85) * rowIndex * 1.6f);
                        if (trackingTear > 0 && trackingTear < width)
                        {
                            // A right shift copies from the right end leftwards, so each source
                            // pixel is read before it is overwritten. The vacated left columns
                            // become 16, video black.
                            for (int col = width - 1; col >= trackingTear; col--)
                            {
                                line[col] = line[col - trackingTear];
                            }
                            for (int col = 0; col < trackingTear; col++)
                            {
                                line[col] = 16; 
                            }
                        }
                        else if (trackingTear < 0 && -trackingTear < width)
                        {
                            // A left shift copies in ascending order for the same reason and
                            // blacks the right edge. A tear of 0, or one whose size reaches width,
                            // leaves the row as it is.
                            int shift = -trackingTear;
                            for (int col = 0; col < width - shift; col++)
                            {
                                line[col] = line[col + shift];
                            }
                            for (int col = width - shift; col < width; col++)
                            {
                                line[col] = 16;
                            }
                        }
                    }
                    
                    // Cache the distorted pixels to blend with the interlaced row
                    for (int col = 0; col < width; col++)
                    {
                        bufferCopy[col] = line[col];
                    }

                    // The comb source is clamped at the row ends, so the first or last column
                    // repeats instead of reading outside the row.
                    for (int col = 0; col < width; col++)
                    {
                        int sourceCol = col + (isOdd ? combShift : 0);
                        if (sourceCol < 0) sourceCol = 0;
                        else if (sourceCol >= width) sourceCol = width - 1;
                        
                        // noiseRowOffset picks one 512-entry row of the table, and the masked
                        // column picks the entry inside it, so grain repeats every 512 pixels
                        // across.
                        sbyte noise = noisePtr[noiseRowOffset + ((col + noiseShiftX) & NoiseTableMask)];
                        // The result is the LUT value plus the level shift plus the scaled noise,
                        // then clamped. For example, input 128 maps to 127; on an odd row with
                        // noise 16 and scale 18 it becomes 127 - 3 + 9 = 133.
                        int luma = lumaLut[bufferCopy[sourceCol]] + levelShift + ((noise * localNoiseScale) >> 5);
                        line[col] = ClampByte(luma);
                    }
                }
            }
        });
        
        // VHS blurry wide chroma bleed scaled to strength
        int chromaSamples = Math.Max(2, (int)Math.Round(4.5f * strength));
        // Strength 1 gives Math.Round(4.5) = 4, because midpoints round to even; strength 2 gives
        // 9. The floor of 2 keeps some bleed even at strength 0.
        ShiftAndBleedChroma(frame, width, height, stride, sliceHeight, layout, chromaSamples);
    }

    /// <summary>
    /// Draws the VHS overlay: a play label built glyph by glyph, a tape-mode label, a channel
    /// label, a fixed date line and a running timecode. All of it is near-white text over dark
    /// shadows.
    /// </summary>
    private static void DrawVhsOsd(byte[] frame, int width, int height, int stride, long timestampMicros, long frameNumber)
    {
        // Scale grows one step per 360 rows: any height under 720 gives 1, 720 gives 2 and 1080
        // gives 3. The margin is 16 pixels per scale step.
        int scale = Math.Max(1, height / 360);
        int margin = 16 * scale;

        // PLAY >
        DrawCharWithShadow(frame, width, height, stride, margin, margin, 'P', scale, 235, 16);
        // Each glyph advances 6 × scale. Placing the final glyph at 28 × scale instead of 24 ×
        // scale leaves a wider gap before it.
        DrawCharWithShadow(frame, width, height, stride, margin + 6 * scale, margin, 'L', scale, 235, 16);
        DrawCharWithShadow(frame, width, height, stride, margin + 12 * scale, margin, 'A', scale, 235, 16);
        DrawCharWithShadow(frame, width, height, stride, margin + 18 * scale, margin, 'Y', scale, 235, 16);
        DrawCharWithShadow(frame, width, height, stride, margin + 28 * scale, margin, '>', scale, 235, 16);

        // SP tape speed mode
        DrawTextWithShadow(frame, width, height, stride, margin, margin + 10 * scale, "SP", scale, 220, 16);

        // STEREO
        DrawTextWithShadow(frame, width, height, stride, width - margin - 36 * scale, margin, "STEREO", scale, 225, 16);

        // Date label
        DrawTextWithShadow(frame, width, height, stride, margin, height - margin - 18 * scale, "OCT. 24 1998", scale, 225, 16);

        // Timecode HH:MM:SS with blinking colons
        bool showColon = (frameNumber % 30) < 20;
        // The colons show for 20 of every 30 frame counts. In the hidden state a space is passed,
        // which has no glyph, so nothing is drawn.
        DrawVhsTimecode(frame, width, height, stride, margin, height - margin - 8 * scale, timestampMicros, scale, showColon);
    }

    /// <summary>
    /// Found-footage look. Luma gets a brightness that drifts over time, an interlace comb, brief
    /// sync glitches, a two-pixel horizontal blur, grain that is heavier in shadows, and a
    /// vignette. Chroma is then smeared and desaturated to 80%.
    /// </summary>
    private static unsafe void ProcessFoundFootage(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, float strength, long frameNumber, int bands)
    {
        // Two sines at different rates make brightness wander. At strength 1 the shift stays
        // within ±8 levels, and the whole LUT moves with it each frame.
        int brightnessShift = (int)((Math.Sin(frameNumber * 0.07) * 5.0 + Math.Sin(frameNumber * 0.19) * 3.0) * strength);
        byte* lumaLut = stackalloc byte[256];
        for (int sample = 0; sample < 256; sample++)
        {
            float normalized = sample / 255.0f;
            float compressed = 0.075f + normalized * 0.86f;
            // Compresses 0..255 into about 19..238 before the brightness shift, and the +0.5
            // rounds to the nearest level. For example, 0 becomes (int)(19.125 + 0.5) = 19.
            lumaLut[sample] = ClampByte((int)(compressed * 255.0f + brightnessShift + 0.5f));
        }

        int noiseShiftX = (int)(frameNumber * 109L) & NoiseTableMask;
        int noiseShiftY = (int)(frameNumber * 197L) & NoiseTableMask;
        int noiseScale = (int)(13f * strength);
        int combShift = ((frameNumber & 1L) == 0L) ? 1 : -1;

        // A sync glitch is active for 3 frame counts out of every 210.
        bool hasSyncGlitch = (frameNumber % 210) < 3;
        // The glitch start row moves with the frame counter. The modulus keeps the 7-row glitch
        // inside the frame, and Max keeps the divisor positive for heights of 10 or less.
        int glitchY = (int)((frameNumber * 43L) % Math.Max(1, height - 10));

        // Per-column and per-row vignette gains in 1/256 units, computed once and read by every
        // band. The stack memory lives until this method returns, which happens only after
        // ExecuteParallel has finished all bands.
        int* vigX = stackalloc int[width];
        int* vigY = stackalloc int[height];
        BuildVignette1D(vigX, width, 0.16f, 0.72f);
        BuildVignette1D(vigY, height, 0.16f, 0.72f);

        ExecuteParallel(bands, height, (startRow, endRow) =>
        {
            fixed (sbyte* noisePtr = NoiseTable)
            {
                // Holds the unmodified row, because the shifted and averaged reads below would
                // otherwise pick up pixels already written in this row.
                byte* lineCopy = stackalloc byte[width];
                for (int row = startRow; row < endRow; row++)
                {
                    byte* line = frame + row * stride;
                    int noiseRowOffset = ((row + noiseShiftY) & NoiseTableMask) * NoiseTableSize;
                    int rowVig = vigY[row];
                    bool isOdd = (row & 1) == 1;

                    // Glitch rows glitchY through glitchY + 6 read from further right, so their
                    // content moves left by width / 22 pixels, capped at 20, and is brightened by
                    // 22. At a width of 1920 the shift is 20.
                    bool isGlitchActive = hasSyncGlitch && row >= glitchY && row <= glitchY + 6;
                    int glitchShift = isGlitchActive ? Math.Min(width / 22, 20) : 0;
                    int glitchLevel = isGlitchActive ? 22 : 0;

                    for (int col = 0; col < width; col++)
                    {
                        lineCopy[col] = line[col];
                    }

                    for (int col = 0; col < width; col++)
                    {
                        // The comb and glitch offsets add together before clamping to the row.
                        int sourceCol = col + (isOdd ? combShift : 0) + glitchShift;
                        if (sourceCol < 0) sourceCol = 0;
                        else if (sourceCol >= width) sourceCol = width - 1;

                        // Averages each sample with its right neighbour for a light horizontal
                        // blur. The last column averages with itself.
                        int nextCol = sourceCol + 1;
                        if (nextCol >= width) nextCol = width - 1;
                        int blendedLuma = (lineCopy[sourceCol] + lineCopy[nextCol]) >> 1;

                        // Adds extra grain in the shadows: luma 0 adds 15 to the scale, 92 adds 3,
                        // and anything from 100 up adds a flat 2.
                        int boostScale = blendedLuma < 100 ? (120 - blendedLuma) >> 3 : 2;
                        sbyte noise = noisePtr[noiseRowOffset + ((col + noiseShiftX) & NoiseTableMask)];
                        // The LUT is indexed with the blurred value, so the tone curve applies
                        // after the blur.
                        int luma = lumaLut[blendedLuma] + glitchLevel + ((noise * (noiseScale + boostScale)) >> 5);
                        
                        // Combines the row and column gains back into 1/256 units. The centre
                        // gives 256 × 256 >> 8 = 256 (no change); a corner gives 184 × 184 >> 8 =
                        // 132, so luma 200 there becomes 103.
                        int vignetteProduct = (rowVig * vigX[col]) >> 8;
                        line[col] = ClampByte((luma * vignetteProduct) >> 8);
                    }
                }
            }
        });

        // Strength 1 gives 5 chroma samples, with a minimum of 3.
        int chromaSamples = Math.Max(3, (int)Math.Round(5.0f * strength));
        ShiftAndBleedChroma(frame, width, height, stride, sliceHeight, layout, chromaSamples);

        // Reduce saturation by 20%
        FastDesaturate(frame, width, height, stride, sliceHeight, layout, 0.80f, bands);
    }

    /// <summary>
    /// Places a two-line time and date block near the lower left. Scale here depends on both
    /// dimensions and is at least 2. At 1920×1080 the scale is 9, x is 137, and y is 1080 - 108 -
    /// 162 = 810.
    /// </summary>
    private static void DrawFoundFootageOsd(byte[] frame, int width, int height, int stride, long timestampMicros, long frameNumber)
    {
        int scale = Math.Max(2, Math.Min(width / 200, height / 110));
        int x = width / 14;
        int textHeight = 9 * scale;
        int y = height - height / 10 - textHeight * 2;
        DrawCamcorderTimestamp(frame, width, height, stride, x, y, timestampMicros, scale);
    }

    /// <summary>
    /// Bodycam look: a contrast curve that steepens with strength, light grain and a vignette.
    /// Chroma is left untouched.
    /// </summary>
    private static unsafe void ProcessBodycam(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, float strength, long frameNumber, int bands)
    {
        byte* lumaLut = stackalloc byte[256];
        for (int sample = 0; sample < 256; sample++)
        {
            // Gain around mid-grey is 1.04 + 0.08 × strength, minus 2. At strength 1, input 128
            // becomes 126 and input 200 becomes (int)(72 × 1.12 + 128) - 2 = 206.
            int bodycamLuma = (int)((sample - 128) * (1.04f + 0.08f * strength) + 128f) - 2;
            lumaLut[sample] = ClampByte(bodycamLuma);
        }

        int noiseShiftX = (int)(frameNumber * 71L) & NoiseTableMask;
        int noiseShiftY = (int)(frameNumber * 137L) & NoiseTableMask;
        int noiseScale = (int)(8f * strength);

        int* vigX = stackalloc int[width];
        int* vigY = stackalloc int[height];
        // The vignette falls to 0.82 at each edge and ramps back to full gain over the outer 15%
        // of each side.
        BuildVignette1D(vigX, width, 0.15f, 0.82f);
        BuildVignette1D(vigY, height, 0.15f, 0.82f);

        ExecuteParallel(bands, height, (startRow, endRow) =>
        {
            fixed (sbyte* noisePtr = NoiseTable)
            {
                for (int row = startRow; row < endRow; row++)
                {
                    byte* line = frame + row * stride;
                    int noiseRowOffset = ((row + noiseShiftY) & NoiseTableMask) * NoiseTableSize;
                    int rowVig = vigY[row];

                    for (int col = 0; col < width; col++)
                    {
                        sbyte noise = noisePtr[noiseRowOffset + ((col + noiseShiftX) & NoiseTableMask)];
                        // At strength 1 the scale is 8, so grain stays within about ±8 levels.
                        int luma = lumaLut[line[col]] + ((noise * noiseScale) >> 5);
                        
                        int vignetteProduct = (rowVig * vigX[col]) >> 8;
                        // The vignette is applied after the grain, so the grain fades toward the
                        // edges as well.
                        line[col] = ClampByte((luma * vignetteProduct) >> 8);
                    }
                }
            }
        });
    }



    /// <summary>
    /// Bodycam overlay: recording labels at the top left, a device label with a time line below it
    /// at the top right, a status line at the bottom, and four corner marks. All of it is written
    /// to luma only.
    /// </summary>
    private static void DrawBodycamOsd(byte[] frame, int width, int height, int stride, long timestampMicros)
    {
        int scale = Math.Max(1, height / 360);
        int margin = 12 * scale;

        DrawTextWithShadow(frame, width, height, stride, margin, margin, "[@ REC]", scale, 240, 16);
        DrawTextWithShadow(frame, width, height, stride, margin + 48 * scale, margin, "BUFFERED VIDEO", scale, 220, 16);

        DrawTextWithShadow(frame, width, height, stride, width - margin - 120 * scale, margin, "AXON BODY 3  X81294821", scale, 235, 16);
        // Sits 9 × scale below the first line: the glyph height of 7 plus a gap of 2.
        DrawIsoTimestamp(frame, width, height, stride, width - margin - 120 * scale, margin + 9 * scale, timestampMicros, scale);
        DrawTextWithShadow(frame, width, height, stride, margin, height - margin - 7 * scale, "OFFICER #4402  [MIC ON]", scale, 225, 16);
        // The corner marks are drawn last, at luma 205, over any text they overlap.
        DrawCornerGuides(frame, width, height, stride, 205);
    }

    /// <summary>
    /// CCTV look: a fixed contrast curve that does not depend on strength, darker odd rows, grain,
    /// and chroma cut to 5%, which leaves the picture nearly grey.
    /// </summary>
    private static unsafe void ProcessCctv(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, float strength, long frameNumber, int bands)
    {
        byte* lumaLut = stackalloc byte[256];
        for (int sample = 0; sample < 256; sample++)
        {
            // Gain 1.12 around 128, minus 5. Input 16 gives (int)(2.56) - 5 = -3, which clamps to
            // 0.
            int cctvLuma = (int)((sample - 128) * 1.12f + 128f) - 5;
            lumaLut[sample] = ClampByte(cctvLuma);
        }

        int noiseShiftX = (int)(frameNumber * 53L) & NoiseTableMask;
        int noiseShiftY = (int)(frameNumber * 97L) & NoiseTableMask;
        // At strength 1 the scale is 12, about ±12 levels of grain.
        int noiseScale = (int)(12f * strength);

        ExecuteParallel(bands, height, (startRow, endRow) =>
        {
            fixed (sbyte* noisePtr = NoiseTable)
            {
                for (int row = startRow; row < endRow; row++)
                {
                    byte* line = frame + row * stride;
                    int noiseRowOffset = ((row + noiseShiftY) & NoiseTableMask) * NoiseTableSize;
                    // Odd rows drop 6 levels, twice the VHS scan-line step.
                    int scanLevel = (row & 1) == 0 ? 0 : -6;

                    for (int col = 0; col < width; col++)
                    {
                        sbyte noise = noisePtr[noiseRowOffset + ((col + noiseShiftX) & NoiseTableMask)];
                        int luma = lumaLut[line[col]] + scanLevel + ((noise * noiseScale) >> 5);
                        line[col] = ClampByte(luma);
                    }
                }
            }
        });
        // satFixed becomes 12, so a chroma offset of 100 from neutral shrinks to 4.
        FastDesaturate(frame, width, height, stride, sliceHeight, layout, 0.05f, bands);
    }

    /// <summary>
    /// CCTV overlay: a camera label at the top left, a date and clock at the top right, a status
    /// line that alternates text, and corner marks.
    /// </summary>
    private static void DrawCctvOsd(byte[] frame, int width, int height, int stride, long timestampMicros, long frameNumber)
    {
        int scale = Math.Max(1, height / 360);
        int margin = 14 * scale;

        DrawTextWithShadow(frame, width, height, stride, margin, margin, "CAM 04 [SECURITY - CORRIDOR]", scale, 240, 16);
        // The 19 glyphs of date and clock span 114 × scale from this x, so they end about 5 ×
        // scale inside the 14 × scale right margin.
        DrawCctvTimecode(frame, width, height, stride, width - margin - 108 * scale, margin, timestampMicros, scale);

        // The motion label shows for 25 of every 40 frame counts and the monitoring label for the
        // other 15.
        bool motionFlash = (frameNumber % 40) < 25;
        DrawTextWithShadow(frame, width, height, stride, margin, height - margin - 7 * scale, motionFlash ? "REC 24FPS [MOTION DETECT]" : "REC 24FPS [MONITORING]", scale, 230, 16);

        DrawCornerGuides(frame, width, height, stride, 215);
    }

    /// <summary>
    /// Cinema look: blends an S-curve into luma according to strength, fills letterbox bars, adds
    /// light grain to the picture area only, then reduces saturation to 88%.
    /// </summary>
    private static unsafe void ProcessCinema(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, float strength, long frameNumber, int bands)
    {
        // The mix reaches the full S-curve at strength 4/3 and above; strength 1 gives 0.75.
        float contrastMix = Math.Min(1.0f, 0.75f * strength);

        byte* lumaLut = stackalloc byte[256];
        for (int sample = 0; sample < 256; sample++)
        {
            // Compute filmic smoothstep contrast
            float x = sample / 255.0f;
            // Smoothstep keeps 0, 0.5 and 1 fixed, darkens values below the middle and lifts
            // values above it.
            float s = x * x * (3f - 2f * x);
            
            // Linearly mix original with filmic S-curve based on strength
            int mixedLuma = (int)Math.Round((x + (s - x) * contrastMix) * 255.0f);
            lumaLut[sample] = ClampByte(mixedLuma);
        }

        int noiseShiftX = (int)(frameNumber * 61L) & NoiseTableMask;
        int noiseShiftY = (int)(frameNumber * 113L) & NoiseTableMask;
        int noiseScale = (int)(6f * strength);

        // Sizes the bars to show a 2.39:1 picture, with at least 8.5% of the height per bar. At
        // 1920×1080 this gives (1080 - 803) / 2 = 138 rows each, above the 91-row minimum; for
        // frames already wider than 2.39:1 the minimum applies.
        int letterboxRows = Math.Max(0, (height - (int)(width / 2.39f)) / 2);
        if (letterboxRows < (int)(height * 0.085f))
        {
            letterboxRows = (int)(height * 0.085f);
        }
        int cinemaBottom = height - letterboxRows;

        ExecuteParallel(bands, height, (startRow, endRow) =>
        {
            fixed (sbyte* noisePtr = NoiseTable)
            {
                for (int row = startRow; row < endRow; row++)
                {
                    byte* line = frame + row * stride;

                    // Bar rows are set to 16 and get no grain. Their chroma is only scaled by the
                    // later desaturation, not set to neutral.
                    if (row < letterboxRows || row >= cinemaBottom)
                    {
                        for (int col = 0; col < width; col++)
                        {
                            line[col] = 16; // Black bars
                        }
                        continue;
                    }

                    int noiseRowOffset = ((row + noiseShiftY) & NoiseTableMask) * NoiseTableSize;
                    for (int col = 0; col < width; col++)
                    {
                        sbyte noise = noisePtr[noiseRowOffset + ((col + noiseShiftX) & NoiseTableMask)];
                        int luma = lumaLut[line[col]] + ((noise * noiseScale) >> 5);
                        line[col] = ClampByte(luma);
                    }
                }
            }
        });
        FastDesaturate(frame, width, height, stride, sliceHeight, layout, 0.88f, bands);
    }

    /// <summary>
    /// Night-vision look: strong contrast with a brightness lift, heavy grain and a deep vignette,
    /// after which every chroma sample is replaced with one fixed value.
    /// </summary>
    private static unsafe void ProcessNightOps(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, float strength, long frameNumber, int bands)
    {
        byte* lumaLut = stackalloc byte[256];
        for (int sample = 0; sample < 256; sample++)
        {
            // Gain 1.32 around 128, plus 16. Input 128 becomes 144, inputs of 18 and below clip to
            // 0, and inputs of 213 and above clip to 255.
            int nightOpsLuma = (int)((sample - 128) * 1.32f + 128f) + 16;
            lumaLut[sample] = ClampByte(nightOpsLuma);
        }

        int noiseShiftX = (int)(frameNumber * 131L) & NoiseTableMask;
        int noiseShiftY = (int)(frameNumber * 179L) & NoiseTableMask;
        // At strength 1 the scale is 28, about ±28 levels of grain.
        int noiseScale = (int)(28f * strength);

        int* vigX = stackalloc int[width];
        int* vigY = stackalloc int[height];
        // The vignette covers 28% of each side and falls to 0.45 at the edges, the deepest falloff
        // of all the looks.
        BuildVignette1D(vigX, width, 0.28f, 0.45f);
        BuildVignette1D(vigY, height, 0.28f, 0.45f);

        ExecuteParallel(bands, height, (startRow, endRow) =>
        {
            fixed (sbyte* noisePtr = NoiseTable)
            {
                for (int row = startRow; row < endRow; row++)
                {
                    byte* line = frame + row * stride;
                    int noiseRowOffset = ((row + noiseShiftY) & NoiseTableMask) * NoiseTableSize;
                    int rowVig = vigY[row];

                    for (int col = 0; col < width; col++)
                    {
                        sbyte noise = noisePtr[noiseRowOffset + ((col + noiseShiftX) & NoiseTableMask)];
                        int luma = lumaLut[line[col]] + ((noise * noiseScale) >> 5);
                        
                        int vignetteProduct = (rowVig * vigX[col]) >> 8;
                        line[col] = ClampByte((luma * vignetteProduct) >> 8);
                    }
                }
            }
        });
        // Luma keeps all its detail, but the source colour is lost because every chroma byte is
        // overwritten.
        TintPhosphorGreen(frame, width, height, stride, sliceHeight, layout, bands);
    }

    /// <summary>
    /// Night-vision overlay: status text at the top left and top right, a bearing line at the
    /// bottom left, and a clock on the same baseline at the bottom right. No corner marks are
    /// drawn.
    /// </summary>
    private static void DrawNightOpsOsd(byte[] frame, int width, int height, int stride, long timestampMicros, long frameNumber)
    {
        int scale = Math.Max(1, height / 360);
        int margin = 14 * scale;

        DrawTextWithShadow(frame, width, height, stride, margin, margin, "NVG GEN3 [IR-ON]", scale, 235, 16);
        DrawTextWithShadow(frame, width, height, stride, width - margin - 126 * scale, margin, "GAIN: +18dB  BAT: 94%", scale, 225, 16);
        DrawTextWithShadow(frame, width, height, stride, margin, height - margin - 7 * scale, "BEARING: NW 315*", scale, 225, 16);
        DrawCctvTimecode(frame, width, height, stride, width - margin - 108 * scale, height - margin - 7 * scale, timestampMicros, scale);
    }

    /// <summary>
    /// Splits rows 0..height into contiguous bands and runs action on each one: inline when bands
    /// is 1 or less, otherwise through Parallel.For, which returns only after every band has
    /// finished. Callers pass either the luma height or the chroma row count.
    /// </summary>
    private static void ExecuteParallel(int bands, int height, Action<int, int> action)
    {
        if (bands <= 1)
        {
            action(0, height);
            return;
        }

        // Band size is ceil(height / bands) rounded up to an even number, so every band starts on
        // an even row and the bands together cover every row. For example, 1080 rows in 8 bands
        // gives 136 rows per band, with the last band clipped at 1080; bands that start past the
        // end return at once.
        int rowsPerBand = ((height + bands - 1) / bands + 1) & ~1; // Row-aligned to even rows
        System.Threading.Tasks.Parallel.For(0, bands, band =>
        {
            int startRow = band * rowsPerBand;
            if (startRow >= height) return;
            int endRow = Math.Min(height, startRow + rowsPerBand);
            action(startRow, endRow);
        });
    }

    /// <summary>
    /// Pulls both chroma channels toward neutral 128 by saturation, in 8.8 fixed point, for either
    /// planar I420 or interleaved layouts. Chroma starts at stride × sliceHeight, and each chroma
    /// sample covers two luma rows and two luma columns.
    /// </summary>
    private static unsafe void FastDesaturate(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, float saturation, int bands)
    {
        int chromaBase = stride * sliceHeight;
        int chromaRows = height >> 1;
        int chromaCols = width >> 1;
        // For example, 0.80 gives 204, so U 200 (offset 72) becomes 128 + 57 = 185.
        int satFixed = (int)(saturation * 256.0f);

        if (layout == YuvLayout.I420)
        {
            // The I420 U and V planes use half the luma stride and half the slice height, and V
            // starts right after the full U plane.
            int halfStride = stride >> 1;
            int chromaPlaneSize = halfStride * (sliceHeight >> 1);
            byte* uBase = frame + chromaBase;
            byte* vBase = frame + chromaBase + chromaPlaneSize;

            ExecuteParallel(bands, chromaRows, (startRow, endRow) =>
            {
                for (int chromaRow = startRow; chromaRow < endRow; chromaRow++)
                {
                    byte* uRow = uBase + chromaRow * halfStride;
                    byte* vRow = vBase + chromaRow * halfStride;

                    for (int chromaCol = 0; chromaCol < chromaCols; chromaCol++)
                    {
                        int u = uRow[chromaCol];
                        int v = vRow[chromaCol];
                        uRow[chromaCol] = ClampByte(128 + (((u - 128) * satFixed) >> 8));
                        vRow[chromaCol] = ClampByte(128 + (((v - 128) * satFixed) >> 8));
                    }
                }
            });
        }
        else
        {
            // Every layout other than I420 is treated as interleaved: one byte pair per chroma
            // sample, in rows of the luma stride, with V first for NV21 and U first otherwise.
            bool isNv21 = layout == YuvLayout.Nv21;
            int uOffset = isNv21 ? 1 : 0;
            int vOffset = isNv21 ? 0 : 1;

            ExecuteParallel(bands, chromaRows, (startRow, endRow) =>
            {
                for (int chromaRow = startRow; chromaRow < endRow; chromaRow++)
                {
                    byte* uvRow = frame + chromaBase + chromaRow * stride;
                    for (int chromaCol = 0; chromaCol < chromaCols; chromaCol++)
                    {
                        int offset = chromaCol * 2;
                        int u = uvRow[offset + uOffset];
                        int v = uvRow[offset + vOffset];
                        uvRow[offset + uOffset] = ClampByte(128 + (((u - 128) * satFixed) >> 8));
                        uvRow[offset + vOffset] = ClampByte(128 + (((v - 128) * satFixed) >> 8));
                    }
                }
            });
        }
    }

    /// <summary>
    /// Uses the same plane addressing as FastDesaturate but writes fixed U and V values instead of
    /// scaling the existing ones.
    /// </summary>
    private static unsafe void TintPhosphorGreen(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, int bands)
    {
        int chromaBase = stride * sliceHeight;
        int chromaRows = height >> 1;
        int chromaCols = width >> 1;

        if (layout == YuvLayout.I420)
        {
            int halfStride = stride >> 1;
            int chromaPlaneSize = halfStride * (sliceHeight >> 1);
            byte* uBase = frame + chromaBase;
            byte* vBase = frame + chromaBase + chromaPlaneSize;

            ExecuteParallel(bands, chromaRows, (startRow, endRow) =>
            {
                for (int chromaRow = startRow; chromaRow < endRow; chromaRow++)
                {
                    byte* uRow = uBase + chromaRow * halfStride;
                    byte* vRow = vBase + chromaRow * halfStride;

                    for (int chromaCol = 0; chromaCol < chromaCols; chromaCol++)
                    {
                        uRow[chromaCol] = 92;  // Strong dark greenish U
                        vRow[chromaCol] = 84;  // Strong dark greenish V
                    }
                }
            });
        }
        else
        {
            bool isNv21 = layout == YuvLayout.Nv21;
            int uOffset = isNv21 ? 1 : 0;
            int vOffset = isNv21 ? 0 : 1;

            ExecuteParallel(bands, chromaRows, (startRow, endRow) =>
            {
                for (int chromaRow = startRow; chromaRow < endRow; chromaRow++)
                {
                    byte* uvRow = frame + chromaBase + chromaRow * stride;
                    for (int chromaCol = 0; chromaCol < chromaCols; chromaCol++)
                    {
                        int offset = chromaCol * 2;
                        uvRow[offset + uOffset] = 92;
                        uvRow[offset + vOffset] = 84;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Moves chroma right by `samples` chroma samples and blends each output 3:1 with the sample
    /// just left of its source, smearing colour rightwards. It runs on one thread over all chroma
    /// rows.
    /// </summary>
    private static unsafe void ShiftAndBleedChroma(byte* frame, int width, int height, int stride, int sliceHeight, YuvLayout layout, int samples)
    {
        int chromaBase = stride * sliceHeight;
        int chromaRows = height >> 1;

        if (layout == YuvLayout.I420)
        {
            int chromaStride = stride >> 1;
            int chromaWidth = width >> 1;
            int chromaPlaneSize = chromaStride * (sliceHeight >> 1);
            // The I420 shift is capped at chromaWidth - 1 and is at least 1. A width of 1920 gives
            // 960 chroma columns, so a request of 4 samples shifts by 4.
            int chromaShift = Math.Min(samples, Math.Max(1, chromaWidth - 1));

            for (int plane = 0; plane < 2; plane++)
            {
                byte* row0 = frame + chromaBase + plane * chromaPlaneSize;
                for (int chromaRow = 0; chromaRow < chromaRows; chromaRow++)
                {
                    byte* line = row0 + chromaRow * chromaStride;
                    // Walks right to left so every read at a lower column still holds its
                    // unshifted value. The first chromaShift columns keep their original colour.
                    for (int chromaCol = chromaWidth - 1; chromaCol >= chromaShift; chromaCol--)
                    {
                        // RF bleed simulation (3 parts current sample, 1 part delayed sample)
                        int mixed = (line[chromaCol - chromaShift] * 3 + line[Math.Max(0, chromaCol - chromaShift - 1)]) >> 2;
                        line[chromaCol] = (byte)mixed;
                    }
                }
            }
        }
        else
        {
            // In the interleaved layout each sample is a U/V byte pair, so the shift is doubled
            // into bytes and forced even; an odd shift would mix U into V. For example, 4 samples
            // become 8 bytes.
            int chromaShift = Math.Min(samples * 2, Math.Max(2, width - 2));
            chromaShift &= ~1;
            for (int chromaRow = 0; chromaRow < chromaRows; chromaRow++)
            {
                byte* uvRow = frame + chromaBase + chromaRow * stride;
                // Starts at the last pair in the row and steps back one pair at a time. The
                // delayed read sits one more pair to the left, clamped at 0.
                for (int byteCol = width - 2; byteCol >= chromaShift; byteCol -= 2)
                {
                    int sourceCol = Math.Max(0, byteCol - chromaShift);
                    int sourceColNext = sourceCol + 1;
                    int delayedCol = Math.Max(0, byteCol - chromaShift - 2);
                    int delayedColNext = delayedCol + 1;
                    uvRow[byteCol] = (byte)((uvRow[sourceCol] * 3 + uvRow[delayedCol]) >> 2);
                    uvRow[byteCol + 1] = (byte)((uvRow[sourceColNext] * 3 + uvRow[delayedColNext]) >> 2);
                }
            }
        }
    }

    /// <summary>
    /// Fills lut with a fixed-point gain per position, where 256 means 1.0: minMultiplier at both
    /// ends, rising linearly to full gain over border entries, and flat across the middle. border
    /// is at least 1, so the divisions below never divide by zero. For length 1920 and a fraction
    /// of 0.15, border is 288; at i = 144 the fade is 0.5, the gain is 0.91, and the stored value
    /// is 232.
    /// </summary>
    private static unsafe void BuildVignette1D(int* lut, int length, float borderFraction, float minMultiplier)
    {
        int border = Math.Max(1, (int)(length * borderFraction));
        for (int i = 0; i < length; i++)
        {
            float fade;
            if (i < border)
            {
                fade = (float)i / border;
            }
            else if (i >= length - border)
            {
                // Mirrors the left ramp, so the last index has fade 0, the same as index 0.
                fade = (float)(length - 1 - i) / border;
            }
            else
            {
                fade = 1.0f;
            }

            float vignette = minMultiplier + (1.0f - minMultiplier) * fade;
            lut[i] = (int)(vignette * 256.0f);
        }
    }

    /// <summary>
    /// The shadow is drawn first, offset by one scale step down and right, and the text is drawn
    /// over it.
    /// </summary>
    private static void DrawTextWithShadow(byte[] frame, int width, int height, int stride, int x, int y, string text, int scale, byte textLuma, byte shadowLuma)
    {
        int shadowOffset = Math.Max(1, scale);
        DrawText(frame, width, height, stride, x + shadowOffset, y + shadowOffset, text, scale, shadowLuma);
        DrawText(frame, width, height, stride, x, y, text, scale, textLuma);
    }

    /// <summary>
    /// DrawChar advances x by ref, so this works on local copies and the caller's x is unchanged.
    /// Callers move their own cursor.
    /// </summary>
    private static void DrawCharWithShadow(byte[] frame, int width, int height, int stride, int x, int y, char character, int scale, byte textLuma, byte shadowLuma)
    {
        int shadowOffset = Math.Max(1, scale);
        int shadowX = x + shadowOffset;
        DrawChar(frame, width, height, stride, ref shadowX, y + shadowOffset, character, scale, shadowLuma);
        int textX = x;
        DrawChar(frame, width, height, stride, ref textX, y, character, scale, textLuma);
    }

    /// <summary>
    /// x is a by-value parameter, so advancing it inside the loop does not affect the caller.
    /// </summary>
    private static void DrawText(byte[] frame, int width, int height, int stride, int x, int y, string text, int scale, byte value)
    {
        for (int i = 0; i < text.Length; i++)
        {
            DrawChar(frame, width, height, stride, ref x, y, text[i], scale, value);
        }
    }

    /// <summary>
    /// Each of the 7 glyph rows is a 5-bit mask, with bit 4 as the left column. Every set bit
    /// becomes a scale × scale square, and the 6 × scale advance leaves one empty column between
    /// glyphs.
    /// </summary>
    private static void DrawChar(byte[] frame, int width, int height, int stride, ref int x, int y, char character, int scale, byte value)
    {
        for (int row = 0; row < 7; row++)
        {
            int bits = GlyphRow(character, row);
            for (int col = 0; col < 5; col++)
            {
                if ((bits & (1 << (4 - col))) != 0)
                {
                    FillRect(frame, width, height, stride, x + col * scale, y + row * scale, scale, scale, value);
                }
            }
        }
        x += 6 * scale;
    }

    /// <summary>
    /// Upper-cases first, so lower-case letters draw as capitals. Characters with no glyph,
    /// including space, return 0 and draw nothing; row must be 0..6.
    /// </summary>
    internal static int GlyphRow(char c, int row)
    {
        switch (char.ToUpperInvariant(c))
        {
            case '0': return G0[row];
            case '1': return G1[row];
            case '2': return G2[row];
            case '3': return G3[row];
            case '4': return G4[row];
            case '5': return G5[row];
            case '6': return G6[row];
            case '7': return G7[row];
            case '8': return G8[row];
            case '9': return G9[row];
            case 'A': return GA[row];
            case 'B': return GB[row];
            case 'C': return GC[row];
            case 'D': return GD[row];
            case 'E': return GE[row];
            case 'F': return GF[row];
            case 'G': return GG[row];
            case 'H': return GH[row];
            case 'I': return GI[row];
            case 'J': return GJ[row];
            case 'K': return GK[row];
            case 'L': return GL[row];
            case 'M': return GM[row];
            case 'N': return GN[row];
            case 'O': return GO[row];
            case 'P': return GP[row];
            case 'Q': return GQ[row];
            case 'R': return GR[row];
            case 'S': return GS[row];
            case 'T': return GT[row];
            case 'U': return GU[row];
            case 'V': return GV[row];
            case 'W': return GW[row];
            case 'X': return GX[row];
            case 'Y': return GY[row];
            case 'Z': return GZ[row];
            case ':': return GColon[row];
            case '-': return GDash[row];
            case '.': return GDot[row];
            case '[': return GBracketL[row];
            case ']': return GBracketR[row];
            case '/': return GSlash[row];
            case '+': return GPlus[row];
            case '%': return GPercent[row];
            case '>': return GPlay[row];
            case '@': return GCircle[row];
            case '#': return GBlock[row];
            case '_': return GEmptyBlock[row];
            case '*': return GDegree[row];
            default: return 0;
        }
    }

    /// <summary>
    /// Glyph tables of seven bytes each, one per row, of which DrawChar reads only the low five
    /// bits.
    /// </summary>
    private static readonly byte[] G0 = new byte[] { 14, 17, 19, 21, 25, 17, 14 };
    private static readonly byte[] G1 = new byte[] { 4, 12, 4, 4, 4, 4, 14 };
    private static readonly byte[] G2 = new byte[] { 14, 17, 1, 2, 4, 8, 31 };
    private static readonly byte[] G3 = new byte[] { 30, 1, 1, 14, 1, 1, 30 };
    private static readonly byte[] G4 = new byte[] { 2, 6, 10, 18, 31, 2, 2 };
    private static readonly byte[] G5 = new byte[] { 31, 16, 16, 30, 1, 1, 30 };
    private static readonly byte[] G6 = new byte[] { 14, 16, 16, 30, 17, 17, 14 };
    private static readonly byte[] G7 = new byte[] { 31, 1, 2, 4, 8, 8, 8 };
    private static readonly byte[] G8 = new byte[] { 14, 17, 17, 14, 17, 17, 14 };
    private static readonly byte[] G9 = new byte[] { 14, 17, 17, 15, 1, 1, 14 };
    private static readonly byte[] GA = new byte[] { 14, 17, 17, 31, 17, 17, 17 };
    private static readonly byte[] GB = new byte[] { 30, 17, 17, 30, 17, 17, 30 };
    private static readonly byte[] GC = new byte[] { 14, 17, 16, 16, 16, 17, 14 };
    private static readonly byte[] GD = new byte[] { 30, 17, 17, 17, 17, 17, 30 };
    private static readonly byte[] GE = new byte[] { 31, 16, 16, 30, 16, 16, 31 };
    private static readonly byte[] GF = new byte[] { 31, 16, 16, 30, 16, 16, 16 };
    private static readonly byte[] GG = new byte[] { 14, 17, 16, 23, 17, 17, 15 };
    private static readonly byte[] GH = new byte[] { 17, 17, 17, 31, 17, 17, 17 };
    private static readonly byte[] GI = new byte[] { 14, 4, 4, 4, 4, 4, 14 };
    private static readonly byte[] GJ = new byte[] { 1, 1, 1, 1, 1, 17, 14 };
    private static readonly byte[] GK = new byte[] { 17, 18, 20, 24, 20, 18, 17 };
    private static readonly byte[] GL = new byte[] { 16, 16, 16, 16, 16, 16, 31 };
    private static readonly byte[] GM = new byte[] { 17, 27, 21, 21, 17, 17, 17 };
    private static readonly byte[] GN = new byte[] { 17, 25, 21, 19, 17, 17, 17 };
    private static readonly byte[] GO = new byte[] { 14, 17, 17, 17, 17, 17, 14 };
    private static readonly byte[] GP = new byte[] { 30, 17, 17, 30, 16, 16, 16 };
    private static readonly byte[] GQ = new byte[] { 14, 17, 17, 17, 21, 18, 13 };
    private static readonly byte[] GR = new byte[] { 30, 17, 17, 30, 20, 18, 17 };
    private static readonly byte[] GS = new byte[] { 15, 16, 16, 14, 1, 1, 30 };
    private static readonly byte[] GT = new byte[] { 31, 4, 4, 4, 4, 4, 4 };
    private static readonly byte[] GU = new byte[] { 17, 17, 17, 17, 17, 17, 14 };
    private static readonly byte[] GV = new byte[] { 17, 17, 17, 17, 17, 10, 4 };
    private static readonly byte[] GW = new byte[] { 17, 17, 17, 21, 21, 27, 17 };
    private static readonly byte[] GX = new byte[] { 17, 17, 10, 4, 10, 17, 17 };
    private static readonly byte[] GY = new byte[] { 17, 17, 10, 4, 4, 4, 4 };
    private static readonly byte[] GZ = new byte[] { 31, 1, 2, 4, 8, 16, 31 };
    private static readonly byte[] GColon = new byte[] { 0, 4, 4, 0, 4, 4, 0 };
    private static readonly byte[] GDash = new byte[] { 0, 0, 0, 31, 0, 0, 0 };
    private static readonly byte[] GDot = new byte[] { 0, 0, 0, 0, 0, 6, 6 };
    private static readonly byte[] GBracketL = new byte[] { 14, 8, 8, 8, 8, 8, 14 };
    private static readonly byte[] GBracketR = new byte[] { 14, 2, 2, 2, 2, 2, 14 };
    private static readonly byte[] GSlash = new byte[] { 1, 2, 2, 4, 8, 8, 16 };
    private static readonly byte[] GPlus = new byte[] { 0, 4, 4, 31, 4, 4, 0 };
    private static readonly byte[] GPercent = new byte[] { 19, 19, 2, 4, 8, 25, 25 };
    private static readonly byte[] GPlay = new byte[] { 16, 24, 28, 30, 28, 24, 16 };
    private static readonly byte[] GCircle = new byte[] { 0, 14, 31, 31, 31, 14, 0 };
    private static readonly byte[] GBlock = new byte[] { 31, 31, 31, 31, 31, 31, 31 };
    private static readonly byte[] GEmptyBlock = new byte[] { 31, 17, 17, 17, 17, 17, 31 };
    private static readonly byte[] GHash = new byte[] { 10, 10, 31, 10, 31, 10, 10 };
    private static readonly byte[] GDegree = new byte[] { 14, 10, 14, 0, 0, 0, 0 };

    /// <summary>
    /// VHS clock: hours on a 12-hour face, with 0 shown as 12, then minutes and seconds. The
    /// three-character prefix puts the digits at 18 × scale.
    /// </summary>
    private static void DrawVhsTimecode(byte[] frame, int width, int height, int stride, int x, int y, long timestampMicros, int scale, bool showColon)
    {
        // Negative timestamps clamp to 0 seconds. For example, 3,725 s gives 1 h, 2 min and 5 s.
        long totalSeconds = Math.Max(0, timestampMicros / 1000000L);
        int h12 = (int)Math.Min(12L, (totalSeconds / 3600L) % 12L);
        if (h12 == 0) h12 = 12;
        int m = (int)((totalSeconds / 60L) % 60L);
        int s = (int)(totalSeconds % 60L);

        DrawTextWithShadow(frame, width, height, stride, x, y, "PM ", scale, 225, 16);
        int curX = x + 18 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, h12, scale, 225, 16);
        // A hidden colon still advances curX by 6 × scale below, so the digits after it do not
        // move.
        DrawCharWithShadow(frame, width, height, stride, curX, y, showColon ? ':' : ' ', scale, 225, 16);
        curX += 6 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, m, scale, 225, 16);
        DrawCharWithShadow(frame, width, height, stride, curX, y, showColon ? ':' : ' ', scale, 225, 16);
        curX += 6 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, s, scale, 225, 16);
    }

    /// <summary>
    /// 24-hour clock drawn after an 11-character date prefix, which is why the hours start at 66 ×
    /// scale.
    /// </summary>
    private static void DrawCctvTimecode(byte[] frame, int width, int height, int stride, int x, int y, long timestampMicros, int scale)
    {
        long totalSeconds = Math.Max(0, timestampMicros / 1000000L);
        int hh = (int)((totalSeconds / 3600L) % 24L);
        int mm = (int)((totalSeconds / 60L) % 60L);
        int ss = (int)(totalSeconds % 60L);

        DrawTextWithShadow(frame, width, height, stride, x, y, "2026/08/20 ", scale, 235, 16);
        int curX = x + 66 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, hh, scale, 235, 16);
        DrawCharWithShadow(frame, width, height, stride, curX, y, ':', scale, 235, 16);
        curX += 6 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, mm, scale, 235, 16);
        DrawCharWithShadow(frame, width, height, stride, curX, y, ':', scale, 235, 16);
        curX += 6 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, ss, scale, 235, 16);
    }

    /// <summary>
    /// Same layout as DrawCctvTimecode, using an 11-character prefix with its own separators and a
    /// trailing Z after the seconds.
    /// </summary>
    private static void DrawIsoTimestamp(byte[] frame, int width, int height, int stride, int x, int y, long timestampMicros, int scale)
    {
        long totalSeconds = Math.Max(0, timestampMicros / 1000000L);
        int hh = (int)((totalSeconds / 3600L) % 24L);
        int mm = (int)((totalSeconds / 60L) % 60L);
        int ss = (int)(totalSeconds % 60L);

        DrawTextWithShadow(frame, width, height, stride, x, y, "2026-08-20T", scale, 230, 16);
        int curX = x + 66 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, hh, scale, 230, 16);
        DrawCharWithShadow(frame, width, height, stride, curX, y, ':', scale, 230, 16);
        curX += 6 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, mm, scale, 230, 16);
        DrawCharWithShadow(frame, width, height, stride, curX, y, ':', scale, 230, 16);
        curX += 6 * scale;
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, ss, scale, 230, 16);
        DrawCharWithShadow(frame, width, height, stride, curX, y, 'Z', scale, 230, 16);
    }

    /// <summary>
    /// Draws AM or PM, a 12-hour hour without a leading zero, and minutes, over a fixed second
    /// line; seconds are not shown. For example, 13:05 draws "PM", then "1", ":", "05".
    /// </summary>
    private static void DrawCamcorderTimestamp(byte[] frame, int width, int height, int stride, int x, int y, long timestampMicros, int scale)
    {
        long totalSeconds = Math.Max(0, timestampMicros / 1000000L);
        int h = (int)((totalSeconds / 3600L) % 24L);
        int m = (int)((totalSeconds / 60L) % 60L);
        bool pm = h >= 12;
        int hour12 = h % 12;
        if (hour12 == 0) hour12 = 12;

        int curX = x;
        // Draw "AM" or "PM"
        DrawTextWithShadow(frame, width, height, stride, curX, y, pm ? "PM" : "AM", scale, 242, 16);
        // Advances 24 × scale, four cells for a two-letter label, which leaves two empty cells
        // before the hour.
        curX += 24 * scale;

        // Draw hh
        if (hour12 >= 10)
        {
            DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, hour12, scale, 242, 16);
        }
        else
        {
            DrawCharWithShadow(frame, width, height, stride, curX, y, (char)('0' + hour12), scale, 242, 16);
            curX += 6 * scale;
        }

        // Draw colon
        DrawCharWithShadow(frame, width, height, stride, curX, y, ':', scale, 242, 16);
        curX += 6 * scale;

        // Draw mm
        DrawTwoDigitsWithShadow(frame, width, height, stride, ref curX, y, m, scale, 242, 16);

        // Second line: "MAY.01 1988"
        DrawTextWithShadow(frame, width, height, stride, x, y + 9 * scale, "MAY.01 1988", scale, 242, 16);
    }

    /// <summary>
    /// Draws the last two decimal digits and advances the cursor by two cells. Every caller passes
    /// 0..99, so no digits are dropped.
    /// </summary>
    private static void DrawTwoDigitsWithShadow(byte[] frame, int width, int height, int stride, ref int x, int y, int number, int scale, byte textLuma, byte shadowLuma)
    {
        DrawCharWithShadow(frame, width, height, stride, x, y, (char)('0' + ((number / 10) % 10)), scale, textLuma, shadowLuma);
        x += 6 * scale;
        DrawCharWithShadow(frame, width, height, stride, x, y, (char)('0' + (number % 10)), scale, textLuma, shadowLuma);
        x += 6 * scale;
    }

    /// <summary>
    /// Draws four L-shaped marks, inset by 1/20 of each dimension (at least 10 pixels), with arms
    /// of 1/18 of the shorter side (at least 8). At 1920×1080 the insets are 96 and 54, the arm is
    /// 60 and the thickness is 3.
    /// </summary>
    private static void DrawCornerGuides(byte[] frame, int width, int height, int stride, byte value)
    {
        int inset = Math.Max(10, width / 20);
        int insetY = Math.Max(10, height / 20);
        int arm = Math.Max(8, Math.Min(width, height) / 18);
        int thickness = Math.Max(1, height / 360);
        DrawCorner(frame, width, height, stride, inset, insetY, arm, thickness, 1, 1, value);
        DrawCorner(frame, width, height, stride, width - inset, insetY, arm, thickness, -1, 1, value);
        DrawCorner(frame, width, height, stride, inset, height - insetY, arm, thickness, 1, -1, value);
        DrawCorner(frame, width, height, stride, width - inset, height - insetY, arm, thickness, -1, -1, value);
    }

    /// <summary>
    /// horizontal and vertical are ±1 directions that pick which way each arm extends from the
    /// point. Each arm's thickness is centred on the point.
    /// </summary>
    private static void DrawCorner(byte[] frame, int width, int height, int stride, int x, int y, int arm, int thickness, int horizontal, int vertical, byte value)
    {
        FillRect(frame, width, height, stride, horizontal > 0 ? x : x - arm, y - thickness / 2, arm, thickness, value);
        FillRect(frame, width, height, stride, x - thickness / 2, vertical > 0 ? y : y - arm, thickness, arm, value);
    }

    /// <summary>
    /// Clips the rectangle to the visible area and writes only luma bytes at row × stride + col. A
    /// rectangle fully outside the frame, or with a non-positive size, writes nothing.
    /// </summary>
    private static void FillRect(byte[] frame, int width, int height, int stride, int x, int y, int rectWidth, int rectHeight, byte value)
    {
        int left = Math.Max(0, x);
        int top = Math.Max(0, y);
        int right = Math.Min(width, x + rectWidth);
        int bottom = Math.Min(height, y + rectHeight);
        for (int row = top; row < bottom; row++)
        {
            int rowOffset = row * stride;
            for (int col = left; col < right; col++)
            {
                frame[rowOffset + col] = value;
            }
        }
    }

    private static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    /// <summary>
    /// Saturates instead of wrapping, so -3 becomes 0 and 256 becomes 255. Every computed luma or
    /// chroma value passes through this before being stored.
    /// </summary>
    private static byte ClampByte(int value) => value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value;
}
