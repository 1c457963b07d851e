// Stand-in for Unity's UnityEngine.Video (not the real engine): a player that reads a clip's size, frame rate and length from the container the MediaMuxer stand-in writes, and plays by the clock.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        RenderTexture = 2,
    }

    public enum VideoSource
    {
        Url = 1,
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        Direct = 2,
    }

    public enum VideoAspectRatio
    {
        FitHorizontally = 2,
        FitInside = 3,
    }

    public class VideoPlayer : Behaviour
    {
        // The container (little-endian): "CCMX", int32 width, int32 height, float32 frame rate, ...;
        // a finished file ends with "CCMXEND", int64 duration in microseconds, int32 sample count.
        private const int HeaderBytes = 16;
        private const int TrailerBytes = 19;

        private string _url = "";
        private ClipInfo _clip;
        private bool _playing;
        private double _anchorTime;
        private double _anchorClock;

        private sealed class ClipInfo
        {
            public int Width, Height;
            public float FrameRate;
            public double Length;
        }

        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool canSetSkipOnDrop => true;
        public bool skipOnDrop { get; set; } = true;

        // A new url drops the prepared clip.
        public string url
        {
            get => _url;
            set
            {
                _url = value ?? "";
                _clip = null;
                _playing = false;
                _anchorTime = 0;
            }
        }

        public bool isPrepared => _clip != null;
        public bool isPlaying => _playing && _clip != null && !ReachedEnd();
        public uint width => (uint)(_clip?.Width ?? 0);
        public uint height => (uint)(_clip?.Height ?? 0);
        public uint pixelAspectRatioNumerator => 1;
        public uint pixelAspectRatioDenominator => 1;
        public float frameRate => _clip?.FrameRate ?? 0f;
        public double length => _clip?.Length ?? 0;

        private static double Clock => Time.unscaledTimeAsDouble;

        // Advances with the host's clock while playing.
        public double time
        {
            get
            {
                if (_clip == null) return 0;
                double t = _anchorTime + (_playing ? (Clock - _anchorClock) * playbackSpeed : 0);
                if (_clip.Length <= 0) return t;
                return isLooping ? t % _clip.Length : Math.Min(t, _clip.Length);
            }
            set
            {
                _anchorTime = Math.Max(0, value);
                _anchorClock = Clock;
            }
        }

        private bool ReachedEnd() => !isLooping && _clip.Length > 0 && time >= _clip.Length;

        // The url is a local file path (shared clips are played from a downloaded copy).
        public void Prepare()
        {
            if (_clip != null || string.IsNullOrEmpty(_url)) return;
            string path = _url;
            if (!File.Exists(path)) return;
            using FileStream f = File.OpenRead(path);
            var head = new byte[Math.Min(HeaderBytes, f.Length)];
            f.ReadExactly(head);
            var tail = new byte[Math.Min(TrailerBytes, f.Length)];
            f.Seek(-tail.Length, SeekOrigin.End);
            f.ReadExactly(tail);
            _clip = Parse(head, tail);
        }

        private static ClipInfo Parse(byte[] head, byte[] tail)
        {
            if (head.Length < HeaderBytes || Encoding.ASCII.GetString(head, 0, 4) != "CCMX") return null;
            var info = new ClipInfo
            {
                Width = BitConverter.ToInt32(head, 4),
                Height = BitConverter.ToInt32(head, 8),
                FrameRate = BitConverter.ToSingle(head, 12),
            };
            // A file without its trailer was never finished: its length is unknown (0).
            if (tail.Length == TrailerBytes && Encoding.ASCII.GetString(tail, 0, 7) == "CCMXEND")
                info.Length = BitConverter.ToInt64(tail, 7) / 1_000_000.0;
            return info;
        }

        public void Play()
        {
            if (_clip == null) Prepare();
            if (_playing && !ReachedEnd()) return;
            double start = _clip != null && ReachedEnd() ? 0 : time;
            _playing = true;
            time = start;
        }

        public void Pause()
        {
            double now = time;
            _playing = false;
            time = now;
        }
    }
}
