// Stand-in for the Android Java side that Unity's AndroidJNI reaches (not a JVM): MediaFormat, an encoder MediaCodec that hands its input back deflated, MediaMuxer writing a simple "CCMX" container, and java.nio.ByteBuffer.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public static partial class JavaWorld
    {
        static JMediaFormat Fmt(object? self) => (JMediaFormat)self!;
        static JMediaCodec Codec(object? self) => (JMediaCodec)self!;
        static JMediaMuxer Muxer(object? self) => (JMediaMuxer)self!;
        static JBufferInfo Info(object? self) => (JBufferInfo)self!;
        static JByteBuffer Buf(object? self) => (JByteBuffer)self!;

        static void DefineMedia()
        {
            // getInteger here throws NullPointerException both for a missing key and for a key
            // holding a non-integer, where Android's MediaFormat throws ClassCastException for the
            // wrong type; getByteBuffer gives null for a missing key, as on Android, and also for
            // a value of any other type.
            Define("android/media/MediaFormat")
                .S("createVideoFormat", "(Ljava/lang/String;II)Landroid/media/MediaFormat;",
                    a => new JMediaFormat().With("mime", a[0]).With("width", a[1]).With("height", a[2]))
                .S("createAudioFormat", "(Ljava/lang/String;II)Landroid/media/MediaFormat;",
                    a => new JMediaFormat().With("mime", a[0]).With("sample-rate", a[1]).With("channel-count", a[2]))
                .M("setInteger", "(Ljava/lang/String;I)V", (self, a) => Fmt(self).With((string)a[0]!, a[1]))
                .M("setByteBuffer", "(Ljava/lang/String;Ljava/nio/ByteBuffer;)V", (self, a) => Fmt(self).With((string)a[0]!, a[1]))
                .M("containsKey", "(Ljava/lang/String;)Z", (self, a) => Fmt(self).Values.ContainsKey((string)a[0]!))
                .M("getInteger", "(Ljava/lang/String;)I", (self, a) => Fmt(self).Values.TryGetValue((string)a[0]!, out object? v) && v is int
                    ? v : throw Error("java/lang/NullPointerException", "no integer " + a[0]))
                .M("getByteBuffer", "(Ljava/lang/String;)Ljava/nio/ByteBuffer;", (self, a) => Fmt(self).Values.GetValueOrDefault((string)a[0]!) as JByteBuffer);

            // createEncoderByType takes only "video/avc" and "audio/mp4a-latm" and throws
            // IOException for every other MIME type, whereas Android answers with whatever
            // encoders the device has.
            Define("android/media/MediaCodec")
                .S("createEncoderByType", "(Ljava/lang/String;)Landroid/media/MediaCodec;", a =>
                    (string?)a[0] == "video/avc" || (string?)a[0] == "audio/mp4a-latm"
                        ? new JMediaCodec((string)a[0]!)
                        : throw Error("java/io/IOException", "No encoder for MIME type " + a[0]))
                .M("configure", "(Landroid/media/MediaFormat;Landroid/view/Surface;Landroid/media/MediaCrypto;I)V",
                    (self, a) => Codec(self).Configure((JMediaFormat)a[0]!, (int)a[3]!))
                .M("start", "()V", (self, _) => Codec(self).Start())
                .M("stop", "()V", (self, _) => Codec(self).Stop())
                .M("flush", "()V", (self, _) => Codec(self).Flush())
                .M("release", "()V", (self, _) => Codec(self).Release())
                .M("dequeueInputBuffer", "(J)I", (self, _) => Codec(self).DequeueInput())
                .M("getInputBuffer", "(I)Ljava/nio/ByteBuffer;", (self, a) => Codec(self).InputBuffer((int)a[0]!))
                .M("queueInputBuffer", "(IIIJI)V", (self, a) => Codec(self).QueueInput((int)a[0]!, (int)a[1]!, (int)a[2]!, (long)a[3]!, (int)a[4]!))
                .M("dequeueOutputBuffer", "(Landroid/media/MediaCodec$BufferInfo;J)I", (self, a) => Codec(self).DequeueOutput((JBufferInfo)a[0]!))
                .M("getOutputBuffer", "(I)Ljava/nio/ByteBuffer;", (self, a) => Codec(self).OutputBuffer((int)a[0]!))
                .M("releaseOutputBuffer", "(IZ)V", (self, a) => Codec(self).ReleaseOutput((int)a[0]!))
                .M("getOutputFormat", "()Landroid/media/MediaFormat;", (self, _) => Codec(self).Format(input: false))
                .M("getInputFormat", "()Landroid/media/MediaFormat;", (self, _) => Codec(self).Format(input: true));

            Define("android/media/MediaCodec$BufferInfo")
                .M("<init>", "()V", (_, _) => new JBufferInfo())
                .F("offset", "I", self => Info(self).Offset, (self, v) => Info(self).Offset = (int)v!)
                .F("size", "I", self => Info(self).Size, (self, v) => Info(self).Size = (int)v!)
                .F("presentationTimeUs", "J", self => Info(self).PresentationTimeUs, (self, v) => Info(self).PresentationTimeUs = (long)v!)
                .F("flags", "I", self => Info(self).Flags, (self, v) => Info(self).Flags = (int)v!);

            Define("android/media/MediaMuxer")
                .M("<init>", "(Ljava/lang/String;I)V", (_, a) => new JMediaMuxer((string)a[0]!, (int)a[1]!))
                .M("addTrack", "(Landroid/media/MediaFormat;)I", (self, a) => Muxer(self).AddTrack((JMediaFormat)a[0]!))
                .M("start", "()V", (self, _) => Muxer(self).Start())
                .M("writeSampleData", "(ILjava/nio/ByteBuffer;Landroid/media/MediaCodec$BufferInfo;)V",
                    (self, a) => Muxer(self).WriteSample((int)a[0]!, (JByteBuffer)a[1]!, (JBufferInfo)a[2]!))
                .M("stop", "()V", (self, _) => Muxer(self).Stop())
                .M("release", "()V", (self, _) => Muxer(self).Release());

            Define("java/nio/ByteBuffer")
                .S("allocateDirect", "(I)Ljava/nio/ByteBuffer;", a => (int)a[0]! >= 0
                    ? new JByteBuffer((int)a[0]!, direct: true) : throw Error("java/lang/IllegalArgumentException", "capacity < 0"))
                .M("clear", "()Ljava/nio/Buffer;", (self, _) => Buf(self).Clear())
                .M("flip", "()Ljava/nio/Buffer;", (self, _) => Buf(self).Flip())
                .M("position", "(I)Ljava/nio/Buffer;", (self, a) => Buf(self).SetPosition((int)a[0]!))
                .M("limit", "(I)Ljava/nio/Buffer;", (self, a) => Buf(self).SetLimit((int)a[0]!))
                .M("capacity", "()I", (self, _) => Buf(self).Capacity)
                .M("remaining", "()I", (self, _) => Buf(self).Remaining)
                .M("put", "([BII)Ljava/nio/ByteBuffer;", (self, a) => Buf(self).Put((byte[])a[0]!, (int)a[1]!, (int)a[2]!))
                .M("get", "([BII)Ljava/nio/ByteBuffer;", (self, a) => Buf(self).Get((byte[])a[0]!, (int)a[1]!, (int)a[2]!))
                .M("put", "(Ljava/nio/ByteBuffer;)Ljava/nio/ByteBuffer;", (self, a) => Buf(self).Put((JByteBuffer)a[0]!))
                // Android's hidden field holding a direct buffer's native address (0 for a heap buffer).
                .F("address", "J", self => (long)Buf(self).Address);
        }
    }

    internal sealed class JMediaFormat : JObject
    {
        public readonly Dictionary<string, object?> Values = new Dictionary<string, object?>();
        public JMediaFormat() : base("android/media/MediaFormat") { }

        public JMediaFormat With(string key, object? value) { Values[key] = value; return this; }
        public int Int(string key) => Values.GetValueOrDefault(key) is int value ? value : 0;

        public JMediaFormat Copy()
        {
            var copy = new JMediaFormat();
            foreach (var pair in Values) copy.Values[pair.Key] = pair.Value;
            return copy;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var pair in Values) parts.Add(pair.Key + "=" + pair.Value);
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    internal sealed class JBufferInfo : JObject
    {
        public int Offset, Size, Flags;
        public long PresentationTimeUs;
        public JBufferInfo() : base("android/media/MediaCodec$BufferInfo") { }
    }

    /// <summary>
    /// java.nio.ByteBuffer over a managed array. A direct buffer's array is allocated on the pinned
    /// heap, so its address is a stable native address for as long as the buffer lives.
    /// </summary>
    internal sealed class JByteBuffer : JObject
    {
        public readonly byte[] Data;
        public readonly bool Direct;
        public int Position, Limit;

        public JByteBuffer(int capacity, bool direct) : base("java/nio/ByteBuffer")
        {
            Data = direct ? GC.AllocateArray<byte>(capacity, pinned: true) : new byte[capacity];
            Direct = direct;
            Limit = capacity;
        }

        /// <summary>A heap buffer over <paramref name="data"/> (no copy), as ByteBuffer.wrap.</summary>
        public JByteBuffer(byte[] data) : base("java/nio/ByteBuffer") { Data = data; Limit = data.Length; }

        public int Capacity => Data.Length;
        public int Remaining => Limit - Position;
        public nint Address => Direct && Data.Length > 0 ? Marshal.UnsafeAddrOfPinnedArrayElement(Data, 0) : IntPtr.Zero;

        public JByteBuffer Clear() { Position = 0; Limit = Capacity; return this; }
        public JByteBuffer Flip() { Limit = Position; Position = 0; return this; }

        public JByteBuffer SetPosition(int position)
        {
            if (position < 0 || position > Limit) throw JavaWorld.Error("java/lang/IllegalArgumentException", "position " + position + " > limit " + Limit);
            Position = position;
            return this;
        }

        public JByteBuffer SetLimit(int limit)
        {
            if (limit < 0 || limit > Capacity) throw JavaWorld.Error("java/lang/IllegalArgumentException", "limit " + limit + " > capacity " + Capacity);
            Limit = limit;
            if (Position > limit) Position = limit;
            return this;
        }

        public JByteBuffer Put(byte[] source, int offset, int length)
        {
            if (offset < 0 || length < 0 || offset + length > source.Length) throw JavaWorld.Error("java/lang/IndexOutOfBoundsException", null);
            if (length > Remaining) throw JavaWorld.Error("java/nio/BufferOverflowException", null);
            Buffer.BlockCopy(source, offset, Data, Position, length);
            Position += length;
            return this;
        }

        public JByteBuffer Get(byte[] target, int offset, int length)
        {
            if (offset < 0 || length < 0 || offset + length > target.Length) throw JavaWorld.Error("java/lang/IndexOutOfBoundsException", null);
            if (length > Remaining) throw JavaWorld.Error("java/nio/BufferUnderflowException", null);
            Buffer.BlockCopy(Data, Position, target, offset, length);
            Position += length;
            return this;
        }

        public JByteBuffer Put(JByteBuffer source)
        {
            if (source == this) throw JavaWorld.Error("java/lang/IllegalArgumentException", "put of a buffer into itself");
            int length = source.Remaining;
            if (length > Remaining) throw JavaWorld.Error("java/nio/BufferOverflowException", null);
            Buffer.BlockCopy(source.Data, source.Position, Data, Position, length);
            source.Position += length;
            Position += length;
            return this;
        }
    }

    /// <summary>
    /// An encoder stand-in: each queued input comes back as one output sample holding the same
    /// bytes zlib-compressed, so that clips stay small (video samples marked as key frames; an
    /// empty input stays empty), after one INFO_OUTPUT_FORMAT_CHANGED, with the
    /// END_OF_STREAM input answered by an END_OF_STREAM output last.
    /// </summary>
    internal sealed class JMediaCodec : JObject
    {
        const int InputSlots = 4;
        /// <summary>Outputs not yet taken beyond which no input buffer is handed out (the encoder is "busy").</summary>
        const int MaxWaitingOutputs = 8;

        readonly bool _audio;
        string _state = "uninitialized";
        JMediaFormat? _format;
        JByteBuffer[] _inputs = Array.Empty<JByteBuffer>();
        bool[] _inputHeld = Array.Empty<bool>();
        readonly Queue<(byte[] Data, int Size, long Pts, int Flags)> _waiting = new Queue<(byte[], int, long, int)>();
        readonly Dictionary<int, JByteBuffer> _taken = new Dictionary<int, JByteBuffer>();
        int _nextOutput;
        bool _formatReported, _endQueued;

        public JMediaCodec(string mime) : base("android/media/MediaCodec") { _audio = mime.StartsWith("audio/", StringComparison.Ordinal); }

        void Expect(params string[] states)
        {
            if (Array.IndexOf(states, _state) < 0) throw JavaWorld.Error("java/lang/IllegalStateException", "MediaCodec is " + _state);
        }

        public object? Configure(JMediaFormat format, int flags)
        {
            lock (this)
            {
                Expect("uninitialized");
                if (flags != 1) throw JavaWorld.Error("java/lang/IllegalArgumentException", "this encoder needs CONFIGURE_FLAG_ENCODE");
                int colour = format.Int("color-format");
                if (_audio ? format.Int("sample-rate") <= 0 || format.Int("channel-count") <= 0
                           : format.Int("width") <= 0 || format.Int("height") <= 0 || (colour != 19 && colour != 21 && colour != 0x7F420888))
                    throw JavaWorld.Error("android/media/MediaCodec$CodecException", "unsupported format " + format);
                _format = format.Copy();
                if (!_audio) _format.With("stride", format.Int("width")).With("slice-height", format.Int("height"));
                _state = "configured";
                return null;
            }
        }

        public object? Start()
        {
            lock (this)
            {
                Expect("configured");
                // Buffer sizes are fixed by the stub rather than chosen by a codec: video gets
                // width × height × 3 / 2 bytes, so 1280 × 720 gives 1,382,400, and audio gets the
                // format's max-input-size or else 8192. There are always exactly four input
                // buffers.
                int capacity = _audio ? (_format!.Int("max-input-size") > 0 ? _format.Int("max-input-size") : 8192)
                    : _format!.Int("width") * _format.Int("height") * 3 / 2;
                _inputs = new JByteBuffer[InputSlots];
                _inputHeld = new bool[InputSlots];
                for (int i = 0; i < InputSlots; i++) _inputs[i] = new JByteBuffer(capacity, direct: true);
                _state = "started";
                return null;
            }
        }

        public object? Stop()
        {
            lock (this)
            {
                Expect("configured", "started", "uninitialized");
                Flush();
                _state = "uninitialized";
                return null;
            }
        }

        /// <summary>
        /// Unlike Android's flush, which throws IllegalStateException outside the Executing state,
        /// this runs in any state.
        /// </summary>
        public object? Flush()
        {
            lock (this)
            {
                _waiting.Clear();
                _taken.Clear();
                Array.Clear(_inputHeld);
                _endQueued = false;
                return null;
            }
        }

        public object? Release()
        {
            lock (this)
            {
                _waiting.Clear();
                _taken.Clear();
                _inputs = Array.Empty<JByteBuffer>();
                _state = "released";
                return null;
            }
        }

        /// <summary>
        /// The binding drops the timeout, so this never waits. With no free slot, or while busy, it
        /// returns -1 at once, whereas Android blocks up to the given timeout, or indefinitely for
        /// a negative one.
        /// </summary>
        public int DequeueInput()
        {
            lock (this)
            {
                Expect("started");
                if (_endQueued || _waiting.Count >= MaxWaitingOutputs) return -1;
                for (int i = 0; i < _inputHeld.Length; i++)
                {
                    if (!_inputHeld[i]) { _inputHeld[i] = true; return i; }
                }
                return -1;
            }
        }

        public JByteBuffer InputBuffer(int index)
        {
            lock (this)
            {
                Expect("started");
                if (index < 0 || index >= _inputs.Length || !_inputHeld[index])
                    throw JavaWorld.Error("java/lang/IllegalStateException", "input buffer " + index + " is not dequeued");
                return _inputs[index].Clear();
            }
        }

        public object? QueueInput(int index, int offset, int size, long pts, int flags)
        {
            lock (this)
            {
                JByteBuffer input = InputBuffer(index);
                if (offset < 0 || size < 0 || offset + size > input.Capacity)
                    throw JavaWorld.Error("java/lang/IllegalArgumentException", "bad input range " + offset + "+" + size);
                byte[] data = Array.Empty<byte>();
                if (size > 0)
                {
                    var packed = new MemoryStream();
                    using (var zlib = new ZLibStream(packed, CompressionLevel.Fastest)) zlib.Write(input.Data, offset, size);
                    data = packed.ToArray();
                }
                int outFlags = flags & 6;
                if (!_audio && size > 0 && (flags & 2) == 0) outFlags |= 1;
                _waiting.Enqueue((data, data.Length, pts, outFlags));
                _inputHeld[index] = false;
                if ((flags & 4) != 0) _endQueued = true;
                return null;
            }
        }

        /// <summary>
        /// Like DequeueInput, this ignores its timeout and returns -1 at once when no sample is
        /// waiting, instead of blocking as Android does.
        /// </summary>
        public int DequeueOutput(JBufferInfo info)
        {
            lock (this)
            {
                Expect("started");
                if (!_formatReported) { _formatReported = true; return -2; }
                if (_waiting.Count == 0) return -1;
                var (data, size, pts, flags) = _waiting.Dequeue();
                var output = new JByteBuffer(data) { Limit = size };
                // Output indices keep counting up, wrapping within 30 bits, instead of naming one
                // of a small fixed set of codec buffers as on Android. For example, the third
                // sample dequeued gets index 2 and the next one gets 3, even if earlier samples
                // were already released.
                int index = _nextOutput++ & 0x3FFFFFFF;
                _taken[index] = output;
                info.Offset = 0; info.Size = size; info.PresentationTimeUs = pts; info.Flags = flags;
                return index;
            }
        }

        public JByteBuffer? OutputBuffer(int index)
        {
            lock (this)
            {
                Expect("started");
                return _taken.TryGetValue(index, out JByteBuffer? buffer) ? buffer : null;
            }
        }

        public object? ReleaseOutput(int index)
        {
            lock (this)
            {
                Expect("started");
                if (!_taken.Remove(index))
                    throw JavaWorld.Error("java/lang/IllegalStateException", "output buffer " + index + " is not dequeued");
                return null;
            }
        }

        public JMediaFormat Format(bool input)
        {
            lock (this)
            {
                Expect("configured", "started");
                JMediaFormat format = _format!.Copy();
                // The output format is the configured one without stride and slice-height. Unlike
                // an Android encoder's output format, it carries no codec-specific data such as
                // csd-0 or csd-1, so getByteBuffer on those keys gives null.
                if (!input) { format.Values.Remove("stride"); format.Values.Remove("slice-height"); }
                return format;
            }
        }
    }

    /// <summary>
    /// MediaMuxer writing the stand-in container (little-endian):
    /// header at start(): "CCMX", int32 width, int32 height, float32 frameRate, int32 trackCount,
    /// then int32 isAudio per track; each sample: int32 track, int64 ptsMicros, int32 flags,
    /// int32 size, the bytes; trailer at stop(): "CCMXEND", int64 durationMicros (last video pts
    /// minus first video pts plus one frame), int32 sampleCount.
    /// </summary>
    internal sealed class JMediaMuxer : JObject
    {
        readonly FileStream _file;
        readonly BinaryWriter _writer;
        readonly List<bool> _trackIsAudio = new List<bool>();
        string _state = "initialized";
        int _width, _height, _samples;
        float _frameRate;
        long _firstVideoPts = -1, _lastVideoPts = -1;

        public JMediaMuxer(string path, int outputFormat) : base("android/media/MediaMuxer")
        {
            // Only output format 0 is accepted, and any other value throws
            // IllegalArgumentException, whereas Android's MediaMuxer also takes its other output
            // formats. The file written is always the CCMX container, never a playable media file.
            if (outputFormat != 0) throw JavaWorld.Error("java/lang/IllegalArgumentException", "unsupported output format " + outputFormat);
            _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            _writer = new BinaryWriter(_file, Encoding.ASCII);
        }

        void Expect(string state)
        {
            if (_state != state) throw JavaWorld.Error("java/lang/IllegalStateException", "MediaMuxer is " + _state + ", not " + state);
        }

        public int AddTrack(JMediaFormat format)
        {
            lock (this)
            {
                Expect("initialized");
                bool audio = (format.Values.GetValueOrDefault("mime") as string ?? "").StartsWith("audio/", StringComparison.Ordinal);
                if (!audio && _width == 0)
                {
                    _width = format.Int("width");
                    _height = format.Int("height");
                    _frameRate = format.Int("frame-rate");
                }
                _trackIsAudio.Add(audio);
                return _trackIsAudio.Count - 1;
            }
        }

        public object? Start()
        {
            lock (this)
            {
                Expect("initialized");
                if (_trackIsAudio.Count == 0) throw JavaWorld.Error("java/lang/IllegalStateException", "no track added");
                _writer.Write(Encoding.ASCII.GetBytes("CCMX"));
                _writer.Write(_width);
                _writer.Write(_height);
                _writer.Write(_frameRate);
                _writer.Write(_trackIsAudio.Count);
                foreach (bool audio in _trackIsAudio) _writer.Write(audio ? 1 : 0);
                _state = "started";
                return null;
            }
        }

        public object? WriteSample(int track, JByteBuffer buffer, JBufferInfo info)
        {
            lock (this)
            {
                Expect("started");
                if (track < 0 || track >= _trackIsAudio.Count) throw JavaWorld.Error("java/lang/IllegalArgumentException", "track " + track);
                if (info.Offset < 0 || info.Size < 0 || info.Offset + info.Size > buffer.Capacity)
                    throw JavaWorld.Error("java/lang/IllegalArgumentException", "sample outside its buffer");
                _writer.Write(track);
                _writer.Write(info.PresentationTimeUs);
                _writer.Write(info.Flags);
                _writer.Write(info.Size);
                _writer.Write(buffer.Data, info.Offset, info.Size);
                _samples++;
                if (!_trackIsAudio[track])
                {
                    if (_firstVideoPts < 0) _firstVideoPts = info.PresentationTimeUs;
                    _lastVideoPts = Math.Max(_lastVideoPts, info.PresentationTimeUs);
                }
                return null;
            }
        }

        public object? Stop()
        {
            lock (this)
            {
                Expect("started");
                long frame = _frameRate > 0 ? (long)Math.Round(1_000_000.0 / _frameRate) : 0;
                _writer.Write(Encoding.ASCII.GetBytes("CCMXEND"));
                _writer.Write(_firstVideoPts < 0 ? 0L : _lastVideoPts - _firstVideoPts + frame);
                _writer.Write(_samples);
                _writer.Dispose();
                _state = "stopped";
                return null;
            }
        }

        public object? Release()
        {
            lock (this)
            {
                _writer.Dispose();
                _state = "released";
                return null;
            }
        }
    }
}
