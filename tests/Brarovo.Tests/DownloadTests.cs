/*
 * Exercises DownloadManager with BuiltinDownloadEngine against a local HttpFileServer. Each test
 * puts files on the server, queues a batch under a tag, runs it and then checks the files it
 * expects under the destination folder joined with that tag. The cases are a two-file batch with
 * progress and timestamps, one source copied to two targets, resuming from a partial cache file by
 * a Range request, and cancellation leaving no target behind. Progress goes to ProgressRecorder,
 * and the assertions read its queue only after Run has completed.
 */
namespace Brarovo.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    using Brarovo.Common.Deployment.Update;

    using Xunit;

    public class DownloadTests
    {
        [Fact]
        public async Task BatchArrivesAtItsTargetsWithProgress()
        {
            using (var server = new HttpFileServer())
            {
                var first = TestFolder.RandomBytes(70000);
                var second = TestFolder.RandomBytes(30001);
                var firstUri = server.Put("a.bin", first);
                var secondUri = server.Put("sub/b.bin", second);
                // Gives the served file a fixed modification time, which the server sends as
                // Last-Modified; the assertion further down expects the downloaded target to carry
                // the same time.
                File.SetLastWriteTimeUtc(Path.Combine(server.Root, "a.bin"), new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc));
                var destination = TestFolder.Create();
                var progress = new ProgressRecorder();

                // QueueBatchAsync takes pairs of source URI and relative target path, and the test
                // expects each target to land under the destination folder joined with the tag.
                var batch = await new DownloadManager(new BuiltinDownloadEngine(), destination)
                    .QueueBatchAsync("tag", new[] { (firstUri, "a.bin"), (secondUri, Path.Combine("sub", "b.bin")) });
                var files = await batch.Run(progress, CancellationToken.None);

                var firstTarget = Path.Combine(destination, "tag", "a.bin");
                // Ordering by path string length puts tag/a.bin before tag/sub/b.bin, so this
                // check does not depend on the order in which Run returns the files.
                Assert.Equal(new[] { firstTarget, Path.Combine(destination, "tag", "sub", "b.bin") }, files.OrderBy(f => f.Length));
                Assert.Equal(first, File.ReadAllBytes(firstTarget));
                Assert.Equal(second, File.ReadAllBytes(files[1]));
                Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc), File.GetLastWriteTimeUtc(firstTarget));
                // The expected total is 70000 + 30001 = 100001 bytes, and the highest
                // TotalBytesDownloaded reported must reach exactly that figure.
                Assert.Equal(first.Length + second.Length, batch.TotalSize);
                Assert.Equal(batch.TotalSize, progress.Reports.Max(info => info.TotalBytesDownloaded));
            }
        }

        [Fact]
        public async Task OneSourceArrivesAtEachOfItsTargets()
        {
            using (var server = new HttpFileServer())
            {
                var content = TestFolder.RandomBytes(20000);
                var uri = server.Put("twice.bin", content);
                var destination = TestFolder.Create();
                var progress = new ProgressRecorder();

                var batch = await new DownloadManager(new BuiltinDownloadEngine(), destination)
                    .QueueBatchAsync("twice", new[] { (uri, "one.bin"), (uri, Path.Combine("sub", "two.bin")) });
                var files = await batch.Run(progress, CancellationToken.None);

                Assert.Equal(2, files.Distinct().Count());
                Assert.All(files, file => Assert.Equal(content, File.ReadAllBytes(file)));
                Assert.Equal(batch.TotalSize, progress.Reports.Max(info => info.TotalBytesDownloaded));
            }
        }

        [Fact]
        public async Task PartialCacheFileIsResumedWithARangeRequest()
        {
            using (var server = new HttpFileServer())
            {
                var content = TestFolder.RandomBytes(50000);
                var uri = server.Put("resume.bin", content);
                // These headers match what the server sends for this file (length, Accept-Ranges
                // and the ETag from ETagOf), so DownloadCache.Get is expected to give the cache
                // path the download will look up.
                var headers = new WebHeaderCollection
                {
                    [HttpResponseHeader.ContentLength] = content.Length.ToString(),
                    [HttpResponseHeader.AcceptRanges] = "bytes",
                    [HttpResponseHeader.ETag] = HttpFileServer.ETagOf(content),
                };
                var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "braratro", "cache");
                // Writes the first 20000 of the 50000 bytes as a partial cache file, leaving 30000
                // bytes for the download to fetch.
                File.WriteAllBytes(new DownloadCache(cacheRoot).Get(uri, headers), content.Take(20000).ToArray());
                var destination = TestFolder.Create();

                var batch = await new DownloadManager(new BuiltinDownloadEngine(), destination).QueueBatchAsync("resume", new[] { (uri, "resume.bin") });
                // Passing null as the progress reporter checks that a run also works without one.
                var files = await batch.Run(null, CancellationToken.None);

                Assert.Equal(content, File.ReadAllBytes(files.Single()));
                // The server logs the request as "GET /resume.bin bytes=20000-", which shows the
                // download resumed at byte 20000 instead of starting over.
                Assert.Contains("GET /resume.bin bytes=20000-", server.Requests);
            }
        }

        [Fact]
        public async Task CancelledRunLeavesNoTarget()
        {
            // At 50 ms per 8192-byte chunk, the 400000 bytes take 49 chunks, about 2.45 seconds,
            // so the 300 ms timeout below fires while the body is still arriving.
            using (var server = new HttpFileServer { ChunkDelayMs = 50 })
            {
                var uri = server.Put("slow.bin", TestFolder.RandomBytes(400000));
                var destination = TestFolder.Create();
                var batch = await new DownloadManager(new BuiltinDownloadEngine(), destination).QueueBatchAsync("cancel", new[] { (uri, "slow.bin") });

                using (var cancellation = new CancellationTokenSource(300))
                {
                    // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException, so
                    // either kind of cancellation passes.
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => batch.Run(null, cancellation.Token));
                }

                Assert.False(File.Exists(Path.Combine(destination, "cancel", "slow.bin")));
            }
        }

        /// <summary>Records each report on the reporting thread.</summary>
        internal sealed class ProgressRecorder : IProgress<DownloadProgressInfo>
        {
            /// <summary>
            /// The queue is concurrent because reports may arrive on threads other than the test's
            /// own.
            /// </summary>
            public ConcurrentQueue<DownloadProgressInfo> Reports { get; } = new ConcurrentQueue<DownloadProgressInfo>();

            public void Report(DownloadProgressInfo value)
            {
                Reports.Enqueue(value);
            }
        }
    }
}
