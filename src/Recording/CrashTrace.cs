using System;
using System.IO;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Milestone trace for the native recording path, written so a hard process death leaves a record.
    ///
    /// Every line is flushed straight through to disk, so the last line written survives a crash,
    /// and a single recording is held to a hard bound on how many lines it may produce.
    ///
    /// Diagnostics only: a write failure must never take down the recorder.
    /// </summary>
    public sealed class CrashTrace : IDisposable
    {
        /// <summary>
        /// The limit applies per Begin, because Begin resets the count; the header counts toward
        /// it.
        /// </summary>
        private const int MaxLines = 4096;

        private System.IO.FileStream _stream;
        private StreamWriter _writer;
        private int _lines;
        private bool _disabled;
        private readonly string _stem;

        public string Path { get; private set; }

        /// <summary>
        /// The file is `last-&lt;stem&gt;.trace` with the previous file kept as `previous-&lt;stem&gt;.trace`.
        /// </summary>
        public CrashTrace(string stem = "recording")
        {
            _stem = string.IsNullOrWhiteSpace(stem) ? "recording" : stem;
        }

        public void Begin(string directory, string header)
        {
            // Closes any file left open by an earlier run before starting a new one.
            Dispose();
            _disabled = false;
            _lines = 0;

            try
            {
                // With no directory, tracing stays off until the next Begin.
                if (string.IsNullOrEmpty(directory))
                {
                    _disabled = true;
                    return;
                }

                System.IO.Directory.CreateDirectory(directory);
                Path = System.IO.Path.Combine(directory, "last-" + _stem + ".trace");
                // Path must be set first because KeepPrevious reads it, and the copy must happen
                // before FileMode.Create empties the file.
                KeepPrevious(directory);
                // ReadWrite sharing lets the file be read while the recorder still has it open.
                _stream = new System.IO.FileStream(Path, System.IO.FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                // Flushing is done explicitly per line in Write.
                _writer = new StreamWriter(_stream) { AutoFlush = false };
                Write(header);
            }
            catch (Exception)
            {
                // Any failure during setup turns tracing off for this run, and Write becomes a
                // no-op.
                _disabled = true;
                Dispose();
            }
        }

        /// <summary>
        /// Copies the previous trace to <c>previous-&lt;stem&gt;.trace</c> before this run starts
        /// overwriting <c>last-&lt;stem&gt;.trace</c>.
        /// </summary>
        private void KeepPrevious(string directory)
        {
            try
            {
                // Failure to keep the previous file is ignored, so it never stops the new trace.
                if (!File.Exists(Path)) return;
                string previous = System.IO.Path.Combine(directory, "previous-" + _stem + ".trace");
                File.Copy(Path, previous, true);
            }
            catch (Exception)
            {
            }
        }

        public void Write(string line)
        {
            // A null line is skipped and does not count toward the limit.
            if (_disabled || _writer == null || line == null) return;
            // The bound exists so a forgotten call site can never flood the device. Truncation is
            // quiet on purpose.
            if (_lines >= MaxLines) return;

            try
            {
                _writer.Write(DateTime.Now.ToString("HH:mm:ss.fff"));
                _writer.Write(' ');
                _writer.WriteLine(line);
                // Flush the writer, then push the bytes past the process onto the disk.
                _writer.Flush();
                // Flush(true) asks the OS to write through to the disk on every line, which is
                // what lets the last line survive a process death.
                _stream.Flush(true);
                // Only lines that were written successfully are counted.
                _lines++;
            }
            catch (Exception)
            {
                // After one failed write, the rest of this run's lines are dropped.
                _disabled = true;
            }
        }

        public void End(string reason)
        {
            // Once the limit is reached, this closing line is dropped as well.
            Write("ENDED: " + reason);
            Dispose();
        }

        public void Dispose()
        {
            // Each step has its own guard so one failure cannot skip the rest; Path keeps its
            // value after disposal.
            try { _writer?.Flush(); } catch (Exception) { }
            try { _writer?.Dispose(); } catch (Exception) { }
            try { _stream?.Dispose(); } catch (Exception) { }
            _writer = null;
            _stream = null;
        }
    }
}
