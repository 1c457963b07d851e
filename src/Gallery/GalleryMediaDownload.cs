using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// Fetches one shared recording from its owner's <see cref="GalleryMediaServer"/> into a
    /// local file, on a background thread.
    /// <para>
    /// The bytes go to a temporary file beside the destination, which is renamed into place
    /// only once every byte has arrived: the destination existing is how the viewer knows a copy
    /// is complete, so a half-received file must never bear its name.
    /// </para>
    /// </summary>
    public sealed class GalleryMediaDownload : IDisposable
    {
        private const int ConnectTimeoutMilliseconds = 5000;
        /// <summary>As the server's: only a peer that went away stalls this long.</summary>
        private const int ReceiveTimeoutMilliseconds = 20000;
        private const int MaximumHeadBytes = 8192;
        private const int BufferBytes = 64 * 1024;

        private readonly string _url;
        private readonly string _destination;
        private readonly object _gate = new object();
        private TcpClient _client;
        private volatile bool _cancelled;
        private volatile bool _complete;
        private volatile bool _failed;
        private volatile string _error;
        private long _received;
        private long _expected;

        public GalleryMediaDownload(string url, string destinationPath)
        {
            _url = url;
            _destination = destinationPath;
        }

        /// <summary>True once the whole file is at <see cref="Path"/>.</summary>
        public bool IsComplete { get { return _complete; } }
        public bool Failed { get { return _failed; } }
        public string Error { get { return _error; } }
        /// <summary>The destination the file is moved to when complete.</summary>
        public string Path { get { return _destination; } }

        /// <summary>Share of the body received, 0..1; 0 while the size is not yet known.</summary>
        public float Progress
        {
            get
            {
                if (_complete) return 1f;
                long expected = Interlocked.Read(ref _expected);
                if (expected <= 0) return 0f;
                return Math.Min(1f, Interlocked.Read(ref _received) / (float) expected);
            }
        }

        public void Start()
        {
            new Thread(Run) { Name = "GalleryMediaDownload", IsBackground = true }.Start();
        }

        private void Run()
        {
            string temporary = _destination + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".download";
            try
            {
                string host;
                int port;
                string path;
                if (!MediaHttp.TryParseUrl(_url, out host, out port, out path))
                    throw new InvalidDataException("Not a media address: " + _url);

                var client = new TcpClient();
                lock (_gate)
                {
                    if (_cancelled) { client.Dispose(); return; }
                    _client = client;
                }
                if (!client.ConnectAsync(host, port).Wait(ConnectTimeoutMilliseconds))
                    throw new TimeoutException("The owner did not answer at " + host + ":" + port);
                client.ReceiveTimeout = ReceiveTimeoutMilliseconds;

                using (NetworkStream stream = client.GetStream())
                {
                    byte[] request = Encoding.ASCII.GetBytes(MediaHttp.BuildRequest(host, port, path));
                    stream.Write(request, 0, request.Length);

                    byte[] buffer = new byte[BufferBytes];
                    int headLength;
                    int filled = ReadHead(stream, buffer, out headLength);
                    long contentLength;
                    string head = Encoding.ASCII.GetString(buffer, 0, headLength);
                    if (!MediaHttp.TryParseResponseHead(head, out contentLength))
                        throw new InvalidDataException("The owner refused: " + FirstLine(head));
                    Interlocked.Exchange(ref _expected, contentLength);

                    string directory = System.IO.Path.GetDirectoryName(_destination);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Whatever followed the head in the first read is already body.
                        int leftover = filled - headLength;
                        if (leftover > 0) Append(file, buffer, headLength, leftover, contentLength);
                        while (!_cancelled && (contentLength <= 0 || _received < contentLength))
                        {
                            int read = stream.Read(buffer, 0, buffer.Length);
                            // Without a Content-Length the server's close marks the end.
                            if (read <= 0) break;
                            Append(file, buffer, 0, read, contentLength);
                        }
                    }
                }
                if (_cancelled) { DeleteQuietly(temporary); return; }
                if (EndedShort()) throw new IOException("The transfer ended after " + _received + " of " + _expected + " bytes");
                if (_received <= 0) throw new IOException("The owner sent an empty file");

                // A copy that arrived meanwhile (a prefetch of the same clip) is as good as ours.
                if (File.Exists(_destination)) DeleteQuietly(temporary);
                else File.Move(temporary, _destination);
                _complete = true;
            }
            catch (Exception exception)
            {
                DeleteQuietly(temporary);
                if (_cancelled) return;
                _error = ModLog.Describe(exception);
                _failed = true;
            }
            finally
            {
                lock (_gate)
                {
                    _client?.Dispose();
                    _client = null;
                }
            }
        }

        /// <summary>A Content-Length was announced and not met: the owner went away mid-file.</summary>
        private bool EndedShort()
        {
            long expected = Interlocked.Read(ref _expected);
            return expected > 0 && Interlocked.Read(ref _received) != expected;
        }

        private void Append(FileStream file, byte[] buffer, int offset, int count, long contentLength)
        {
            // Bytes past the announced length are not part of the file.
            if (contentLength > 0) count = (int) Math.Min(count, contentLength - _received);
            if (count <= 0) return;
            file.Write(buffer, offset, count);
            Interlocked.Add(ref _received, count);
        }

        /// <summary>
        /// Reads until the blank line that ends the response head. Returns the bytes in
        /// <paramref name="buffer"/>; <paramref name="headLength"/> counts those of the head.
        /// </summary>
        private static int ReadHead(NetworkStream stream, byte[] buffer, out int headLength)
        {
            int filled = 0;
            while (filled < MaximumHeadBytes)
            {
                int read = stream.Read(buffer, filled, MaximumHeadBytes - filled);
                if (read <= 0) break;
                int searchFrom = Math.Max(0, filled - 3);
                filled += read;
                for (int i = searchFrom; i + 3 < filled; i++)
                {
                    if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                    {
                        headLength = i + 4;
                        return filled;
                    }
                }
            }
            throw new InvalidDataException("The owner's reply had no complete header");
        }

        private static string FirstLine(string head)
        {
            int end = head.IndexOf('\r');
            return end < 0 ? head : head.Substring(0, end);
        }

        private static void DeleteQuietly(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception exception) { ModLog.Debug(() => "Could not remove a partial download: " + ModLog.Describe(exception)); }
        }

        /// <summary>Cancels a transfer still running; a finished file stays where it is.</summary>
        public void Dispose()
        {
            if (_complete) return;
            lock (_gate)
            {
                _cancelled = true;
                // Closing the socket ends a blocked read at once; the thread removes its
                // temporary file on the way out.
                _client?.Dispose();
                _client = null;
            }
        }
    }
}
