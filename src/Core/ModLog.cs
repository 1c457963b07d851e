/*
 * Wraps MelonLoader logging with a level filter and a repeat limiter. Every message goes through
 * Write, which under a lock asks ShouldEmit whether this level-and-text pair has been seen too
 * often. It then prints via the attached logger instance, or via the static MelonLogger when none
 * is attached. Debug output only appears while VerboseEnabled is set, and the same flag adds stack
 * traces to exception descriptions.
 */
using System;
using System.Collections.Generic;
using MelonLoader;

namespace BonelabCinematicCamera.Core
{
    public static class ModLog
    {
        private enum LogLevel
        {
            Debug,
            Info,
            Warn,
            Error,
        }

        /// <summary>
        /// Within one window the first three copies of a message print, and later ones are counted
        /// silently.
        /// </summary>
        private const int RepeatSuppressAfter = 3;
        private static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(10.0);

        private sealed class RepeatState
        {
            public int Count;
            public DateTime WindowStart;
            public bool Suppressing;
        }

        /// <summary>
        /// Keyed by level and message text; only touched while holding Gate.
        /// </summary>
        private static readonly Dictionary<string, RepeatState> Repeats =
            new Dictionary<string, RepeatState>();

        private static readonly object Gate = new object();

        private static MelonLoader.MelonLogger.Instance _logger;

        public static bool VerboseEnabled { get; set; }

        public static void Attach(MelonLoader.MelonLogger.Instance logger)
        {
            _logger = logger;
        }

        public static void Debug(string message)
        {
            if (VerboseEnabled)
            {
                Write(LogLevel.Debug, message);
            }
        }

        /// <summary>
        /// The delegate is only invoked when verbose output is on, so callers can defer building
        /// expensive text.
        /// </summary>
        public static void Debug(Func<string> message)
        {
            if (VerboseEnabled && message != null)
            {
                Write(LogLevel.Debug, message());
            }
        }

        public static void Info(string message)
        {
            Write(LogLevel.Info, message);
        }

        public static void Warn(string message)
        {
            Write(LogLevel.Warn, message);
        }

        public static void Error(string message)
        {
            Write(LogLevel.Error, message);
        }

        public static void Error(string message, Exception ex)
        {
            Write(LogLevel.Error, ex == null ? message : message + " :: " + Describe(ex));
        }

        public static string Describe(Exception ex)
        {
            if (ex == null)
            {
                return "<null exception>";
            }

            // Inner exceptions are appended recursively with " <- ", so a two-level chain reads
            // outer <- inner; when verbose, each level adds its own stack trace.
            string text = ex.GetType().Name + ": " + ex.Message;

            if (ex.InnerException != null)
            {
                text += " <- " + Describe(ex.InnerException);
            }

            if (VerboseEnabled && ex.StackTrace != null)
            {
                text += "\n" + ex.StackTrace;
            }

            return text;
        }

        private static void Write(LogLevel level, string message)
        {
            if (message == null)
            {
                message = "<null>";
            }

            MelonLoader.MelonLogger.Instance logger;

            lock (Gate)
            {
                int suppressedCount;
                if (!ShouldEmit(level, message, out suppressedCount))
                {
                    return;
                }

                if (suppressedCount > 0)
                {
                    message += "  (+" + suppressedCount + " identical messages suppressed)";
                }
            }

            // Printing happens after the lock is released; only the suppression bookkeeping is
            // serialised.
            logger = _logger;

            switch (level)
            {
                case LogLevel.Warn:
                    if (logger != null)
                    {
                        logger.Warning(message);
                    }
                    else
                    {
                        MelonLogger.Warning(message);
                    }
                    break;

                case LogLevel.Error:
                    if (logger != null)
                    {
                        logger.Error(message);
                    }
                    else
                    {
                        MelonLogger.Error(message);
                    }
                    break;

                default:
                    if (logger != null)
                    {
                        logger.Msg(message);
                    }
                    else
                    {
                        MelonLogger.Msg(message);
                    }
                    break;
            }
        }

        private static bool ShouldEmit(LogLevel level, string message, out int suppressedCount)
        {
            suppressedCount = 0;

            // Level is part of the key, so the same text logged as a warning and as an error is
            // tracked separately.
            string key = level + "|" + message;
            DateTime now = DateTime.UtcNow;

            RepeatState state;
            if (!Repeats.TryGetValue(key, out state))
            {
                Repeats[key] = new RepeatState { Count = 1, WindowStart = now };
                TrimRepeatTable(now);
                return true;
            }

            // The window is fixed from the first print and is not extended by repeats, so a steady
            // stream still prints up to three times every ten seconds.
            if (now - state.WindowStart > RepeatWindow)
            {
                if (state.Suppressing)
                {
                    // Example: five copies inside one window print three and drop two, leaving
                    // Count at 5; the next copy after the window prints with a note of 5 - 3 = 2
                    // suppressed. Drops are only reported if the message recurs.
                    suppressedCount = state.Count - RepeatSuppressAfter;
                }

                state.Count = 1;
                state.WindowStart = now;
                state.Suppressing = false;
                return true;
            }

            state.Count++;

            if (state.Count > RepeatSuppressAfter)
            {
                state.Suppressing = true;
                return false;
            }

            return true;
        }

        private static void TrimRepeatTable(DateTime now)
        {
            // Runs only when a new key is added and the table holds 256 or more entries.
            if (Repeats.Count < 256)
            {
                return;
            }

            List<string> stale = new List<string>();

            foreach (KeyValuePair<string, RepeatState> entry in Repeats)
            {
                // Only expired entries are removed, so if all of them are recent the table stays
                // over the limit until they age.
                if (now - entry.Value.WindowStart > RepeatWindow)
                {
                    stale.Add(entry.Key);
                }
            }

            foreach (string key in stale)
            {
                Repeats.Remove(key);
            }
        }
    }
}
