using System;
using System.IO;
using System.Threading;

namespace BonelabCinematicCamera.Core
{
    // The last step reached in this log marks where a crash happened, since the process may
    // go before anything was flushed to the player's log.
    //
    // The stream is opened with FileShare.ReadWrite and every line is flushed to disk, so the
    // file stays readable while the game is running and the tail is never lost to a half-filled
    // buffer. Two copies are kept: the current session, and the previous one, which is the one
    // worth reading after a crash.
    public static class Breadcrumbs
    {
        private const int MaxLines = 20000;
        private const string FileName = "breadcrumbs.trace";
        private const string PreviousFileName = "breadcrumbs-previous.trace";
        private static readonly object Gate = new object();

        private static FileStream _stream;
        private static StreamWriter _writer;
        private static int _lines;
        private static bool _disabled;

        public static void Initialise(string directory)
        {
            lock (Gate)
            {
                // Releases any earlier handle when Initialise runs again.
                Close();
                _disabled = false;
                _lines = 0;

                try
                {
                    if (string.IsNullOrEmpty(directory)) { _disabled = true; return; }
                    Directory.CreateDirectory(directory);

                    string current = Path.Combine(directory, FileName);
                    // Copy before FileMode.Create below truncates the file, since after a crash
                    // this copy holds the last steps reached.
                    if (File.Exists(current))
                        File.Copy(current, Path.Combine(directory, PreviousFileName), true);

                    _stream = new FileStream(current, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    _writer = new StreamWriter(_stream) { AutoFlush = false };
                }
                catch (Exception)
                {
                    _disabled = true;
                    Close();
                }
            }

            Mark("session start, Cinematic Camera 1.15.2");
        }

        public static void Mark(string step)
        {
            if (_disabled || step == null) return;
            lock (Gate)
            {
                // Past MaxLines, steps are dropped silently until the next Initialise, which caps
                // the file size.
                if (_writer == null || _lines >= MaxLines) return;
                try
                {
                    _writer.Write(DateTime.Now.ToString("HH:mm:ss.fff"));
                    _writer.Write(" [");
                    _writer.Write(Thread.CurrentThread.ManagedThreadId);
                    _writer.Write("] ");
                    _writer.WriteLine(step);
                    _writer.Flush();
                    // Writer.Flush only reaches the FileStream, while Flush(true) also pushes the
                    // OS buffer to disk, so the line survives a killed process.
                    _stream.Flush(true);
                    _lines++;
                }
                catch (Exception)
                {
                    // A write failure turns tracing off until Initialise rather than throwing into
                    // the caller.
                    _disabled = true;
                }
            }
        }

        public static void Shutdown()
        {
            // Marked before Close so the end line reaches the file.
            Mark("session end");
            lock (Gate) Close();
        }

        private static void Close()
        {
            try { _writer?.Dispose(); } catch { }
            try { _stream?.Dispose(); } catch { }
            _writer = null;
            _stream = null;
        }
    }
}
