// Stand-in for Unity's UnityEngine (not the real engine): Graphics and GL copy and clear pixel bytes, nothing is drawn; ImageConversion hands on to StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Copies the source into the destination, sampled at the nearest pixel when the sizes
        // differ; scale and offset pick the part of the source (in 0..1 coordinates).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            if (source == null || dest == null) return;
            byte[] src = source.ReadRgba();
            byte[] dst = dest.ReadRgba();
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            for (int y = 0; y < dh; y++)
            {
                int sy = Math.Clamp((int)(((y + 0.5f) / dh * scale.y + offset.y) * sh), 0, sh - 1);
                for (int x = 0; x < dw; x++)
                {
                    int sx = Math.Clamp((int)(((x + 0.5f) / dw * scale.x + offset.x) * sw), 0, sw - 1);
                    Buffer.BlockCopy(src, (sy * sw + sx) * 4, dst, (y * dw + x) * 4, 4);
                }
            }
        }

        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
    }

    public static class GL
    {
        // Clears the colour of the active render texture; there is no depth buffer to clear.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
    }

    public static class ImageConversion
    {
        // Decodes a PNG or JPEG into the texture as RGBA32, resized to the picture, bottom row first.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            tex.LoadRgba(image.Width, image.Height, FlipRows(image.Data, image.Width * 4, image.Height));
            return true;
        }

        public static Il2CppStructArray<byte> EncodeToJPG(Texture2D tex, int quality)
        {
            if (tex == null) return null;
            byte[] rgba = FlipRows(tex.ReadRgba(), tex.width * 4, tex.height);
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgba, tex.width, tex.height,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, Math.Clamp(quality, 1, 100));
            return stream.ToArray();
        }

        // Image files store the top row first, Unity textures the bottom row first.
        private static byte[] FlipRows(byte[] pixels, int stride, int rows)
        {
            var flipped = new byte[stride * rows];
            for (int y = 0; y < rows; y++) Buffer.BlockCopy(pixels, y * stride, flipped, (rows - 1 - y) * stride, stride);
            return flipped;
        }
    }
}

namespace UnityEngine.Rendering
{
    public static class AsyncGPUReadback
    {
        // The texture's RGBA bytes are copied now; the request reads as done from the next frame.
        public static AsyncGPUReadbackRequest Request(Texture src) => Request(src, 0, null);

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Il2CppSystem.Action<AsyncGPUReadbackRequest> callback)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            byte[] rgba = src.ReadRgba();
            byte[] copy = GC.AllocateArray<byte>(rgba.Length, pinned: true);
            Buffer.BlockCopy(rgba, 0, copy, 0, rgba.Length);
            return new AsyncGPUReadbackRequest(copy, Time.frameCount);
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] _data;
        private readonly int _frame;
        private bool _waited;

        internal AsyncGPUReadbackRequest(byte[] data, int frame)
        {
            _data = data;
            _frame = frame;
            _waited = false;
        }

        public bool done => _data == null || _waited || Time.frameCount > _frame;
        public bool hasError => _data == null;
        public int layerDataSize => _data?.Length ?? 0;

        public void WaitForCompletion() => _waited = true;

        // The data lives in a pinned array, so its address stays valid as long as the request does.
        public IntPtr GetDataRaw(int layer) => _data == null ? IntPtr.Zero : Marshal.UnsafeAddrOfPinnedArrayElement(_data, 0);
    }
}
