using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BonelabCinematicCamera.Recording.Recovery
{
    /// <summary>
    /// The journal kept beside a clip while it records (<c>&lt;name&gt;.mp4.part.json</c>).
    /// <para>
    /// ClipRecordingSession writes it when the clip is prepared, every few seconds while it
    /// records, and at each state change; it sets MuxerFinalised only once the MP4 container was
    /// closed. The next launch reads it back to decide whether the <c>.part</c> left behind is a
    /// complete file that only missed being published.
    /// </para>
    /// <para>
    /// The format is one flat JSON object. It is written and read by hand so that no serializer
    /// has to exist in the game's runtime.
    /// </para>
    /// </summary>
    public sealed class RecoveryManifest
    {
        public string DisplayName { get; set; }
        public string TempFilePath { get; set; }
        public DateTime StartedLocal { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int FrameRate { get; set; }
        public int BitrateBitsPerSecond { get; set; }
        /// <summary>The AudioMode setting's name when the clip started.</summary>
        public string AudioMode { get; set; }
        /// <summary>The RecordingState name of the last write.</summary>
        public string State { get; set; }
        public long DurationMilliseconds { get; set; }
        public long LastSampleTimestampMicros { get; set; }
        /// <summary>True once the container was closed: the <c>.part</c> is a playable MP4.</summary>
        public bool MuxerFinalised { get; set; }

        /// <summary>The journal as one flat JSON object.</summary>
        public string ToJson()
        {
            var sb = new StringBuilder(512);
            sb.Append('{');
            AppendString(sb, "DisplayName", DisplayName, true);
            AppendString(sb, "TempFilePath", TempFilePath, false);
            // Round-trip form without a zone: the value is the headset's local wall clock.
            AppendString(sb, "StartedLocal",
                StartedLocal.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture), false);
            AppendRaw(sb, "Width", Width.ToString(CultureInfo.InvariantCulture));
            AppendRaw(sb, "Height", Height.ToString(CultureInfo.InvariantCulture));
            AppendRaw(sb, "FrameRate", FrameRate.ToString(CultureInfo.InvariantCulture));
            AppendRaw(sb, "BitrateBitsPerSecond", BitrateBitsPerSecond.ToString(CultureInfo.InvariantCulture));
            AppendString(sb, "AudioMode", AudioMode, false);
            AppendString(sb, "State", State, false);
            AppendRaw(sb, "DurationMilliseconds", DurationMilliseconds.ToString(CultureInfo.InvariantCulture));
            AppendRaw(sb, "LastSampleTimestampMicros", LastSampleTimestampMicros.ToString(CultureInfo.InvariantCulture));
            AppendRaw(sb, "MuxerFinalised", MuxerFinalised ? "true" : "false");
            sb.Append("\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Reads a journal written by <see cref="ToJson"/>. Unknown keys are ignored and missing
        /// ones keep their defaults; text that is not a flat JSON object (a journal cut off by the
        /// crash, say) gives false.
        /// </summary>
        public static bool TryParse(string json, out RecoveryManifest manifest)
        {
            manifest = null;
            Dictionary<string, string> fields;
            if (!TryReadFlatObject(json, out fields)) return false;

            var result = new RecoveryManifest();
            string value;
            if (fields.TryGetValue("DisplayName", out value)) result.DisplayName = value;
            if (fields.TryGetValue("TempFilePath", out value)) result.TempFilePath = value;
            DateTime started;
            if (fields.TryGetValue("StartedLocal", out value) && DateTime.TryParse(value,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out started))
                result.StartedLocal = started;
            result.Width = (int) ReadLong(fields, "Width");
            result.Height = (int) ReadLong(fields, "Height");
            result.FrameRate = (int) ReadLong(fields, "FrameRate");
            result.BitrateBitsPerSecond = (int) ReadLong(fields, "BitrateBitsPerSecond");
            if (fields.TryGetValue("AudioMode", out value)) result.AudioMode = value;
            if (fields.TryGetValue("State", out value)) result.State = value;
            result.DurationMilliseconds = ReadLong(fields, "DurationMilliseconds");
            result.LastSampleTimestampMicros = ReadLong(fields, "LastSampleTimestampMicros");
            result.MuxerFinalised = fields.TryGetValue("MuxerFinalised", out value) && value == "true";
            manifest = result;
            return true;
        }

        private static long ReadLong(Dictionary<string, string> fields, string key)
        {
            string text;
            long number;
            return fields.TryGetValue(key, out text)
                   && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                ? number : 0;
        }

        private static void AppendRaw(StringBuilder sb, string key, string rawValue)
        {
            sb.Append(",\n  \"").Append(key).Append("\": ").Append(rawValue);
        }

        private static void AppendString(StringBuilder sb, string key, string value, bool first)
        {
            sb.Append(first ? "\n  \"" : ",\n  \"").Append(key).Append("\": ");
            if (value == null) { sb.Append("null"); return; }
            sb.Append('"');
            foreach (char c in value)
            {
                // Paths and names only need the escapes JSON requires; backslashes matter for a
                // Windows path off the headset.
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int) c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Reads <c>{"key": value, ...}</c> where every value is a string, number, true, false or
        /// null. Strings come back unescaped, null as a null entry, the rest as their raw text.
        /// </summary>
        private static bool TryReadFlatObject(string json, out Dictionary<string, string> fields)
        {
            fields = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json)) return false;
            int i = 0;
            SkipSpace(json, ref i);
            if (i >= json.Length || json[i] != '{') return false;
            i++;
            SkipSpace(json, ref i);
            if (i < json.Length && json[i] == '}') return true;
            while (i < json.Length)
            {
                string key;
                if (!TryReadString(json, ref i, out key)) return false;
                SkipSpace(json, ref i);
                if (i >= json.Length || json[i] != ':') return false;
                i++;
                SkipSpace(json, ref i);
                if (i >= json.Length) return false;

                string value;
                if (json[i] == '"')
                {
                    if (!TryReadString(json, ref i, out value)) return false;
                }
                else
                {
                    int start = i;
                    while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
                    value = json.Substring(start, i - start);
                    if (value.Length == 0) return false;
                    if (value == "null") value = null;
                }
                fields[key] = value;

                SkipSpace(json, ref i);
                if (i >= json.Length) return false;
                if (json[i] == '}') return true;
                if (json[i] != ',') return false;
                i++;
                SkipSpace(json, ref i);
            }
            // The text ended before the closing brace: a journal cut off mid-write.
            return false;
        }

        private static void SkipSpace(string json, ref int i)
        {
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        }

        private static bool TryReadString(string json, ref int i, out string value)
        {
            value = null;
            if (i >= json.Length || json[i] != '"') return false;
            i++;
            var sb = new StringBuilder();
            while (i < json.Length)
            {
                char c = json[i++];
                if (c == '"') { value = sb.ToString(); return true; }
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= json.Length) return false;
                char escape = json[i++];
                switch (escape)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        if (i + 4 > json.Length || !int.TryParse(json.Substring(i, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out code)) return false;
                        sb.Append((char) code);
                        i += 4;
                        break;
                    // '"', '\\' and '/' stand for themselves.
                    default: sb.Append(escape); break;
                }
            }
            return false;
        }
    }
}
