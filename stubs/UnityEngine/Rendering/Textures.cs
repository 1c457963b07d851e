// Stand-in for Unity's UnityEngine (not the real engine): textures that hold their pixels as bytes in memory, rows bottom first.
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        // The picture as RGBA bytes, width × height × 4, for Blit and readbacks.
        internal virtual byte[] ReadRgba() => new byte[width * height * 4];
    }

    public class Texture2D : Texture
    {
        private byte[] _data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The mipChain and linear arguments are ignored, so the data holds only the full-size
        /// level. With mipChain true, Unity also keeps the smaller mip levels, and
        /// GetRawTextureData returns them after it.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat);
        }

        private TextureFormat _format;

        private int BytesPerPixel => _format == TextureFormat.RGB24 ? 3 : 4;

        private void Reinitialize(int width, int height, TextureFormat format)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            _format = format;
            _data = new byte[this.width * this.height * BytesPerPixel];
        }

        // The pixels already live in memory; there is nothing to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        private void Put(int pixel, Color32 c)
        {
            int i = pixel * BytesPerPixel;
            _data[i] = c.r; _data[i + 1] = c.g; _data[i + 2] = c.b;
            if (BytesPerPixel == 4) _data[i + 3] = c.a;
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            // Extra colors are dropped here, and a short array leaves the remaining pixels
            // unchanged, while Unity refuses an array with too few pixels.
            int n = Math.Min(colors.Length, width * height);
            for (int i = 0; i < n; i++) Put(i, colors[i]);
        }

        // Copies the source rectangle of RenderTexture.active to (destX, destY) of this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture active = RenderTexture.active;
            // Unity reads from the screen when no render texture is active, and this stub throws
            // instead.
            if (active == null) throw new InvalidOperationException("ReadPixels needs an active render texture.");
            byte[] rgba = active.ReadRgba();
            int sx0 = (int)source.x, sy0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                int sy = sy0 + y, dy = destY + y;
                if (sy < 0 || sy >= active.height || dy < 0 || dy >= height) continue;
                for (int x = 0; x < w; x++)
                {
                    int sx = sx0 + x, dx = destX + x;
                    if (sx < 0 || sx >= active.width || dx < 0 || dx >= width) continue;
                    int s = (sy * active.width + sx) * 4;
                    Put(dy * width + dx, new Color32(rgba[s], rgba[s + 1], rgba[s + 2], rgba[s + 3]));
                }
            }
        }

        // The bytes in the texture's own format (RGB24: 3 a pixel, RGBA32: 4).
        public byte[] GetRawTextureData() => (byte[])_data.Clone();

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < _data.Length)
                throw new ArgumentException("Not enough data provided (size " + (data?.Length ?? 0) + ", needed " + _data.Length + ").");
            Array.Copy(data, _data, _data.Length);
        }

        public void LoadRawTextureData(IntPtr data, int size)
        {
            if (size < _data.Length) throw new ArgumentException("Not enough data provided.");
            System.Runtime.InteropServices.Marshal.Copy(data, _data, 0, _data.Length);
        }

        internal override byte[] ReadRgba()
        {
            if (BytesPerPixel == 4) return _data;
            var rgba = new byte[width * height * 4];
            for (int p = 0, s = 0, d = 0; p < width * height; p++, s += 3, d += 4)
            {
                rgba[d] = _data[s]; rgba[d + 1] = _data[s + 1]; rgba[d + 2] = _data[s + 2]; rgba[d + 3] = 255;
            }
            return rgba;
        }

        // Takes an RGBA picture of the given size (ImageConversion.LoadImage).
        internal void LoadRgba(int w, int h, byte[] rgba)
        {
            Reinitialize(w, h, TextureFormat.RGBA32);
            Array.Copy(rgba, _data, _data.Length);
        }
    }

    public class RenderTexture : Texture
    {
        private byte[] _pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public bool Create()
        {
            if (width <= 0 || height <= 0) return false;
            if (_pixels == null || _pixels.Length != width * height * 4) _pixels = new byte[width * height * 4];
            return true;
        }

        public bool IsCreated() => _pixels != null && !m_Destroyed;

        public void Release() => _pixels = null;

        // Like the engine, a texture that is drawn into or read is created on first use.
        internal override byte[] ReadRgba()
        {
            Create();
            return _pixels;
        }

        internal void Fill(Color32 c)
        {
            MemoryMarshal.Cast<byte, Color32>(ReadRgba().AsSpan()).Fill(c);
        }
    }
}
