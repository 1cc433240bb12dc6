/*
 * Provides the HTTP server and the folder helpers that the tests share. The constructor picks a
 * free loopback port, starts an HttpListener and launches a background accept loop, and each
 * request is then served on its own task from files that Put wrote under Root. TestFolder supplies
 * unique temporary folders, SHA-256 hex strings and seeded random bytes; the server uses the hash
 * for ETags and the tests use it for manifest checksums. Dispose closes the listener, which ends
 * the accept loop.
 */
namespace Brarovo.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Serves the files of a temporary folder over HTTP on 127.0.0.1, with Content-Length,
    /// Last-Modified, ETag, Accept-Ranges and Range answers, and records the requests it saw.
    /// </summary>
    internal sealed class HttpFileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public HttpFileServer()
        {
            Root = TestFolder.Create();
            // Binding to port 0 lets the operating system pick a free port; the probe stops again
            // before the HttpListener registers that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(BaseUri.ToString());
            listener.Start();
            // The accept loop is not awaited and runs until the listener stops listening.
            Task.Run(AcceptAsync);
        }

        public string Root { get; }

        public Uri BaseUri { get; }

        /// <summary>Each request as "METHOD /path Range".</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        /// <summary>A pause after each 8 KiB of a body, to keep a download running.</summary>
        public int ChunkDelayMs { get; set; }

        public Uri Put(string relativePath, byte[] content)
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return new Uri(BaseUri, relativePath);
        }

        public static string ETagOf(byte[] content)
        {
            // Takes the first 16 of the 64 hex digits of the SHA-256 and wraps them in quotes, so
            // equal content always gets an equal tag.
            return "\"" + TestFolder.Sha256Hex(content).Substring(0, 16) + "\"";
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Serving each request on its own task keeps a slowed-down body from blocking
                // other requests.
                var _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var range = request.Headers["Range"];
            // TrimEnd removes the trailing space when no Range header was sent, so such a request
            // is logged as "GET /update/app.dll".
            Requests.Enqueue($"{request.HttpMethod} {request.Url.AbsolutePath} {range}".TrimEnd());
            try
            {
                // Unescaping maps percent-encoded names in the URL back to the file names on disk.
                var path = Path.Combine(Root, Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/')));
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }

                var content = File.ReadAllBytes(path);
                long start = 0;
                response.AddHeader("Accept-Ranges", "bytes");
                response.AddHeader("ETag", ETagOf(content));
                response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(path).ToString("R"));
                // Only open-ended ranges of the form "bytes=N-" are honoured; for "bytes=20000-"
                // (12 characters), Substring(6, 5) gives "20000". On 50000 bytes the answer is 206
                // with "bytes 20000-49999/50000".
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                {
                    start = long.Parse(range.Substring(6, range.Length - 7));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {start}-{content.Length - 1}/{content.Length}");
                }
                // A HEAD request gets the same headers and length but no body.
                response.ContentLength64 = content.Length - start;
                if (request.HttpMethod != "HEAD")
                {
                    // The body is written in 8192-byte chunks with a flush after each one, so the
                    // client sees data arriving gradually; 30000 bytes go out as 8192, 8192, 8192
                    // and 5424.
                    for (var offset = start; offset < content.Length; offset += 8192)
                    {
                        response.OutputStream.Write(content, (int)offset, (int)Math.Min(8192, content.Length - offset));
                        response.OutputStream.Flush();
                        if (ChunkDelayMs > 0)
                        {
                            Thread.Sleep(ChunkDelayMs);
                        }
                    }
                }
                response.Close();
            }
            catch (Exception)
            {
                // Any failure, such as the client disconnecting in the middle of a body, drops the
                // connection instead of sending a response.
                response.Abort();
            }
        }
    }

    internal static class TestFolder
    {
        public static string Create()
        {
            // A GUID in "N" format gives each call its own fresh folder.
            var path = Path.Combine(Path.GetTempPath(), "brarovo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Sha256Hex(byte[] content)
        {
            using (var sha = SHA256.Create())
            {
                // BitConverter produces "AB-CD-..." in uppercase, so removing the dashes leaves 64
                // uppercase hex characters.
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", string.Empty);
            }
        }

        public static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            // Seeding with the length makes the content repeatable: the same length always yields
            // the same bytes.
            new Random(length).NextBytes(bytes);
            return bytes;
        }
    }
}
