/*
 * Defines the payloads for replica props, gallery state, gallery and camera commands, camera state
 * and video frames, and encodes each as one '|'-separated string headed by its tag. Free text
 * travels as UTF-8 Base64, whose alphabet has no '|', '~' or space, so it cannot break the field
 * split; numbers use the invariant culture. Each decoder checks the tag, field count and a
 * non-zero entity id, plus a length cap where it has one, while some secondary fields fall back to
 * 0 or empty. Frames are split by SplitVideoFrame, parsed by TryDecodeVideoChunk and rejoined by
 * VideoFrameAssembler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BonelabCinematicCamera.Fusion
{
    /// <summary>
    /// A replica prop's identity: its kind and its creator.
    /// </summary>
    public sealed class PropDescriptorPayload
    {
        public ushort EntityId { get; set; }
        public FusionPropKind Kind { get; set; }
        public string CreatorName { get; set; }
    }

    /// <summary>
    /// The gallery's state as the host holds it, with the thumbnails of the current page.
    /// </summary>
    public sealed class GalleryStatePayload
    {
        public ushort EntityId { get; set; }
        public GalleryNetworkMode Mode { get; set; }
        public int SelectedIndex { get; set; }
        public int TotalClips { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public string ClipTitle { get; set; }
        public float Duration { get; set; }
        public float PlaybackTime { get; set; }
        public int AspectRatio { get; set; }
        public string CreatorName { get; set; }
        public string MediaKey { get; set; }
        /// <summary>
        /// Both lists start empty, and the encoder also tolerates either being set to null.
        /// </summary>
        public List<string> MediaSources { get; set; } = new List<string>();
        public List<GalleryItemSummary> PageItems { get; set; } = new List<GalleryItemSummary>();
    }

    /// <summary>
    /// One thumbnail of a gallery page.
    /// </summary>
    public sealed class GalleryItemSummary
    {
        public int Index { get; set; }
        public string Title { get; set; }
        public string DurationText { get; set; }
        public string DateText { get; set; }
        public string ResolutionText { get; set; }
    }

    /// <summary>
    /// A gallery control action, with the clip index it refers to.
    /// </summary>
    public sealed class GalleryCommandPayload
    {
        public ushort EntityId { get; set; }
        public GalleryCommand Command { get; set; }
        public int ClipIndex { get; set; }
        public string SenderName { get; set; }
    }

    public sealed class CameraCommandPayload
    {
        public ushort EntityId { get; set; }
        public CameraCommand Command { get; set; }
        public int Value { get; set; }
        public string SenderName { get; set; }
    }

    public sealed class CameraStatePayload
    {
        public ushort EntityId { get; set; }
        public bool Recording { get; set; }
        public bool Frozen { get; set; }
        public float ElapsedSeconds { get; set; }
        public string StatusText { get; set; }
        public string PresetName { get; set; }
        public string CreatorName { get; set; }
        public bool Driven { get; set; }
    }

    /// <summary>
    /// One video frame as a JPEG, carried as one announcement per chunk and reassembled on
    /// arrival.
    /// </summary>
    public sealed class GalleryFramePayload
    {
        public ushort EntityId { get; set; }
        public int FrameId { get; set; }
        public int AspectRatio { get; set; }
        public byte[] Jpeg { get; set; }
    }

    public static class FusionWire
    {
        /// <summary>
        /// Each tag is matched by ordinal equality against the first field, so a message carrying
        /// any other tag, including a different trailing digit, is rejected.
        /// </summary>
        public const string DescriptorTag = "BCCPROP1";
        public const string GalleryStateTag = "BCCGAL1";
        public const string GalleryCommandTag = "BCCCMD1";
        public const string CameraCommandTag = "BCCCAM1";
        public const string CameraStateTag = "BCCCST1";
        public const string VideoFrameTag = "BCCVID1";

        // Chunk this many Base64 characters per announcement (480 bytes of frame data each).
        public const int VideoChunkCharacters = 640;
        // Largest JPEG frame that is sent or accepted.
        public const int MaximumVideoFrameBytes = 98304;

        /// <summary>
        /// Produces TAG|entity|kind|name, with the creator name cleaned (falling back to "Player")
        /// and then Base64-encoded. Entity 7 and kind value 2 give "BCCPROP1|7|2|" plus the encoded
        /// name. A null descriptor gives an empty string, which every decoder rejects.
        /// </summary>
        public static string EncodeDescriptor(PropDescriptorPayload descriptor)
        {
            if (descriptor == null) return string.Empty;
            string safeName = FusionDisplayNames.CleanUsername(descriptor.CreatorName, "Player");
            return DescriptorTag + "|"
                + descriptor.EntityId.ToString(CultureInfo.InvariantCulture) + "|"
                + ((int)descriptor.Kind).ToString(CultureInfo.InvariantCulture) + "|"
                + EncodeBase64(safeName);
        }

        public static bool TryDecodeDescriptor(string payload, out PropDescriptorPayload descriptor)
        {
            descriptor = null;
            if (string.IsNullOrEmpty(payload) || payload.Length > 512) return false;
            string[] parts = payload.Split('|');
            // Requires exactly four fields; the name cannot add separators because Base64 never
            // contains '|'.
            if (parts.Length != 4 || !string.Equals(parts[0], DescriptorTag, StringComparison.Ordinal)) return false;
            ushort entityId;
            if (!TryEntityId(parts[1], out entityId)) return false;
            int kindValue;
            // The kind must be a defined FusionPropKind value, not just any integer.
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out kindValue)
                || !Enum.IsDefined(typeof(FusionPropKind), kindValue)) return false;
            string name;
            try
            {
                byte[] bytes = Convert.FromBase64String(parts[3]);
                // More than 128 decoded bytes, or text that is not valid Base64, rejects the whole
                // descriptor.
                if (bytes.Length > 128) return false;
                name = Encoding.UTF8.GetString(bytes);
            }
            catch { return false; }
            descriptor = new PropDescriptorPayload
            {
                EntityId = entityId,
                Kind = (FusionPropKind)kindValue,
                CreatorName = FusionDisplayNames.CleanUsername(name, "Player"),
            };
            return true;
        }

        /// <summary>
        /// Writes fifteen fixed fields, indexes 0 to 14: tag, entity, mode, selected index, total
        /// clips, page, page count, title, duration, playback time, aspect, creator, media key,
        /// sources and item count. Then it writes one field per page item with five '~'-separated
        /// subfields: the index first, then four Base64 texts.
        /// </summary>
        public static string EncodeGalleryState(GalleryStatePayload state)
        {
            if (state == null) return string.Empty;
            StringBuilder builder = new StringBuilder(256);
            builder.Append(GalleryStateTag).Append('|');
            builder.Append(state.EntityId.ToString(CultureInfo.InvariantCulture)).Append('|');
            builder.Append(((int)state.Mode).ToString(CultureInfo.InvariantCulture)).Append('|');
            builder.Append(state.SelectedIndex.ToString(CultureInfo.InvariantCulture)).Append('|');
            builder.Append(state.TotalClips.ToString(CultureInfo.InvariantCulture)).Append('|');
            builder.Append(state.CurrentPage.ToString(CultureInfo.InvariantCulture)).Append('|');
            builder.Append(state.TotalPages.ToString(CultureInfo.InvariantCulture)).Append('|');
            builder.Append(EncodeBase64(state.ClipTitle ?? string.Empty)).Append('|');
            // Duration and playback time are rounded to one decimal, so 12.36 is sent as "12.4".
            builder.Append(state.Duration.ToString("0.0", CultureInfo.InvariantCulture)).Append('|');
            builder.Append(state.PlaybackTime.ToString("0.0", CultureInfo.InvariantCulture)).Append('|');
            builder.Append(state.AspectRatio.ToString(CultureInfo.InvariantCulture)).Append('|');
            builder.Append(EncodeBase64(state.CreatorName ?? string.Empty)).Append('|');
            builder.Append(EncodeBase64(state.MediaKey ?? string.Empty)).Append('|');
            // Sources are joined with single spaces, and the joined string is Base64-encoded as
            // one field.
            builder.Append(EncodeBase64(JoinSources(state.MediaSources))).Append('|');
            int summaryCount = state.PageItems != null ? state.PageItems.Count : 0;
            builder.Append(summaryCount.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < summaryCount; i++)
            {
                GalleryItemSummary item = state.PageItems[i];
                if (item == null) continue;
                builder.Append('|');
                builder.Append(item.Index.ToString(CultureInfo.InvariantCulture)).Append('~');
                builder.Append(EncodeBase64(item.Title ?? string.Empty)).Append('~');
                builder.Append(EncodeBase64(item.DurationText ?? string.Empty)).Append('~');
                builder.Append(EncodeBase64(item.DateText ?? string.Empty)).Append('~');
                builder.Append(EncodeBase64(item.ResolutionText ?? string.Empty));
            }
            return builder.ToString();
        }

        public static bool TryDecodeGalleryState(string payload, out GalleryStatePayload state)
        {
            state = null;
            // Accepts up to 4096 characters with at least the fifteen fixed fields; item fields
            // beyond them are optional.
            if (string.IsNullOrEmpty(payload) || payload.Length > 4096) return false;
            string[] parts = payload.Split('|');
            if (parts.Length < 15 || !string.Equals(parts[0], GalleryStateTag, StringComparison.Ordinal)) return false;
            ushort entityId;
            if (!TryEntityId(parts[1], out entityId)) return false;

            int modeValue;
            int selectedIndex;
            int totalClips;
            int currentPage;
            int totalPages;
            int summaryCount;
            // The five leading integers must parse, or the whole state is rejected.
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out modeValue)) return false;
            if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out selectedIndex)) return false;
            if (!int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out totalClips)) return false;
            if (!int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out currentPage)) return false;
            if (!int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out totalPages)) return false;

            float duration;
            float playback;
            int aspect;
            // These secondary numbers are not checked: a failed parse leaves 0, so an unreadable
            // duration becomes 0 s and an unreadable item count means no items.
            float.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out duration);
            float.TryParse(parts[9], NumberStyles.Float, CultureInfo.InvariantCulture, out playback);
            int.TryParse(parts[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out aspect);
            int.TryParse(parts[14], NumberStyles.Integer, CultureInfo.InvariantCulture, out summaryCount);

            state = new GalleryStatePayload
            {
                EntityId = entityId,
                Mode = (GalleryNetworkMode)modeValue,
                SelectedIndex = selectedIndex,
                TotalClips = totalClips,
                CurrentPage = currentPage,
                TotalPages = totalPages,
                ClipTitle = DecodeBase64(parts[7]),
                Duration = duration,
                PlaybackTime = playback,
                AspectRatio = aspect,
                CreatorName = DecodeBase64(parts[11]),
                MediaKey = DecodeBase64(parts[12]),
                MediaSources = SplitSources(DecodeBase64(parts[13])),
                PageItems = new List<GalleryItemSummary>(),
            };
            // Stops at the declared count or at the last field present, whichever comes first. An
            // item with fewer than five subfields or a non-numeric index is skipped rather than
            // failing the state.
            for (int cursor = 0; cursor < summaryCount && 15 + cursor < parts.Length; cursor++)
            {
                string[] fields = parts[15 + cursor].Split('~');
                if (fields.Length < 5) continue;
                int itemIndex;
                if (!int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out itemIndex)) continue;
                state.PageItems.Add(new GalleryItemSummary
                {
                    Index = itemIndex,
                    Title = DecodeBase64(fields[1]),
                    DurationText = DecodeBase64(fields[2]),
                    DateText = DecodeBase64(fields[3]),
                    ResolutionText = DecodeBase64(fields[4]),
                });
            }
            return true;
        }

        /// <summary>
        /// Drops blank entries and trims the rest, so entries "a", " " and " b " give "a b"; null
        /// or empty input gives an empty string.
        /// </summary>
        private static string JoinSources(List<string> sources)
        {
            if (sources == null || sources.Count == 0) return string.Empty;
            StringBuilder builder = new StringBuilder(64);
            for (int i = 0; i < sources.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(sources[i])) continue;
                if (builder.Length > 0) builder.Append(' ');
                builder.Append(sources[i].Trim());
            }
            return builder.ToString();
        }

        private static List<string> SplitSources(string value)
        {
            List<string> sources = new List<string>();
            if (string.IsNullOrWhiteSpace(value)) return sources;
            string[] parts = value.Split(' ');
            for (int i = 0; i < parts.Length; i++)
            {
                string source = parts[i].Trim();
                if (source.Length == 0 || source.Length > 128) continue;
                if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) sources.Add(source);
            }
            return sources;
        }

        /// <summary>
        /// Five fields: TAG|entity|command|clip index|sender, with the sender Base64-encoded.
        /// </summary>
        public static string EncodeGalleryCommand(GalleryCommandPayload command)
        {
            if (command == null) return string.Empty;
            return GalleryCommandTag + "|"
                + command.EntityId.ToString(CultureInfo.InvariantCulture) + "|"
                + ((int)command.Command).ToString(CultureInfo.InvariantCulture) + "|"
                + command.ClipIndex.ToString(CultureInfo.InvariantCulture) + "|"
                + EncodeBase64(command.SenderName ?? string.Empty);
        }

        public static bool TryDecodeGalleryCommand(string payload, out GalleryCommandPayload command)
        {
            command = null;
            if (string.IsNullOrEmpty(payload) || payload.Length > 256) return false;
            string[] parts = payload.Split('|');
            if (parts.Length < 4 || !string.Equals(parts[0], GalleryCommandTag, StringComparison.Ordinal)) return false;
            ushort entityId;
            if (!TryEntityId(parts[1], out entityId)) return false;
            int commandValue;
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out commandValue)
                || !Enum.IsDefined(typeof(GalleryCommand), commandValue)) return false;
            int clipIndex = 0;
            string sender;
            // Four fields are accepted as well as five. With four, the fourth field is the sender
            // and the clip index stays 0, so "BCCCMD1|5|1|" followed by an encoded name targets
            // clip 0.
            if (parts.Length >= 5)
            {
                // An unreadable clip index is not an error; it leaves 0.
                int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out clipIndex);
                sender = DecodeBase64(parts[4]);
            }
            else sender = DecodeBase64(parts[3]);
            command = new GalleryCommandPayload
            {
                EntityId = entityId,
                Command = (GalleryCommand)commandValue,
                ClipIndex = clipIndex,
                SenderName = sender,
            };
            return true;
        }

        /// <summary>
        /// Uses the same five-field layout as gallery commands, with a free integer value in place
        /// of the clip index.
        /// </summary>
        public static string EncodeCameraCommand(CameraCommandPayload command)
        {
            if (command == null) return string.Empty;
            return CameraCommandTag + "|"
                + command.EntityId.ToString(CultureInfo.InvariantCulture) + "|"
                + ((int)command.Command).ToString(CultureInfo.InvariantCulture) + "|"
                + command.Value.ToString(CultureInfo.InvariantCulture) + "|"
                + EncodeBase64(command.SenderName ?? string.Empty);
        }

        public static bool TryDecodeCameraCommand(string payload, out CameraCommandPayload command)
        {
            command = null;
            if (string.IsNullOrEmpty(payload) || payload.Length > 256) return false;
            string[] parts = payload.Split('|');
            // At least five fields are required here; there is no four-field form as for gallery
            // commands.
            if (parts.Length < 5 || !string.Equals(parts[0], CameraCommandTag, StringComparison.Ordinal)) return false;
            ushort entityId;
            if (!TryEntityId(parts[1], out entityId)) return false;
            int commandValue;
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out commandValue)
                || !Enum.IsDefined(typeof(CameraCommand), commandValue)) return false;
            int value;
            // An unreadable value leaves 0 rather than rejecting the command.
            int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            command = new CameraCommandPayload
            {
                EntityId = entityId,
                Command = (CameraCommand)commandValue,
                Value = value,
                SenderName = DecodeBase64(parts[4]),
            };
            return true;
        }

        /// <summary>
        /// Writes nine fields, with flags as "1" or "0" and elapsed time rounded to one decimal.
        /// </summary>
        public static string EncodeCameraState(CameraStatePayload state)
        {
            if (state == null) return string.Empty;
            return CameraStateTag + "|"
                + state.EntityId.ToString(CultureInfo.InvariantCulture) + "|"
                + (state.Recording ? "1" : "0") + "|"
                + (state.Frozen ? "1" : "0") + "|"
                + state.ElapsedSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "|"
                + EncodeBase64(state.StatusText ?? string.Empty) + "|"
                + EncodeBase64(state.PresetName ?? string.Empty) + "|"
                + EncodeBase64(state.CreatorName ?? string.Empty) + "|"
                + (state.Driven ? "1" : "0");
        }

        public static bool TryDecodeCameraState(string payload, out CameraStatePayload state)
        {
            state = null;
            if (string.IsNullOrEmpty(payload) || payload.Length > 512) return false;
            string[] parts = payload.Split('|');
            // Eight fields suffice; the ninth, Driven, is optional and reads false when absent.
            if (parts.Length < 8 || !string.Equals(parts[0], CameraStateTag, StringComparison.Ordinal)) return false;
            ushort entityId;
            if (!TryEntityId(parts[1], out entityId)) return false;
            float elapsed;
            // An unreadable elapsed time leaves 0.
            float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out elapsed);
            state = new CameraStatePayload
            {
                EntityId = entityId,
                Recording = string.Equals(parts[2], "1", StringComparison.Ordinal),
                Frozen = string.Equals(parts[3], "1", StringComparison.Ordinal),
                ElapsedSeconds = elapsed,
                StatusText = DecodeBase64(parts[5]),
                PresetName = DecodeBase64(parts[6]),
                CreatorName = DecodeBase64(parts[7]),
                Driven = parts.Length > 8 && string.Equals(parts[8], "1", StringComparison.Ordinal),
            };
            return true;
        }

        /// <summary>
        /// Splits a JPEG into ordered announcements, or returns an empty list if it is too
        /// large to be sent.
        /// </summary>
        public static List<string> SplitVideoFrame(ushort entityId, int frameId, int aspectRatio, byte[] jpeg)
        {
            List<string> chunks = new List<string>();
            // Entity 0 is never sent, matching the decoders, which reject it.
            if (entityId == 0 || jpeg == null || jpeg.Length == 0) return chunks;
            if (jpeg.Length > MaximumVideoFrameBytes) return chunks;
            string encoded = Convert.ToBase64String(jpeg);
            // Ceiling division: a 1000-byte JPEG becomes 1336 Base64 characters, so (1336 + 639) /
            // 640 = 3 chunks of 640, 640 and 56 characters. The 98304-byte maximum gives 131072
            // characters and 205 chunks.
            int chunkCount = (encoded.Length + VideoChunkCharacters - 1) / VideoChunkCharacters;
            // Each chunk is TAG|entity|frame|index|count|aspect|data, seven fields. Count and
            // aspect are repeated in every chunk, so any chunk can start reassembly.
            string header = VideoFrameTag + "|"
                + entityId.ToString(CultureInfo.InvariantCulture) + "|"
                + frameId.ToString(CultureInfo.InvariantCulture) + "|";
            string tail = "|" + chunkCount.ToString(CultureInfo.InvariantCulture) + "|"
                + aspectRatio.ToString(CultureInfo.InvariantCulture) + "|";
            for (int cursor = 0; cursor < chunkCount; cursor++)
            {
                int start = cursor * VideoChunkCharacters;
                // Only the last chunk can be shorter than the chunk size.
                int length = Math.Min(VideoChunkCharacters, encoded.Length - start);
                chunks.Add(header + cursor.ToString(CultureInfo.InvariantCulture) + tail
                    + encoded.Substring(start, length));
            }
            return chunks;
        }

        /// <summary>
        /// One parsed chunk message: Index lies in 0 to Count - 1, and Data is a non-empty Base64
        /// fragment not yet validated.
        /// </summary>
        public sealed class VideoChunk
        {
            public ushort EntityId;
            public int FrameId;
            public int AspectRatio;
            public int Index;
            public int Count;
            public string Data;
        }

        public static bool TryDecodeVideoChunk(string payload, out VideoChunk chunk)
        {
            chunk = null;
            if (string.IsNullOrEmpty(payload)) return false;
            string[] parts = payload.Split('|');
            // Requires exactly seven fields; there is no character cap, but chunk data containing
            // '|' fails this check.
            if (parts.Length != 7 || !string.Equals(parts[0], VideoFrameTag, StringComparison.Ordinal)) return false;
            ushort entityId;
            if (!TryEntityId(parts[1], out entityId)) return false;
            int frameId;
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out frameId)) return false;
            int index;
            if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0) return false;
            int count;
            if (!int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count <= 0
                || index >= count) return false;
            if (string.IsNullOrEmpty(parts[6])) return false;
            // Bounds the declared chunk count: count * 640 may not exceed 196608, so at most 307
            // chunks, which also bounds the array Accept allocates.
            if ((long)count * VideoChunkCharacters > MaximumVideoFrameBytes * 2L) return false;
            int aspect;
            // An unreadable aspect leaves 0.
            int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out aspect);
            chunk = new VideoChunk
            {
                EntityId = entityId,
                FrameId = frameId,
                AspectRatio = aspect,
                Index = index,
                Count = count,
                Data = parts[6],
            };
            return true;
        }

        /// <summary>
        /// NumberStyles.None accepts only plain digits, with no sign or whitespace. Values above
        /// 65535 fail to parse, and 0 is rejected as no entity.
        /// </summary>
        private static bool TryEntityId(string text, out ushort entityId)
        {
            return ushort.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out entityId)
                && entityId != 0;
        }

        /// <summary>
        /// Null and empty both encode to an empty field, and DecodeBase64 returns empty for it, so
        /// a null string arrives as "".
        /// </summary>
        public static string EncodeBase64(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Malformed Base64 becomes an empty string instead of throwing, so one bad text field does
        /// not reject its message.
        /// </summary>
        public static string DecodeBase64(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
            catch { return string.Empty; }
        }
    }

    /// <summary>
    /// Reassembles chunked video frames. When more partial frames are pending than the limit,
    /// the oldest ones are dropped.
    /// </summary>
    public sealed class VideoFrameAssembler
    {
        /// <summary>
        /// Clamped to at least 1 in the constructor.
        /// </summary>
        private readonly int _maximumTrackedFrames;
        /// <summary>
        /// Holds partial frames keyed by entity and frame id; entries leave on completion, when
        /// pruned, or on Clear.
        /// </summary>
        private readonly Dictionary<long, Partial> _partials = new Dictionary<long, Partial>();

        public VideoFrameAssembler(int maximumTrackedFrames = 4)
        {
            _maximumTrackedFrames = Math.Max(1, maximumTrackedFrames);
        }

        public int PendingCount { get { return _partials.Count; } }

        public void Clear()
        {
            _partials.Clear();
        }

        public GalleryFramePayload Accept(FusionWire.VideoChunk chunk)
        {
            if (chunk == null || chunk.Data == null) return null;
            // Packs the entity id into the high 32 bits and the frame id's raw bits into the low
            // 32, so entity 3 and frame 10 give 12884901898. The uint cast keeps a negative frame
            // id from sign-extending over the entity bits.
            long key = ((long)chunk.EntityId << 32) | (uint)chunk.FrameId;
            Partial partial;
            // A known key with a different chunk count starts over, discarding the chunks gathered
            // so far for that key.
            if (!_partials.TryGetValue(key, out partial) || partial.Chunks.Length != chunk.Count)
            {
                partial = new Partial
                {
                    FrameId = chunk.FrameId,
                    AspectRatio = chunk.AspectRatio,
                    Chunks = new string[chunk.Count],
                };
                _partials[key] = partial;
            }
            // Index must lie within Count, as TryDecodeVideoChunk ensures. A repeated chunk is
            // ignored and the first data is kept, so Received counts distinct indexes.
            if (partial.Chunks[chunk.Index] == null)
            {
                partial.Chunks[chunk.Index] = chunk.Data;
                partial.Received++;
            }
            if (partial.Received < partial.Chunks.Length)
            {
                // Pruning runs only while a frame is still incomplete; a completed frame is
                // removed from the map before building.
                DropOldestBeyondLimit();
                return null;
            }
            _partials.Remove(key);
            return Build(chunk.EntityId, partial);
        }

        /// <summary>
        /// "Oldest" means the lowest frame id across all entities, not the earliest arrival. The
        /// loop removes one partial per pass until the limit holds, and this can remove the partial
        /// that just received a chunk.
        /// </summary>
        private void DropOldestBeyondLimit()
        {
            while (_partials.Count > _maximumTrackedFrames)
            {
                long oldestKey = 0;
                int oldestFrame = int.MaxValue;
                bool any = false;
                foreach (KeyValuePair<long, Partial> pair in _partials)
                {
                    if (pair.Value == null || pair.Value.FrameId >= oldestFrame) continue;
                    oldestFrame = pair.Value.FrameId;
                    oldestKey = pair.Key;
                    any = true;
                }
                if (!any) return;
                _partials.Remove(oldestKey);
            }
        }

        /// <summary>
        /// Concatenates the chunks in index order and decodes them. Malformed Base64, or a result
        /// that is empty or above the maximum, gives null, and since the partial was already
        /// removed, that frame is lost.
        /// </summary>
        private static GalleryFramePayload Build(ushort entityId, Partial partial)
        {
            try
            {
                StringBuilder builder = new StringBuilder(partial.Chunks.Length * FusionWire.VideoChunkCharacters);
                for (int i = 0; i < partial.Chunks.Length; i++) builder.Append(partial.Chunks[i]);
                byte[] jpeg = Convert.FromBase64String(builder.ToString());
                if (jpeg.Length == 0 || jpeg.Length > FusionWire.MaximumVideoFrameBytes) return null;
                return new GalleryFramePayload
                {
                    EntityId = entityId,
                    FrameId = partial.FrameId,
                    AspectRatio = partial.AspectRatio,
                    Jpeg = jpeg,
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Received counts the filled slots in Chunks; the frame is complete when it equals
        /// Chunks.Length.
        /// </summary>
        private sealed class Partial
        {
            public int FrameId;
            public int AspectRatio;
            public int Received;
            public string[] Chunks;
        }
    }
}
