// Stand-in for MelonLoader (not the real mod loader): the logger, writing to the console and a log file.
using System;
using System.IO;
using MelonLoader.Utils;

namespace MelonLoader
{
    public class MelonLogger
    {
        static readonly object Gate = new object();

        /// <summary>The log file: "MelonLoader.log" in <see cref="MelonEnvironment.UserDataDirectory"/>.</summary>
        public static string? LogFilePath => string.IsNullOrEmpty(MelonEnvironment.UserDataDirectory)
            ? null : Path.Combine(MelonEnvironment.UserDataDirectory, "MelonLoader.log");

        public static void Msg(string message) => Write(null, "", message);
        public static void Warning(string message) => Write(null, "WARNING", message);
        public static void Error(string message) => Write(null, "ERROR", message);

        static void Write(string? source, string level, string message)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] "
                + (source == null ? "" : "[" + source + "] ")
                + (level.Length == 0 ? "" : "[" + level + "] ") + message;
            lock (Gate)
            {
                Console.WriteLine(line);
                string? path = LogFilePath;
                if (path == null) return;
                try
                {
                    string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
                    if (dir != null) Directory.CreateDirectory(dir);
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (Exception) { } // a log that cannot be written must not stop the caller
            }
        }

        /// <summary>A named logger (a mod's LoggerInstance).</summary>
        public class Instance
        {
            public Instance(string name) { Name = name; }

            public string Name { get; }

            public void Msg(string message) => Write(Name, "", message);
            public void Warning(string message) => Write(Name, "WARNING", message);
            public void Error(string message) => Write(Name, "ERROR", message);
        }
    }
}
