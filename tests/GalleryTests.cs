/*
 * These tests run the gallery against real files in a temporary folder: the catalog's filtering
 * and ordering, favourites that outlive their instance, and a GalleryMediaServer on a free
 * loopback port. GalleryMediaDownload fetches from that server, and one test sends a raw HTTP
 * range request. xUnit builds a new instance for each test, so each test gets its own folder, and
 * Dispose deletes it along with everything the test wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using BonelabCinematicCamera.Gallery;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public sealed class GalleryTests : IDisposable
    {
        private readonly string _dir = HostRun.TempFolder("gallery");

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// This writes a file, one byte long unless bytes are given, and backdates its write time
        /// by hoursAgo hours, which sets the order the catalog lists clips in.
        /// </summary>
        private string Clip(string name, int hoursAgo, byte[]? bytes = null)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, bytes ?? new byte[] { 1 });
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursAgo));
            return path;
        }

        [Fact]
        public void CatalogListsPublishedClipsNewestFirstAndReportsAMissingFolder()
        {
            Clip("a.mp4", 3);
            Clip("b.MP4", 1);
            Clip("c.mp4", 2);
            Clip("d.mp4.part", 0);
            Clip("e.txt", 0);
            var clips = GalleryClipCatalog.Scan(_dir, out string error, int.MaxValue, null, false);
            Assert.Null(error);
            // Only finished .mp4 files count, whatever the case of the extension, so the .part and
            // .txt files are left out. The order b, c, a is newest first by write time, and the
            // display names drop the extension.
            Assert.Equal(new[] { "b", "c", "a" }, clips.Select(c => c.DisplayName));

            // A missing folder gives an empty list and a non-empty error instead of an exception.
            Assert.Empty(GalleryClipCatalog.Scan(Path.Combine(_dir, "gone"), out error, int.MaxValue, null, false));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void AFavouriteIsReadBackByANewInstance()
        {
            string starred = Clip("a.mp4", 2);
            var favourites = new GalleryFavourites();
            favourites.SetDirectory(_dir);
            Assert.True(favourites.Toggle(starred));

            var later = new GalleryFavourites();
            later.SetDirectory(_dir);
            // A second instance on the same folder sees the star, so the star outlives the
            // instance that set it.
            Assert.True(later.IsFavourite(starred));
        }

        /// <summary>
        /// The server advertises only addresses other devices can reach; tests stay on loopback,
        /// so the stream prefix is rebuilt on 127.0.0.1 with the server's port and token.
        /// </summary>
        private static string LoopbackPrefix(GalleryMediaServer server)
        {
            // This takes the text after the last slash of the first advertised address. With no
            // address advertised, it reads the private _token field instead.
            string token = server.BuildSourceList().Select(s => s.Substring(s.LastIndexOf('/') + 1)).FirstOrDefault()
                ?? (string) HostRun.Field(server, "_token");
            return "http://127.0.0.1:" + server.Port + "/c/" + token;
        }

        private static void WaitFor(GalleryMediaDownload download) =>
            HostRun.Until(() => download.IsComplete || download.Failed, () => { });

        [Fact]
        public void DownloadFetchesAPublishedClipWholeAndFailsCleanlyForAnUnknownOne()
        {
            // The file is 150,000 bytes of a repeating pattern, so a dropped, repeated or shifted
            // block changes the comparison below.
            byte[] video = Enumerable.Range(0, 150_000).Select(i => (byte) (i * 7)).ToArray();
            string source = Clip("shared.mp4", 0, video);
            using var server = new GalleryMediaServer();
            // Port 0 lets the system choose a free port, which server.Port reports afterwards.
            Assert.True(server.TryStart(0, out string error), error);
            string prefix = LoopbackPrefix(server);

            string copy = Path.Combine(_dir, "received", "copy.mp4");
            using (var download = new GalleryMediaDownload(prefix + "/" + server.Publish(source), copy))
            {
                download.Start();
                WaitFor(download);
                Assert.True(download.IsComplete, download.Error);
                Assert.Equal(1f, download.Progress);
            }
            Assert.Equal(video, File.ReadAllBytes(copy));

            string missing = Path.Combine(_dir, "received", "missing.mp4");
            using (var download = new GalleryMediaDownload(prefix + "/0123456789abcdef", missing))
            {
                download.Start();
                WaitFor(download);
                Assert.True(download.Failed);
            }
            // The failed download left no file behind, and the received folder, which did not
            // exist before, was created by the first download.
            Assert.Equal(new[] { copy }, Directory.GetFiles(Path.Combine(_dir, "received")));
        }

        [Fact]
        public void SuffixRangeServesTheLastBytes()
        {
            byte[] video = Enumerable.Range(0, 1000).Select(i => (byte) i).ToArray();
            string source = Clip("ranged.mp4", 0, video);
            using var server = new GalleryMediaServer();
            Assert.True(server.TryStart(0, out string error), error);
            MediaHttp.TryParseUrl(LoopbackPrefix(server) + "/" + server.Publish(source), out string host, out int port, out string path);

            using var client = new TcpClient();
            Assert.True(client.ConnectAsync(host, port).Wait(5000));
            client.ReceiveTimeout = 5000;
            NetworkStream stream = client.GetStream();
            // A suffix range asks for the last 100 bytes of the file.
            byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nRange: bytes=-100\r\n\r\n");
            stream.Write(request, 0, request.Length);
            var reply = new MemoryStream();
            // CopyTo reads until the server closes the connection. If the server kept it open, the
            // five-second receive timeout would end the read with an exception.
            stream.CopyTo(reply);
            byte[] all = reply.ToArray();
            string text = Encoding.ASCII.GetString(all);
            int headEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
            string head = text.Substring(0, headEnd);

            Assert.StartsWith("HTTP/1.1 206", head);
            Assert.Contains("Content-Range: bytes 900-999/1000", head);
            Assert.True(MediaHttp.TryParseResponseHead(head, out long length));
            Assert.Equal(100, length);
            Assert.Equal(video.Skip(900), all.Skip(headEnd));
        }
    }
}
