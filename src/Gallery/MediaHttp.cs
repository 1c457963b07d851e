using System;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// The bounded slice of HTTP/1.1 the gallery media transfer uses.
    ///
    /// <para>
    /// Both transfer paths speak one request shape and parse one response shape, and a mistake in
    /// either is silent corruption: a byte count that disagrees with the bytes on the wire makes a
    /// completed download wait for data that will never arrive. Keeping the parsing here leaves the
    /// casing and position rules in one place, and leaves them testable without a socket.
    /// </para>
    /// </summary>
    public static class MediaHttp
    {
        /// <summary>
        /// The longest address accepted by <see cref="TryParseUrl"/>.
        /// </summary>
        public const int MaximumUrlLength = 128;

        /// <summary>
        /// Splits an advertised endpoint into the trio a direct read needs.
        ///
        /// Absolute-form only (<c>http://host[:port][/path]</c>). The port defaults to 80 when
        /// the authority omits one.
        /// </summary>
        public static bool TryParseUrl(string url, out string host, out int port, out string path)
        {
            host = null;
            port = 0;
            path = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // A length ceiling is a resource bound, not a validity rule.
            if (url.Length > MaximumUrlLength)
            {
                return false;
            }

            const string scheme = "http://";
            if (!url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string remainder = url.Substring(scheme.Length);
            if (remainder.Length == 0)
            {
                return false;
            }

            int slash = remainder.IndexOf('/');
            string authority = slash < 0 ? remainder : remainder.Substring(0, slash);
            string resource = slash < 0 ? "/" : remainder.Substring(slash);

            // The first colon splits host from port, so a port like "51234x", or nothing after the
            // colon, fails to parse.
            int colon = authority.IndexOf(':');
            if (colon < 0)
            {
                host = authority;
                port = 80;
            }
            else
            {
                host = authority.Substring(0, colon);
                if (!int.TryParse(authority.Substring(colon + 1), out port))
                {
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            // Port 0 is refused even when it is written out.
            if (port <= 0 || port > 65535)
            {
                return false;
            }

            // A userinfo segment would make the request line lie about where the bytes come from.
            if (host.IndexOf('@') >= 0)
            {
                return false;
            }

            path = resource;
            return true;
        }

        /// <summary>
        /// Reads the request head a consumer sent, reporting whether this server minted
        /// it, which verb it used, and the byte range it asked for.
        ///
        /// <para>
        /// The token is the capability: the listener answers only for a path of the form
        /// <c>/c/&lt;token&gt;/&lt;key&gt;</c>, and the key is the single segment after the token.
        /// </para>
        ///
        /// <para>
        /// HEAD and GET differ only in what follows the head. The range is parsed for both verbs.
        /// </para>
        /// </summary>
        public static bool TryParseRequest(
            string requestHead,
            string token,
            out string key,
            out bool headOnly,
            out long rangeStart,
            out long rangeEnd)
        {
            // The defaults mean the whole file: ResolveRange turns rangeEnd -1 into the last byte.
            key = null;
            headOnly = false;
            rangeStart = 0;
            rangeEnd = -1;

            if (string.IsNullOrEmpty(requestHead) || string.IsNullOrEmpty(token))
            {
                return false;
            }

            // Lines are split on LF alone, and the Trim below strips the CR each line keeps.
            string[] lines = requestHead.Split(new[] { '\n' });
            // "GET /c/tok/key HTTP/1.1" gives three parts. Only the first two are used, so the
            // version is never checked.
            string[] line = lines[0].Trim().Split(new[] { ' ' });
            if (line.Length < 2)
            {
                return false;
            }

            // A receiver that asked for headers only must get them and nothing else.
            // Treating HEAD as GET would send the whole file.
            if (string.Equals(line[0], "HEAD", StringComparison.Ordinal))
            {
                headOnly = true;
            }
            else if (!string.Equals(line[0], "GET", StringComparison.Ordinal))
            {
                return false;
            }

            // The method token is matched case-sensitively.

            // The query part is ignored: the token and key are path components.
            string[] target = line[1].Split(new[] { '?' });
            // "/c/tok/key" splits into "", "c", "tok", "key", exactly four. A trailing slash or a
            // deeper path gives more parts and is refused.
            string[] segments = target[0].Split(new[] { '/' });

            if (segments.Length != 4)
            {
                return false;
            }

            if (!string.Equals(segments[1], "c", StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.Equals(segments[2], token, StringComparison.Ordinal))
            {
                return false;
            }

            if (string.IsNullOrEmpty(segments[3]))
            {
                return false;
            }

            key = segments[3];

            // Only the first Range line is read; every other header is ignored.
            for (int index = 1; index < lines.Length; index++)
            {
                string field = lines[index].Trim();
                if (!field.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value = field.Substring("Range:".Length).Trim();
                if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                {
                    // A unit other than bytes ends the search and leaves the whole-file defaults.
                    break;
                }

                // Example: "bytes=100-" gives start 100, and the empty end fails to parse and
                // stays -1, meaning to end of file. "bytes=0-499" gives 0 and 499. "bytes=-500"
                // gives start -500 and end -1, which ResolveRange turns into the last 500 bytes.
                string[] endpoints = value.Substring("bytes=".Length).Split(new[] { '-' });
                if (endpoints.Length >= 1)
                {
                    long parsed;
                    if (long.TryParse(endpoints[0], out parsed))
                    {
                        rangeStart = parsed;
                    }
                }

                if (endpoints.Length >= 2)
                {
                    long parsed;
                    if (long.TryParse(endpoints[1], out parsed))
                    {
                        rangeEnd = parsed;
                    }
                }

                if (endpoints.Length >= 2 && endpoints[0].Trim().Length == 0 && rangeEnd >= 0) { rangeStart = -rangeEnd; rangeEnd = -1; }
                break;
            }

            // Malformed range numbers never fail the request; they just keep the defaults.
            return true;
        }

        /// <summary>
        /// Clamps a requested range to a file and reports how many bytes the reply carries.
        ///
        /// <para>
        /// Produces one consistent (start, end, count) triple; everything downstream works
        /// from these outputs and nothing else.
        /// </para>
        ///
        /// <para>
        /// A negative start -N (a suffix range) serves the last N bytes, or the whole file when N
        /// reaches past its start; a past-EOF start serves the whole file; a negative or past-EOF end,
        /// or an end before the start, becomes the file end. An empty file is refused.
        /// </para>
        /// </summary>
        public static bool ResolveRange(
            long fileLength, ref long rangeStart, ref long rangeEnd, out long count, out bool partial)
        {
            count = 0;
            partial = false;

            if (fileLength <= 0)
            {
                return false;
            }

            if (rangeStart < 0) rangeStart = Math.Max(0, fileLength + rangeStart);
            // The end is reset too, so a bad start discards the whole requested range. For a
            // 1000-byte file, a start of 1500 serves 0-999.
            if (rangeStart < 0 || rangeStart >= fileLength)
            {
                rangeStart = 0;
                rangeEnd = -1;
            }

            if (rangeEnd < 0 || rangeEnd >= fileLength)
            {
                rangeEnd = fileLength - 1;
            }

            // Example: start 500 with end 100 becomes 500-999.
            if (rangeEnd < rangeStart)
            {
                rangeEnd = fileLength - 1;
            }

            // The count is at least 1 here, since 0 <= start <= end < fileLength.
            count = rangeEnd - rangeStart + 1;

            // The reply is partial only when it is not the whole file, so 0-999 of 1000 bytes is a
            // plain 200.
            partial = rangeStart != 0 || count != fileLength;

            return true;
        }

        /// <summary>
        /// Reads the response a consumer is about to receive and reports how many body
        /// bytes follow on the wire, or why no transfer should start.
        /// </summary>
        public static bool TryParseResponseHead(string head, out long contentLength)
        {
            contentLength = 0;

            if (string.IsNullOrEmpty(head))
            {
                return false;
            }

            string[] lines = head.Split(new[] { '\n' });
            string[] status = lines[0].Trim().Split(new[] { ' ' });

            if (status.Length < 2)
            {
                return false;
            }

            // Any 2xx status is a real answer to a read; anything else is not.
            if (!status[1].StartsWith("2", StringComparison.Ordinal))
            {
                return false;
            }

            for (int index = 1; index < lines.Length; index++)
            {
                string field = lines[index].Trim();
                // Only the first Content-Length line counts, even when its value does not parse.
                if (field.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    long parsed;
                    if (long.TryParse(field.Substring("Content-Length:".Length).Trim(), out parsed))
                    {
                        contentLength = parsed;
                    }

                    break;
                }
            }

            // A response with no usable Content-Length still counts as an answer; the
            // reported length stays 0.
            return true;
        }

        /// <summary>Builds a GET request for <paramref name="path"/> on the given host and port.</summary>
        public static string BuildRequest(string host, int port, string path)
        {
            // There is no Range header, so GalleryMediaServer answers with 200 and the whole file.
            // Connection: close matches its one request per connection.
            return "GET " + path + " HTTP/1.1\r\n" +
                   "Host: " + host + ":" + port + "\r\n" +
                   "Connection: close\r\n\r\n";
        }
    }
}
