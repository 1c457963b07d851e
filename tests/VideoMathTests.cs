using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Recording;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public class VideoMathTests
    {
        // 4x2 RGBA, top row first: white, white, red, red / black, black, red, red.
        // Left 2x2 block averages to grey, right block is pure red.
        static byte[] Image()
        {
            byte[] w = { 255, 255, 255, 255 }, k = { 0, 0, 0, 255 }, r = { 255, 0, 0, 255 };
            byte[][] pixels = { w, w, r, r, k, k, r, r };
            var rgba = new byte[32];
            for (int i = 0; i < 8; i++) pixels[i].CopyTo(rgba, i * 4);
            return rgba;
        }

        // BT.601 limited range: white Y 235, black Y 16, red Y 81 / U 90 / V 240; grey chroma 128.
        // The converter truncates, so chroma may sit one below.
        [Theory]
        [InlineData(YuvLayout.Nv12, new byte[] { 128, 128, 90, 240 })]
        [InlineData(YuvLayout.Nv21, new byte[] { 128, 128, 240, 90 })]
        [InlineData(YuvLayout.I420, new byte[] { 128, 90, 128, 240 })]
        public void RgbaBecomesLimitedRangeYuvInEachLayout(YuvLayout layout, byte[] chroma)
        {
            var yuv = new byte[12];
            ColorConverter.ConvertRgbaToYuv420(Image(), yuv, 4, 2, layout, flipVertical: false);

            Assert.Equal(new byte[] { 235, 235, 81, 81, 16, 16, 81, 81 }, yuv[..8]);
            for (int i = 0; i < 4; i++) Assert.InRange(yuv[8 + i], chroma[i] - 1, chroma[i]);
        }

        [Fact]
        public void FlipVerticalPutsTheBottomRowFirst()
        {
            var yuv = new byte[12];
            ColorConverter.ConvertRgbaToYuv420(Image(), yuv, 4, 2, YuvLayout.Nv12, flipVertical: true);

            Assert.Equal(new byte[] { 16, 16, 81, 81, 235, 235, 81, 81 }, yuv[..8]);
        }

        static byte[] GreyFrame()
        {
            var yuv = new byte[64 * 64 * 3 / 2];
            for (int i = 0; i < yuv.Length; i++) yuv[i] = (byte)(i < 64 * 64 ? 120 : 128);
            return yuv;
        }

        // VHS 1998 is seen in a recorded take in JobsRecordingTests.
        [Theory]
        [InlineData(BakedVisualLook.Bodycam)]
        [InlineData(BakedVisualLook.Cctv)]
        [InlineData(BakedVisualLook.Cinema)]
        [InlineData(BakedVisualLook.NightOps)]
        [InlineData(BakedVisualLook.FoundFootage)]
        public void EachBakedLookChangesTheFrame(BakedVisualLook look)
        {
            byte[] frame = GreyFrame();
            BakedLookProcessor.Apply(frame, 64, 64, 64, 64, YuvLayout.Nv12, look, 1f, 1_000_000, 1);
            Assert.NotEqual(GreyFrame(), frame);
        }

        [Fact]
        public void NoLookLeavesTheFrameUntouched()
        {
            byte[] frame = GreyFrame();
            BakedLookProcessor.Apply(frame, 64, 64, 64, 64, YuvLayout.Nv12, BakedVisualLook.None, 1f, 1_000_000, 1);
            Assert.Equal(GreyFrame(), frame);
        }
    }
}
