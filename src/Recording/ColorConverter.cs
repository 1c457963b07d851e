using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Packs rendered RGBA frames into the YUV 4:2:0 layouts the platform encoders accept.
    ///
    /// Conversion uses BT.601 limited-range coefficients, and the same layouts and coefficients are
    /// used for preview decoding.
    ///
    /// This is plain static integer arithmetic with no platform references, which is what keeps it
    /// testable straight on a desktop build of the runtime rather than only on the device.
    /// </summary>
    public static class ColorConverter
    {
        // Fixed-point BT.601 limited-range factors, 16 fractional bits, ordered R,G,B.
        // The offsets below carry only the pedestal; the final shift truncates.
        private const int YR = 16843;
        /// <summary>
        /// Each row of factors is the BT.601 weight times 65536, so the three luma factors sum to
        /// 56296, about 0.859, which is 219/255.
        /// </summary>
        private const int YG = 33030;
        private const int YB = 6423;
        /// <summary>
        /// The U factors and the V factors each sum to zero, so any grey pixel gives chroma of
        /// exactly 128.
        /// </summary>
        private const int UR = -9714;
        private const int UG = -19070;
        private const int UB = 28784;
        private const int VR = 28784;
        private const int VG = -24103;
        private const int VB = -4681;

        private const int Shift = 16;
        private const int YOffset   = 16 * 65536;    // limited-range luma pedestal 16
        private const int COffset   = 128 * 65536;   // chroma 128

        // Inverse factors for preview: limited-range YUV back to RGB, 16 fractional bits.
        private const int InvY  = 76284;    // 255/219
        private const int InvRV = 104595;   // 1.402 * 255/224
        private const int InvGU = 25690;    // 0.344 * 255/224
        private const int InvGV = 53281;    // 0.714 * 255/224
        private const int InvBU = 132186;   // 1.772 * 255/224

        /// <summary>
        /// A tightly packed 4:2:0 frame, for example 1920x1080 gives 2,073,600 luma bytes plus half
        /// that again for chroma, 3,110,400 in all.
        /// </summary>
        public static int RequiredYuvBytes(int width, int height) => width * height * 3 / 2;

        /// <summary>Bytes a frame occupies with a padded stride and slice height (0 slice = frame height).</summary>
        public static int RequiredStridedBytes(int rowStride, int sliceHeight) => rowStride * sliceHeight * 3 / 2;

        /// <summary>
        /// The real size of the pixels a call to <see cref="ConvertRgbaToYuv420"/> using the same
        /// geometry writes into its destination: planes padded out to the stride, with the last chroma
        /// row ending at the frame's width rather than at the full stride.
        /// <see cref="RequiredStridedBytes"/> is the conventional `3/2 x stride x slice` size the encoder
        /// buffer is accepted at.
        /// </summary>
        public static int WrittenStridedBytes(int width, int height, int rowStride, int sliceHeight, YuvLayout layout)
        {
            // Stride and slice are raised to the frame size first, matching how the parallel
            // conversion treats them.
            if (rowStride < width) rowStride = width;
            if (sliceHeight < height) sliceHeight = height;

            int luma = rowStride * sliceHeight;
            int chromaRows = height >> 1;
            // A frame under two rows tall has no chroma rows, so only the luma plane counts.
            if (chromaRows <= 0) return luma;

            if (layout == YuvLayout.I420)
            {
                // The first chroma plane is counted whole because the second one starts after its
                // full padded size.
                int planeBase = (rowStride >> 1) * (sliceHeight >> 1);
                // Each of the two planes ends on the last row's full pixels, not the whole stride.
                return luma + planeBase + (chromaRows - 1) * (rowStride >> 1) + (width >> 1);
            }

            // Example for NV12 at 1920x1080 with stride 2048 and slice 1088: 2,228,224 + 539 x
            // 2048 + 1920 = 3,334,016, while RequiredStridedBytes gives 3,342,336.
            return luma + (chromaRows - 1) * rowStride + width;
        }

        // ------------------------------------------------------------ colour helpers

        public static int RequiredRgbaBytes(int width, int height) => width * height * 4;

        /// <summary>
        /// Convenience wrapper: convert with a tight stride and no slice padding, the common case.
        /// </summary>
        public static void ConvertRgbaToYuv420(
            byte[] source, byte[] destination, int width, int height, YuvLayout layout, bool flipVertical)
        {
            // With a tight stride the destination must hold at least width x height x 3/2 bytes.
            Validate(source, destination, width, height, width, height);
            ConvertRows(source, destination, width, height, layout, flipVertical, 0, height, width, height);
        }

        public static void ConvertRgbaToYuv420Parallel(
            byte[] source, byte[] destination, int width, int height,
            YuvLayout layout, bool flipVertical, int bandCount, int rowStride, int sliceHeight)
        {
            // Normalise the geometry before validation, exactly as the single-image path does - otherwise
            // a caller passing 0,0 for an unpadded image gets buffers sized as if they were padded out to height.
            if (rowStride < width) rowStride = width;
            if (sliceHeight < height) sliceHeight = height;

            Validate(source, destination, width, height, rowStride, sliceHeight);

            // At most height/2 bands, so every band can get a full row pair; a bandCount of zero
            // or below falls back to one band.
            int bands = Math.Max(1, Math.Min(bandCount, height / 2));
            if (bands == 1)
            {
                ConvertRows(source, destination, width, height, layout, flipVertical, 0, height, rowStride, sliceHeight);
                return;
            }

            // Round up to an even row count so 4:2:0 chroma never straddles a band boundary,
            // which would have two threads writing the same chroma row.
            int rowsPerBand = (((height + bands - 1) / bands) + 1) & ~1;

            // Because rowsPerBand is even, every band starts on an even row, which ConvertRows
            // needs as it steps two rows at a time.
            Parallel.For(0, bands, band =>
            {
                int start = band * rowsPerBand;
                // Rounding up can leave trailing bands with no rows: height 12 with 5 bands gives
                // 4 rows each, so bands 3 and 4 start at 12 and 16 and do nothing.
                if (start >= height) return;
                int end = Math.Min(height, start + rowsPerBand);
                ConvertRows(source, destination, width, height, layout, flipVertical, start, end, rowStride, sliceHeight);
            });
        }

        private static void Validate(byte[] source, byte[] destination, int width, int height, int rowStride, int sliceHeight)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            // Both loops work on 2x2 blocks, so an odd row or column would be read past the frame.
            if ((width & 1) != 0 || (height & 1) != 0)
                throw new ArgumentException("4:2:0 chroma requires even dimensions", nameof(width));
            if (source.Length < RequiredRgbaBytes(width, height))
                throw new ArgumentException("Source is smaller than the declared frame", nameof(source));
            // The size check uses the stride and slice geometry, because chroma is placed after
            // the padded luma plane, not the visible one.
            if (destination.Length < RequiredStridedBytes(rowStride, sliceHeight))
                throw new ArgumentException("Destination is smaller than the encoder's input buffer", nameof(destination));
        }

        private static unsafe void ConvertRows(
            byte[] source, byte[] destination, int width, int height,
            YuvLayout layout, bool flipVertical, int startRow, int endRow,
            int rowStride, int sliceHeight)
        {
            fixed (byte* src = source)
            fixed (byte* dst = destination)
            {
                // Plane geometry comes from the encoder's real layout, not from the frame dimensions:
                // luma is laid out at rowStride x sliceHeight and chroma follows it.
                int lumaBytes = rowStride * sliceHeight;

                // u and v point at the first chroma byte of each channel, and chromaStep is the
                // distance between neighbouring samples of one channel.
                byte* u, v;
                int chromaStride, chromaStep;

                switch (layout)
                {
                    // NV21 interleaves V before U, the reverse of NV12.
                    case YuvLayout.Nv21:
                        u = dst + lumaBytes + 1;
                        v = dst + lumaBytes;
                        chromaStep = 2;
                        chromaStride = rowStride;
                        break;
                    case YuvLayout.I420:
                        // Each I420 chroma plane is half the stride wide and half the slice tall.
                        int chromaPlane = (rowStride >> 1) * (sliceHeight >> 1);
                        u = dst + lumaBytes;
                        v = dst + lumaBytes + chromaPlane;
                        chromaStep = 1;
                        chromaStride = rowStride >> 1;
                        break;
                    default: // Nv12
                        u = dst + lumaBytes;
                        v = dst + lumaBytes + 1;
                        chromaStep = 2;
                        chromaStride = rowStride;
                        break;
                }

                // startRow must be even, or the chroma row index y >> 1 would be shared by two
                // bands.
                for (int y = startRow; y < endRow; y += 2)
                {
                    // flipVertical turns an OpenGL bottom-left framebuffer into a top-left video frame.
                    int srcRowA = flipVertical ? height - 1 - y : y;
                    // With the flip, a row pair still reads two neighbouring source rows, taken
                    // from the bottom upward.
                    int srcRowB = flipVertical ? height - 2 - y : y + 1;

                    // Offsets are widened to long before the multiply so large frames cannot wrap
                    // int arithmetic.
                    byte* srcA = src + (long)srcRowA * width * 4;
                    byte* srcB = src + (long)srcRowB * width * 4;
                    byte* dstA = dst + (long)y * rowStride;
                    byte* dstB = dst + (long)(y + 1) * rowStride;
                    byte* uRow = u + (long)(y >> 1) * chromaStride;
                    byte* vRow = v + (long)(y >> 1) * chromaStride;

                    for (int x = 0; x < width; x += 2)
                    {
                        int p0 = x * 4, p1 = p0 + 4;

                        // The fourth byte of each RGBA pixel, alpha, is never read.
                        int r00 = srcA[p0], g00 = srcA[p0 + 1], b00 = srcA[p0 + 2];
                        int r01 = srcA[p1], g01 = srcA[p1 + 1], b01 = srcA[p1 + 2];
                        int r10 = srcB[p0], g10 = srcB[p0 + 1], b10 = srcB[p0 + 2];
                        int r11 = srcB[p1], g11 = srcB[p1 + 1], b11 = srcB[p1 + 2];

                        dstA[x] = Luma(r00, g00, b00);
                        dstA[x + 1] = Luma(r01, g01, b01);
                        dstB[x] = Luma(r10, g10, b10);
                        dstB[x + 1] = Luma(r11, g11, b11);

                        // Chroma is averaged over the 2x2 block rather than subsampled.
                        int r = (r00 + r01 + r10 + r11) >> 2;
                        int g = (g00 + g01 + g10 + g11) >> 2;
                        int b = (b00 + b01 + b10 + b11) >> 2;

                        int cx = x >> 1;
                        // The shift truncates, and ClampByte keeps any rounding overshoot inside
                        // 0..255.
                        uRow[cx * chromaStep] = ClampByte((UR * r + UG * g + UB * b + COffset) >> Shift);
                        vRow[cx * chromaStep] = ClampByte((VR * r + VG * g + VB * b + COffset) >> Shift);
                    }
                }
            }
        }

        /// <summary>
        /// White gives (56296 x 255 + 1,048,576) &gt;&gt; 16 = 235 and black gives 16, so luma
        /// stays inside the limited 16..235 range.
        /// </summary>
        private static byte Luma(int r, int g, int b) =>
            ClampByte((YR * r + YG * g + YB * b + YOffset) >> Shift);

        /// <summary>
        /// Rebuilds RGBA from a tightly packed YUV frame for the preview player.
        /// </summary>
        public static unsafe void ConvertYuv420ToRgba(
            byte[] source, byte[] destination, int width, int height,
            YuvLayout layout, bool flipVertical)
        {
            // This direction assumes a tight layout with stride equal to width and no slice
            // padding.
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
                throw new ArgumentOutOfRangeException(nameof(width));
            if (source.Length < RequiredYuvBytes(width, height))
                throw new ArgumentException("Source is smaller than the declared frame", nameof(source));
            if (destination.Length < RequiredRgbaBytes(width, height))
                throw new ArgumentException("Destination is smaller than the declared frame", nameof(destination));

            int ySize = width * height;
            int uOffset, vOffset, chromaPixelStep, chromaRowStride;

            switch (layout)
            {
                case YuvLayout.Nv21:
                    vOffset = ySize;
                    uOffset = ySize + 1;
                    chromaPixelStep = 2;
                    chromaRowStride = width;
                    break;
                case YuvLayout.I420:
                    uOffset = ySize;
                    // The V plane starts one quarter-frame after U; for 1920x1080 that is
                    // 2,073,600 + 518,400.
                    vOffset = ySize + (ySize >> 2);
                    chromaPixelStep = 1;
                    chromaRowStride = width >> 1;
                    break;
                default:
                    uOffset = ySize;
                    vOffset = ySize + 1;
                    chromaPixelStep = 2;
                    chromaRowStride = width;
                    break;
            }

            fixed (byte* src = source)
            fixed (byte* dst = destination)
            {
                for (int y = 0; y < height; y++)
                {
                    // Here the flip is applied to the output row, undoing the flip made when
                    // encoding.
                    int dstRow = flipVertical ? height - 1 - y : y;
                    byte* drow = dst + (long)dstRow * width * 4;
                    byte* yRow = src + (long)y * width;
                    int chromaRow = (y >> 1) * chromaRowStride;

                    for (int x = 0; x < width; x++)
                    {
                        int cp = chromaRow + (x >> 1) * chromaPixelStep;
                        int uu = src[uOffset + cp] - 128;
                        int vv = src[vOffset + cp] - 128;
                        // Y of 235 gives 219 x 76284, which becomes 255 after the shift; Y of 16
                        // gives 0.
                        int c = (yRow[x] - 16) * InvY;

                        int o = x * 4;
                        // The added 32768 rounds to nearest, where the forward conversion
                        // truncates.
                        drow[o] = ClampByte((c + InvRV * vv + 32768) >> Shift);
                        drow[o + 1] = ClampByte((c - InvGU * uu - InvGV * vv + 32768) >> Shift);
                        drow[o + 2] = ClampByte((c + InvBU * uu + 32768) >> Shift);
                        // Preview pixels are always fully opaque.
                        drow[o + 3] = 255;
                    }
                }
            }
        }

        private static byte ClampByte(int v) => v < 0 ? (byte)0 : (v > 255 ? (byte)255 : (byte)v);

        // ------------------------------------------------------------ stride handling

        /// <summary>
        /// Copies a tightly packed frame into a strided destination (used by some encoder buffers).
        /// </summary>
        public static unsafe void CopyToStrided(
            byte[] packed, byte* strided, int width, int height, int rowStride, int sliceHeight, YuvLayout layout)
        {
            // When the geometry is tight, the whole frame goes over in one copy; the caller must
            // make sure strided points at least rowStride x sliceHeight x 3/2 bytes.
            if (rowStride == width && sliceHeight == height)
            {
                fixed (byte* src = packed)
                    Buffer.MemoryCopy(src, strided, rowStride * (long)sliceHeight * 3 / 2, RequiredYuvBytes(width, height));
                return;
            }

            // Luma rows
            fixed (byte* src = packed)
            {
                // Padding bytes past width in each destination row are left untouched.
                for (int y = 0; y < height; y++)
                    Buffer.MemoryCopy(src + (long)y * width, strided + (long)y * rowStride, width, width);

                int packedLuma = width * height;
                int stridedLuma = rowStride * sliceHeight;
                int chromaRows = height >> 1;

                if (layout == YuvLayout.I420)
                {
                    // Two tightly packed chroma planes, each copied down to the destination's plane pitch.
                    int chromaW = width >> 1;
                    int chromaStride = rowStride >> 1;
                    // The source chroma planes are a quarter of the packed luma area, and the
                    // destination planes are a quarter of the padded luma area.
                    int packedChromaPlane = (width * height) >> 2;
                    int stridedChromaPlane = (rowStride * sliceHeight) >> 2;

                    for (int plane = 0; plane < 2; plane++)
                    {
                        for (int y = 0; y < chromaRows; y++)
                        {
                            Buffer.MemoryCopy(
                                src + packedLuma + plane * packedChromaPlane + (long)y * chromaW,
                                strided + stridedLuma + plane * stridedChromaPlane + (long)y * chromaStride,
                                chromaW, chromaW);
                        }
                    }
                }
                else
                {
                    // NV12/NV21: one interleaved chroma block of padded slice height.
                    for (int y = 0; y < chromaRows; y++)
                    {
                        // Each interleaved chroma row holds width bytes, one U/V pair per two
                        // pixels.
                        Buffer.MemoryCopy(
                            src + packedLuma + (long)y * width,
                            strided + stridedLuma + (long)y * rowStride,
                            width, width);
                    }
                }
            }
        }
    }
}
