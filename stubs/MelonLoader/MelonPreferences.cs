// Stand-in for MelonLoader (not the real mod loader): preferences kept in a file of "[Category]" and "key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        /// <summary>The shared file a category uses until SetFilePath gives it its own.</summary>
        public static string? DefaultFilePath => string.IsNullOrEmpty(MelonEnvironment.UserDataDirectory)
            ? null : Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        /// <summary>A fresh category each call; its stored values are read from the shared file. The latest per identifier is the one Save writes.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string? display_name = null)
            => Categories[identifier] = new MelonPreferences_Category(identifier);

        /// <summary>Writes every category to its file; the loader calls it when the game quits.</summary>
        public static void Save()
        {
            foreach (MelonPreferences_Category category in Categories.Values) category.SaveToFile(false);
        }
    }

    public sealed class MelonPreferences_Category
    {
        readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();
        Dictionary<string, string> _stored;

        /// <summary>
        /// Only the identifier is kept here; the display_name passed to CreateCategory is dropped,
        /// whereas MelonLoader stores it on the category as its DisplayName.
        /// </summary>
        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
            FilePath = MelonPreferences.DefaultFilePath;
            _stored = PreferencesFile.ReadSection(FilePath, identifier);
        }

        public string Identifier { get; }
        public string? FilePath { get; private set; }
        public IReadOnlyList<MelonPreferences_Entry> Entries => _entries;

        /// <summary>With autoload the file's stored values are read and given to the entries that exist and those created later.</summary>
        public void SetFilePath(string filepath, bool autoload = true, bool printmsg = true)
        {
            FilePath = filepath;
            if (!autoload) return;
            _stored = PreferencesFile.ReadSection(filepath, Identifier);
            foreach (MelonPreferences_Entry entry in _entries)
                if (_stored.TryGetValue(entry.Identifier, out string? raw)) entry.Load(raw);
        }

        /// <summary>
        /// display_name and description are accepted but ignored in this stub, while MelonLoader
        /// keeps them on the entry as its DisplayName and Description.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null, string? description = null)
        {
            if (GetEntry(identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            if (_stored.TryGetValue(identifier, out string? raw)) entry.Load(raw);
            _entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry? GetEntry(string identifier) => _entries.Find(e => e.Identifier == identifier);

        public void SaveToFile(bool printmsg = true)
        {
            if (FilePath == null) return;
            var lines = new List<string>();
            foreach (MelonPreferences_Entry entry in _entries) lines.Add(entry.Identifier + " = " + entry.Save());
            PreferencesFile.WriteSection(FilePath, Identifier, lines);
            if (printmsg) MelonLogger.Msg("Preferences saved to " + FilePath);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        public abstract void ResetToDefault();
        internal abstract string Save();
        internal abstract void Load(string raw);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }

        public override void ResetToDefault() => Value = DefaultValue;

        internal override string Save() => Value switch
        {
            null => "\"\"",
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            object o => o.ToString() ?? "",
        };

        /// <summary>A value that does not parse leaves the entry as it is.</summary>
        internal override void Load(string raw)
        {
            try
            {
                if (typeof(T) == typeof(string)) Value = (T)(object)Unquote(raw);
                else if (typeof(T).IsEnum) Value = (T)Enum.Parse(typeof(T), raw, true);
                else if (typeof(T) == typeof(bool)) Value = (T)(object)bool.Parse(raw);
                else Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }

        static string Unquote(string raw)
        {
            if (raw.Length < 2 || raw[0] != '"' || raw[raw.Length - 1] != '"') return raw;
            var text = new StringBuilder();
            for (int i = 1; i < raw.Length - 1; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length - 1)
                {
                    c = raw[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                text.Append(c);
            }
            return text.ToString();
        }
    }

    /// <summary>The file: "[Category]" lines start sections, "key = value" lines follow; '#' lines are comments.</summary>
    static class PreferencesFile
    {
        public static Dictionary<string, string> ReadSection(string? path, string section)
        {
            var values = new Dictionary<string, string>();
            if (path == null || !File.Exists(path)) return values;
            string? current = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { current = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (current == section && eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        /// <summary>Replaces (or appends) one section and keeps the file's other sections as they were.</summary>
        public static void WriteSection(string path, string section, List<string> lines)
        {
            var output = new List<string>();
            bool inOurs = false, written = false;
            if (File.Exists(path))
            {
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inOurs = line.Substring(1, line.Length - 2).Trim() == section;
                        if (inOurs && !written) { Append(output, section, lines); written = true; }
                        if (inOurs) continue;
                    }
                    if (!inOurs) output.Add(rawLine);
                }
            }
            if (!written) Append(output, section, lines);
            string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (dir != null) Directory.CreateDirectory(dir);
            File.WriteAllLines(path, output);
        }

        static void Append(List<string> output, string section, List<string> lines)
        {
            if (output.Count > 0 && output[output.Count - 1].Trim().Length != 0) output.Add("");
            output.Add("[" + section + "]");
            output.AddRange(lines);
        }
    }
}
