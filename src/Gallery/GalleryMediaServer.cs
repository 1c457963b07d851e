using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// Serves gallery videos to other players on the lobby so they can stream a clip directly
    /// off the host.
    ///
    /// Each published file is reachable under <c>/c/&lt;token&gt;/&lt;key&gt;</c>, where the
    /// token is created per session and the key is a hash of the file's path. Only files
    /// passed to <see cref="Publish"/> are ever served.
    /// </summary>
    public sealed class GalleryMediaServer : IDisposable
    {
        /// <summary>
        /// Guards _published and _baseUrls, which transfer threads read while callers publish,
        /// rebuild or clear them.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Maps a 16-hex-digit key from HashKey to a full path. The comparison is ordinal because
        /// the key must match the request path segment exactly.
        /// </summary>
        private readonly Dictionary<string, string> _published = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _baseUrls = new List<string>();

        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _running;
        /// <summary>
        /// Counts transfer threads that hold a slot. It changes only through Interlocked, because
        /// the accept thread reserves slots and the transfer threads release them.
        /// </summary>
        private int _activeTransfers;

        private string _token;
        private int _port;

        /// <summary>Maximum simultaneous file transfers. Beyond this, new connections are dropped.</summary>
        private const int MaximumConcurrentTransfers = 6;

        /// <summary>Bytes read per chunk while streaming a file.</summary>
        private const int TransferBufferBytes = 64 * 1024;

        /// <summary>
        /// How long a transfer may stall before it is abandoned. Streaming over a local network
        /// is fast and uninterrupted, so this only ever trips on a client that connected and died.
        /// </summary>
        private const int SocketTimeoutMilliseconds = 20000;

        /// <summary>Bounds a request so a client cannot make the accept thread wait or read unbounded junk.</summary>
        private const int MaximumRequestBytes = 4096;

        /// <summary>Whether requests are currently being answered.</summary>
        public bool IsRunning => _running;

        /// <summary>The bound port, chosen by the OS when 0 is requested.</summary>
        public int Port => _port;

        /// <summary>
        /// A non-networked session. While set, nothing is published and every request
        /// is refused at the server.
        /// </summary>
        public bool IsPrivate { get; set; }

        /// <summary>The address whose route picks the advertised local address (a setting).</summary>
        public string RouteProbeAddress { get; set; }

        /// <summary>
        /// Address prefixes for the stream endpoint, e.g.
        /// <c>http://192.168.1.20:51234/c</c>.
        /// <see cref="BuildSourceList"/> appends the session token to each.
        /// </summary>
        public IReadOnlyList<string> BaseUrls
        {
            get
            {
                lock (_gate)
                {
                    // Returns a copy, so callers can enumerate it while a restart rebuilds the
                    // list.
                    return _baseUrls.ToArray();
                }
            }
        }

        /// <summary>
        /// Binds the listener and begins answering requests.
        /// </summary>
        /// <param name="preferredPort">0 asks the OS for any free port.</param>
        /// <param name="error">The reason it could not be bound, when it returns false.</param>
        public bool TryStart(int preferredPort, out string error)
        {
            error = null;
            // A second start keeps the current token, port and published files.
            if (_running)
            {
                return true;
            }

            try
            {
                // Each start gets a fresh token, so URLs handed out before an earlier Stop no
                // longer match.
                _token = CreateToken();
                _listener = new TcpListener(IPAddress.Any, Math.Max(0, preferredPort));
                _listener.Start();
                // The port is read back after Start because a requested port of 0, or a negative
                // one clamped to 0, lets the OS pick.
                _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // This is set before the thread starts, or AcceptLoop would see false and exit at
                // once.
                _running = true;
                // This needs _port, so it has to come after the bind.
                RebuildBaseUrls();

                _acceptThread = new Thread(AcceptLoop)
                {
                    Name = "GalleryMediaServer",
                    IsBackground = true,
                };
                _acceptThread.Start();

                ModLog.Info($"Gallery media server listening on port {_port} " +
                            $"({_baseUrls.Count} address(es) advertised).");
                return true;
            }
            catch (Exception exception)
            {
                error = ModLog.Describe(exception);
                ModLog.Warn("Gallery media server could not start: " + error);
                // Releases a listener that bound before the failure, so a later TryStart begins
                // from nothing.
                Stop();
                return false;
            }
        }

        /// <summary>
        /// Makes the file at <paramref name="fullPath"/> reachable under its key.
        /// </summary>
        /// <returns>
        /// The key the file is served under, or null when the server is not running, the
        /// session is private, or the file does not exist.
        /// </returns>
        public string Publish(string fullPath)
        {
            if (!_running || IsPrivate || string.IsNullOrWhiteSpace(fullPath))
            {
                return null;
            }

            try
            {
                if (!System.IO.File.Exists(fullPath))
                {
                    return null;
                }
            }
            catch
            {
                // Any exception while checking counts as a missing file.
                return null;
            }

            // The same path always gives the same key, so publishing twice only rewrites the
            // entry. Two paths that hash alike share one key, and the later one wins.
            string key = HashKey(fullPath);
            lock (_gate)
            {
                _published[key] = fullPath;
            }

            return key;
        }

        /// <summary>
        /// The URLs another player could reach this host at, in preference order.
        /// Empty on a private session so no advertisement is produced at all.
        /// </summary>
        public List<string> BuildSourceList()
        {
            List<string> sources = new List<string>();
            if (IsPrivate)
            {
                return sources;
            }

            lock (_gate)
            {
                for (int index = 0; index < _baseUrls.Count; index++)
                {
                    // The full stream path is then /c/<token>/<key>, the only shape
                    // TryParseRequest accepts.
                    sources.Add(_baseUrls[index] + "/" + _token);
                }
            }

            return sources;
        }

        /// <summary>
        /// Stops the listener and drops everything that was published.
        /// Callers that held a URL must treat it as dead after this returns.
        /// </summary>
        public void Stop()
        {
            // This is cleared before the listener stops, so the exception that Stop causes in
            // AcceptLoop is taken as the exit and not logged.
            _running = false;

            try
            {
                _listener?.Stop();
            }
            catch
            {
            }

            _listener = null;

            Thread accept = _acceptThread;
            _acceptThread = null;
            if (accept != null && accept.IsAlive)
            {
                // The accept thread is usually blocked inside AcceptTcpClient; stopping the
                // listener unblocks it. The join is short because it has nothing to wind down.
                try
                {
                    // Stop waits at most 500 ms for the accept thread.
                    accept.Join(500);
                }
                catch
                {
                }
            }

            // Transfer threads are not joined. One already past its key lookup runs on with its
            // own path and stream.
            lock (_gate)
            {
                _published.Clear();
                _baseUrls.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Starts one thread per accepted connection, up to MaximumConcurrentTransfers. Each
        /// connection carries one request and is closed afterwards.
        /// </summary>
        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop() stops the listener, which makes Accept throw. That is the way out.
                    if (_running)
                    {
                        ModLog.Debug(() => "Gallery media server stopped accepting.");
                    }

                    break;
                }

                // The slot is reserved before the thread exists, so the count stays within the cap
                // even when connections arrive faster than threads start. With six running, the
                // seventh increments to 7, undoes it, and is closed with no HTTP reply.
                if (Interlocked.Increment(ref _activeTransfers) > MaximumConcurrentTransfers)
                {
                    // Refuse rather than queue.
                    Interlocked.Decrement(ref _activeTransfers);
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }

                    continue;
                }

                TcpClient captured = client;
                new Thread(() =>
                {
                    try
                    {
                        Serve(captured);
                    }
                    catch (Exception exception)
                    {
                        ModLog.Debug(() => "Gallery media transfer failed: " + ModLog.Describe(exception));
                    }
                    finally
                    {
                        // Every slot taken at accept is returned here, whether Serve finishes,
                        // returns early or throws.
                        Interlocked.Decrement(ref _activeTransfers);
                        try
                        {
                            captured.Close();
                        }
                        catch
                        {
                        }
                    }
                })
                {
                    Name = "GalleryMediaTransfer",
                    IsBackground = true,
                }.Start();
            }
        }

        /// <summary>
        /// Answers exactly one request. The reply is either a bodyless status or the file, and the
        /// caller closes the connection afterwards.
        /// </summary>
        private void Serve(TcpClient client)
        {
            client.NoDelay = true;
            // A client that stops reading, or never finishes its request, makes the stream throw
            // after 20 seconds, which frees the slot.
            client.ReceiveTimeout = SocketTimeoutMilliseconds;
            client.SendTimeout = SocketTimeoutMilliseconds;
            try
            {
                // Size the send buffer for the data in flight rather than leaving it at the
                // stack default.
                client.SendBufferSize = GalleryTransferPolicy.SocketBufferBytes();
            }
            catch (Exception exception)
            {
                ModLog.Debug(() => "Could not size the serving socket: " + ModLog.Describe(exception));
            }

            using (NetworkStream stream = client.GetStream())
            {
                // This is checked before anything is read, so a private session answers 403
                // without looking at the path.
                if (IsPrivate)
                {
                    WriteStatus(stream, "403 Forbidden");
                    return;
                }

                string head = ReadRequestHead(stream);
                if (head == null)
                {
                    // A closed connection, or a head over MaximumRequestBytes, gets no reply at
                    // all.
                    return;
                }

                string key;
                bool headOnly;
                long rangeStart;
                long rangeEnd;
                if (!MediaHttp.TryParseRequest(head, _token, out key, out headOnly, out rangeStart, out rangeEnd))
                {
                    WriteStatus(stream, "404 Not Found");
                    return;
                }

                string fullPath;
                // The lookup runs under the lock because Publish and Stop change the map from
                // other threads.
                lock (_gate)
                {
                    if (!_published.TryGetValue(key, out fullPath))
                    {
                        fullPath = null;
                    }
                }

                if (fullPath == null)
                {
                    WriteStatus(stream, "404 Not Found");
                    return;
                }

                SendFile(stream, fullPath, headOnly, rangeStart, rangeEnd);
            }
        }

        /// <summary>
        /// Reads until the blank line that ends the request head.
        /// Bounded so a client that never terminates the head cannot hold this thread.
        /// </summary>
        private static string ReadRequestHead(NetworkStream stream)
        {
            byte[] buffer = new byte[MaximumRequestBytes];
            int filled = 0;
            while (filled < buffer.Length)
            {
                int read = stream.Read(buffer, filled, buffer.Length - filled);
                if (read <= 0)
                {
                    return null;
                }

                filled += read;

                // Looks for CR LF CR LF. It rescans from the start after each read, so a
                // terminator split across two reads is still found. Bytes after the blank line
                // come back in the string as well.
                for (int index = 3; index < filled; index++)
                {
                    if (buffer[index] == '\n' && buffer[index - 1] == '\r' &&
                        buffer[index - 2] == '\n' && buffer[index - 3] == '\r')
                    {
                        return Encoding.ASCII.GetString(buffer, 0, filled);
                    }
                }
            }

            // The buffer filled without a blank line, so a head over 4096 bytes is dropped.
            return null;
        }

        /// <summary>
        /// Writes the reply head and then, unless headOnly, up to the resolved count of bytes
        /// starting at rangeStart.
        /// </summary>
        private static void SendFile(NetworkStream stream, string path, bool headOnly, long rangeStart, long rangeEnd)
        {
            // FileShare.ReadWrite keeps the open from failing while another handle has the file
            // open for writing.
            using (FileStream file = new FileStream(
                       path,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite,
                       TransferBufferBytes))
            {
                long fileLength = file.Length;
                long count;
                bool partial;
                // An empty file cannot be resolved and gets the same 404 as an unknown key.
                if (!MediaHttp.ResolveRange(fileLength, ref rangeStart, ref rangeEnd, out count, out partial))
                {
                    WriteStatus(stream, "404 Not Found");
                    return;
                }

                StringBuilder head = new StringBuilder(256);
                head.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
                head.Append("Content-Type: video/mp4\r\n");
                head.Append("Accept-Ranges: bytes\r\n");
                head.Append("Content-Length: ").Append(count).Append("\r\n");
                // Example: a 1000-byte file asked for bytes=200- gets 206, Content-Length 800 and
                // Content-Range bytes 200-999/1000.
                if (partial)
                {
                    head.Append("Content-Range: bytes ").Append(rangeStart).Append('-').Append(rangeEnd).Append('/').Append(fileLength).Append("\r\n");
                }

                // The serving stream does not reuse connections, so the reply carries that.
                head.Append("Connection: close\r\n\r\n");

                byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
                stream.Write(headBytes, 0, headBytes.Length);

                // HEAD gets the same Content-Length that GET would, with no body.
                if (headOnly)
                {
                    return;
                }

                file.Seek(rangeStart, SeekOrigin.Begin);
                byte[] buffer = new byte[TransferBufferBytes];
                long remaining = count;
                while (remaining > 0)
                {
                    // The cast stays in range because the minimum is at most 65,536.
                    int want = (int)Math.Min(buffer.Length, remaining);
                    int read = file.Read(buffer, 0, want);
                    // The file ended before count bytes were read, and sending stops there.
                    if (read <= 0)
                    {
                        return;
                    }

                    stream.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
        }

        /// <summary>
        /// A bodyless reply for refusals. Content-Length 0 tells the client nothing follows.
        /// </summary>
        private static void WriteStatus(NetworkStream stream, string status)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        private void RebuildBaseUrls()
        {
            List<string> addresses = new List<string>();

            // Routable address first: it is the one another device can actually reach,
            // so a consumer connecting to the head of the list succeeds without a retry.
            AddRoutableAddress(addresses);
            AddInterfaceAddresses(addresses);

            lock (_gate)
            {
                _baseUrls.Clear();
                for (int index = 0; index < addresses.Count; index++)
                {
                    _baseUrls.Add("http://" + addresses[index] + ":" + _port + "/c");
                }
            }
        }

        /// <summary>
        /// Asks the routing table which local address would be used to reach RouteProbeAddress.
        /// No packet is sent; Connect on UDP only picks the route.
        /// </summary>
        private void AddRoutableAddress(List<string> addresses)
        {
            try
            {
                using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    probe.Connect(new IPEndPoint(IPAddress.Parse(RouteProbeAddress), 9));

                    if (probe.LocalEndPoint is IPEndPoint endpoint && IsUsable(endpoint.Address))
                    {
                        AddUnique(addresses, endpoint.Address.ToString());
                    }
                }
            }
            catch (Exception exception)
            {
                // No route is not an error; the interface enumeration below still applies.
                ModLog.Debug(() => "Could not probe the outbound address: " + ModLog.Describe(exception));
            }
        }

        private static void AddInterfaceAddresses(List<string> addresses)
        {
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(Dns.GetHostName());
                if (entry?.AddressList == null)
                {
                    return;
                }

                for (int index = 0; index < entry.AddressList.Length; index++)
                {
                    IPAddress address = entry.AddressList[index];
                    // IPv6 addresses are skipped; only IPv4 literals are advertised.
                    if (address.AddressFamily != AddressFamily.InterNetwork || !IsUsable(address))
                    {
                        continue;
                    }

                    AddUnique(addresses, address.ToString());
                }
            }
            catch (Exception exception)
            {
                ModLog.Debug(() => "Could not enumerate local addresses: " + ModLog.Describe(exception));
            }
        }

        /// <summary>
        /// Only IPv4 addresses that another device could reach qualify.
        /// </summary>
        private static bool IsUsable(IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            if (IPAddress.IsLoopback(address))
            {
                return false;
            }

            byte[] bytes = address.GetAddressBytes();
            if (bytes.Length != 4)
            {
                return false;
            }

            // 0.0.0.0 is "unspecified", and 169.254/16 is link-local; neither is reachable
            // by another device, so advertising either would just produce a dead link.
            if (bytes[0] == 0)
            {
                return false;
            }

            return !(bytes[0] == 169 && bytes[1] == 254);
        }

        /// <summary>
        /// The linear scan keeps first-seen order, so the routable address stays at the head.
        /// </summary>
        private static void AddUnique(List<string> addresses, string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            for (int index = 0; index < addresses.Count; index++)
            {
                if (string.Equals(addresses[index], address, StringComparison.Ordinal))
                {
                    return;
                }
            }

            addresses.Add(address);
        }

        /// <summary>
        /// An unguessable capability for the stream URLs.
        /// Eight bytes is enough that a guess is not a strategy; this is not a secret against
        /// the host, which already sees every clip it plays.
        /// </summary>
        private static string CreateToken()
        {
            // Eight random bytes print as 16 lowercase hex digits, with no '/' or '?' to disturb
            // the path split in TryParseRequest.
            byte[] bytes = new byte[8];
            RandomNumberGenerator.Fill(bytes);

            StringBuilder builder = new StringBuilder(16);
            for (int index = 0; index < bytes.Length; index++)
            {
                builder.Append(bytes[index].ToString("x2"));
            }

            return builder.ToString();
        }

        private static string HashKey(string value)
        {
            // FNV-1a, so the key for a path does not change between runs.
            ulong hash = 14695981039346656037UL;
            for (int index = 0; index < value.Length; index++)
            {
                // Each UTF-16 character is XORed in as one value, not split into bytes.
                hash ^= value[index];
                hash *= 1099511628211UL;
            }

            // x16 zero-pads, so every key is exactly 16 lowercase hex digits and a single path
            // segment.
            return hash.ToString("x16");
        }
    }
}
