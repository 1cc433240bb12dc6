/*
 * Downloads a set of remote files to local target paths through a shared disk cache, so that
 * batches asking for the same resource share one transfer. CreateBatchAsync sends a HEAD request
 * per entry and takes a FileDownloadContext from a static dictionary keyed by cache path.
 * InternalFileBatch.Run then has each entry either reuse the context's LoaderTask or start
 * RunPrimaryDownloadAsync, which streams the body into the cache file through GetFileDataAsync.
 * Each context's CountdownEvent counts the entries still waiting on its download: at zero after
 * failures the transfer is cancelled, and on success the last waiter moves the cache file while
 * earlier ones copy it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft;
using Brarovo.Framework.Common;
using Brarovo.Framework.Windows;

using File = System.IO.File;

namespace Brarovo.Common.Deployment.Update
{
    /// <summary>
    /// Contexts live in a static dictionary, so separate engine instances share downloads that map
    /// to the same cache path.
    /// </summary>
    public sealed class BuiltinDownloadEngine : IDownloadEngine
    {
        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof (BuiltinDownloadEngine));

        /// <summary>
        /// Streams the response into filePath in BufferSize chunks. When resuming over HTTP it
        /// requests the bytes from the current file length onward and appends to the file;
        /// otherwise the file is recreated. Cancellation aborts the request and is rethrown.
        /// </summary>
        public static async Task GetFileDataAsync(Uri uri, string filePath, bool canResume,
            IProgress<DownloadProgressInfo> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            WebRequest request = WebRequest.Create(uri);
            var buff = new byte[BufferSize];
            // Always overwrite file in case of any errors during downloading.
            FileMode attemptFileMode = FileMode.Create;
            var fi = new FileInfo(filePath);

            var hwr = request as HttpWebRequest;
            if (hwr != null)
            {
                hwr.KeepAlive = CommonConfig.Instance.KeepAliveHttpWebRequestFlag;
                // Resume only when the caller says the server accepts ranges and something is
                // already on disk, since an empty file gains nothing from a range request.
                if (canResume && fi.Exists && fi.Length > 0)
                {
                    hwr.AddRange(fi.Length);
                    attemptFileMode = FileMode.Append;
                    Log.Info(string.Format("Resume downloading from {0} at position {1}", uri, fi.Length));
                }
            }

            using (var webResponse = await request.GetResponseAsync().ConfigureAwait(continueOnCapturedContext: false))
            using (var responseStream = webResponse.GetResponseStream())
            using (var downloadStreams = new FileStream(filePath, attemptFileMode, FileAccess.Write, FileShare.None, BufferSize, true))
            {
                Log.Debug("Content range: " + webResponse.Headers[HttpResponseHeader.ContentRange]);
                var progressWatch = Stopwatch.StartNew();
                // In append mode the stream starts at the end of the existing file, so the total
                // adds what is on disk to what the server still sends: 1000 bytes on disk plus a
                // ContentLength of 500 gives 1500.
                long totalSize = downloadStreams.Position + webResponse.ContentLength;
                int bytesRead = 0;
                try
                {
                    while ((bytesRead = await responseStream.ReadAsync(buff, 0, buff.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await downloadStreams.WriteAsync(buff, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                        // Each report carries this chunk's size and the running file position, so
                        // a resumed file reports positions above the bytes fetched in this call.
                        progress?.Report(new DownloadProgressInfo(totalSize, bytesRead, downloadStreams.Position,
                            progressWatch.Elapsed));
                        // Checked after each chunk as well, so a cancellation stops the loop
                        // between reads and not only inside them.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    progressWatch = null;
                }
                catch (OperationCanceledException)
                {
                    // The partial file is left on disk when the streams close, so a later call
                    // with canResume can continue from its length.
                    request.Abort();
                    Log.Warn(string.Format("Canceling download at position {0}.", downloadStreams.Position));
                    throw;
                }
            }
        }
        private const int BufferSize = 4096;

        /// <summary>
        /// Maps a resource to a file under the common application data folder; that path is the key
        /// contexts are shared by.
        /// </summary>
        private readonly IDownloadCache cache = new DownloadCache(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "braratro",
                "cache"));

        /// <summary>
        /// Static, so every engine and batch asking for the same cache path works with one context
        /// and one LoaderTask.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FileDownloadContext> fileContextCache =
            new ConcurrentDictionary<string, FileDownloadContext>();

        /// <summary>
        /// Uses HEAD to learn size, modification time and range support without the body. GetOrAdd
        /// keeps the first context made for a cache path, so later calls get that context with its
        /// first response's values, not the new ones.
        /// </summary>
        private async Task<FileDownloadContext> GetDownloadFileContextAsync(Uri source)
        {
            Log.Info(string.Format("Getting information for file from: {0}", source));

            var request = WebRequest.Create(source);
            request.Method = "HEAD";
            using (var response = await request.GetResponseAsync().ConfigureAwait(continueOnCapturedContext: false))
            {
                var cachePath = cache.Get(request.RequestUri, response.Headers);
                return fileContextCache.GetOrAdd(cachePath, key => new FileDownloadContext
                {
                    Uri = source,
                    Size = response.ContentLength,
                    LastModified =
                        response is HttpWebResponse
                            ? ((HttpWebResponse)response).LastModified
                            : DateTime.Now,
                    SupportsResume =
                        string.Equals(
                            response.Headers[HttpResponseHeader.AcceptRanges],
                            "bytes",
                            StringComparison.OrdinalIgnoreCase),
                    CachePath = cachePath,
                    Progress = new Progress<DownloadProgressInfo>(),
                    CancelationEvent = new CountdownEvent(0),
                });
            }
        }

        /// <summary>
        /// Rejects relative target paths, then queries every source concurrently; the batch gets
        /// one context and target pair per input entry, in input order, and any failed query faults
        /// the whole call.
        /// </summary>
        public async Task<IDownloadFileBatch> CreateBatchAsync(IEnumerable<ValueTuple<Uri, string>> fileset)
        {
            if (fileset == null)
                throw new ArgumentNullException(nameof(fileset));

            var result = await TaskEx.WhenAll(fileset.Select(async entry =>
            {
                if (!Path.IsPathRooted(entry.Item2))
                    throw new FileNotFoundException("Full path required.", entry.Item2);

                var context = await GetDownloadFileContextAsync(entry.Item1).ConfigureAwait(continueOnCapturedContext: false);
                return new KeyValuePair<FileDownloadContext, string>(context, entry.Item2);
            })).ConfigureAwait(continueOnCapturedContext: false);

            return new InternalFileBatch(result);
        }

        /// <inheritdoc />
        private sealed class InternalFileBatch : IDownloadFileBatch
        {
            /// <summary>
            /// Latest progress per target path, summed to give the batch total.
            /// </summary>
            private readonly Dictionary<string, DownloadProgressInfo> jobRunDetails = new Dictionary<string, DownloadProgressInfo>();
            /// <summary>
            /// Starts set; while reset, progress callbacks are dropped and entries whose download
            /// finished wait before their final report.
            /// </summary>
            private readonly ManualResetEventSlim suspendNotificationsEvent = new ManualResetEventSlim(initialState: true);

            public InternalFileBatch(IList<KeyValuePair<FileDownloadContext, string>> content)
            {
                this.Files = content ?? throw new ArgumentNullException(nameof(content));
                // Entries sharing one context each add its Size, so one resource listed for two
                // targets counts twice.
                this.TotalSize = this.Files.Aggregate(0L, (i, pair) => i + pair.Key.Size);
                // A finished LoaderTask may point at a target path the cache file was moved to, so
                // that path is measured instead of the cache path.
                this.CachedSize = content.Select(pair => pair.Key).Aggregate(0L, (i, context) =>
                {
                    var path = context.CachePath;
                    if (context.LoaderTask != null && context.LoaderTask.Status == TaskStatus.RanToCompletion)
                    {
                        path = context.LoaderTask.Result;
                    }

                    var fi = new FileInfo(path);
                    return i + (fi.Exists? fi.Length: 0);
                });
            }

            private IList<KeyValuePair<FileDownloadContext, string>> Files { get; }
            public long TotalSize { get; }

            public void Suspend()
            {
                this.suspendNotificationsEvent.Reset();
            }

            public void Resume()
            {
                this.suspendNotificationsEvent.Set();
            }

            public long CachedSize { get; private set; }
            /// <summary>
            /// Runs each entry on the thread pool and returns the target paths in entry order once
            /// every entry has finished.
            /// </summary>
            public async Task<string[]> Run(IProgress<DownloadProgressInfo> progress, CancellationToken token)
            {
                return await TaskEx.WhenAll(this.Files.Select(entry => TaskEx.Run(async () =>
                {
                    var context = entry.Key;
                    var targetFi = new FileInfo(entry.Value);
                    if (targetFi.Exists)
                    {
                        Log.Info($"Target file from {entry.Key.Uri} is already downloaded to: {entry.Value}");
                        // An existing target is kept only if both length and last write time match
                        // the HEAD data; the time can match because finalizing stamps it.
                        if ((targetFi.Length != context.Size) ||
                            (File.GetLastWriteTime(targetFi.FullName) != context.LastModified))
                        {
                            Log.Warn("Downloaded file is not valid. Deleting and reloading new copy from source.");
                            targetFi.Delete();
                            targetFi.Refresh();
                        }
                    }

                    Task<string> downloadTask;
                    // Manage cache download context.
                    lock (context)
                    {
                        // A new loader is needed when none exists, the last one failed or was
                        // cancelled, or its finished result file is gone. The count is reset to 1
                        // first because a CountdownEvent at zero is set, and
                        // RunPrimaryDownloadAsync would otherwise cancel its transfer at once.
                        if ((context.LoaderTask == null) || context.LoaderTask.IsCanceled || context.LoaderTask.IsFaulted ||
                            (context.LoaderTask.Status == TaskStatus.RanToCompletion && !File.Exists(context.LoaderTask.Result)))
                        {
                            context.CancelationEvent.Reset(1);
                            context.LoaderTask = targetFi.Exists? TaskEx.FromResult(targetFi.FullName) : this.RunPrimaryDownloadAsync(context);
                        }
                        else if (!targetFi.Exists)
                        {
                            // Joins a download already running or done, adding one waiter so the
                            // shared transfer is not cancelled while this entry still needs it.
                            context.CancelationEvent.TryAddCount();
                        }

                        downloadTask = context.LoaderTask;
                        // The handler is attached under the lock and removed in the finally below,
                        // so it reports only while this entry waits.
                        if (context.Progress is Progress<DownloadProgressInfo> p)
                            p.ProgressChanged += OnChildDownloadProgressChanged;
                    }

                    string cachedFile;
                    try
                    {
                        if (targetFi.Exists)
                        {
                            // A valid existing target is reported as fully downloaded straight
                            // away.
                            OnChildDownloadProgressChanged(context.Progress, new DownloadProgressInfo(
                                context.Size, context.Size,
                                context.Size, TimeSpan.Zero));
                            Log.Info("target file is already downloaded: " + targetFi.FullName);
                            return targetFi.FullName;
                        }
                        else
                        {
                            context.Progress.Report(new DownloadProgressInfo(
                                context.Size, 0,
                                0,
                                TimeSpan.Zero));

                            Log.Info(string.Format("Waiting cache download for file {0} for copy to {1}", context.Uri, targetFi.FullName));
                            token.ThrowIfCancellationRequested();

                            // The continuation rethrows a failed download through GetResult, then
                            // blocks while the batch is suspended before reporting the file
                            // complete.
                            cachedFile = await downloadTask.ContinueWith(t =>
                            {
                                var result = t.GetAwaiter().GetResult();
                                this.suspendNotificationsEvent.Wait(token);
                                OnChildDownloadProgressChanged(context.Progress, new DownloadProgressInfo(
                                    context.Size,
                                    context.Size,
                                    context.Size, TimeSpan.Zero));
                                return result;
                            }, token).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Info($"Canceling file {entry.Key.Uri} => {targetFi.FullName}, Reason: {ex.Message}");
                        lock (context)
                        {
                            // Signal returns true only for the last waiter; clearing LoaderTask
                            // then makes the next Run start over. Reaching zero also sets the wait
                            // handle that cancels the transfer: with two entries sharing a context
                            // the count is 2, one cancelling leaves 1 and the download runs on,
                            // the second brings it to 0 and stops it.
                            if (context.CancelationEvent.Signal())
                            {
                                context.LoaderTask = null;
                            }
                        }

                        throw;
                    }
                    finally
                    {
                        if (context.Progress is Progress<DownloadProgressInfo> p1)
                            p1.ProgressChanged -= OnChildDownloadProgressChanged;
                    }

                    // Second phase: copy the cache file to target directory.
                    token.ThrowIfCancellationRequested();

                    lock (context)
                    {
                        Log.Info("Finalizing download result: " + targetFi.FullName);
                        Directory.CreateDirectory(targetFi.DirectoryName);
                        // Waiters signal here one at a time under the lock; each one before the
                        // last copies the cache file, and the last, bringing the count to zero,
                        // moves it because no one else still needs it. LoaderTask then points at
                        // the moved file so later batches find it, and the count is restored to 1.
                        if (context.CancelationEvent.Signal())
                        {
                            FileEx.MoveWithProgress(
                                cachedFile, targetFi.FullName, null,
                                token);
                            context.LoaderTask = TaskEx.FromResult(targetFi.FullName);
                            context.CancelationEvent.Reset(1);
                        }
                        else
                        {
                            FileEx.CopyWithProgress(cachedFile, targetFi.FullName,
                                null, token);
                        }
                        // Stamping the source's modification time lets the validity check at the
                        // start of Run accept this file later.
                        File.SetLastWriteTime(targetFi.FullName, context.LastModified);
                    }

                    Log.Info("Complete downloading file: " + targetFi.FullName);
                    return targetFi.FullName;

                    // Folds one context's progress into the batch report, keyed by this entry's
                    // target path.
                    void OnChildDownloadProgressChanged(object sender, DownloadProgressInfo value)
                    {
                        // Do not report progress is file downloading is suspended
                        if(!this.suspendNotificationsEvent.IsSet)
                            return;

                        // Holding the context's monitor keeps this from running alongside the lock
                        // blocks above for the same context.
                        Monitor.Enter(context);
                        try
                        {
                            long totalDownloaded;
                            lock (this.jobRunDetails)
                            {
                                // Reports posted through Progress<T> may come late: an older one
                                // does not take back what the file has already downloaded.
                                if (!this.jobRunDetails.TryGetValue(entry.Value, out var last) || last.TotalBytesDownloaded <= value.TotalBytesDownloaded)
                                    this.jobRunDetails[entry.Value] = value;
                                // Sums the latest totals of all targets: 300 bytes for one file
                                // and 500 for another give 800, which also becomes CachedSize.
                                totalDownloaded = this.jobRunDetails.Aggregate(0L,
                                    (i, pair) => i + pair.Value.TotalBytesDownloaded);
                                this.CachedSize = totalDownloaded;
                            }

                            // Reports against the batch TotalSize, with this chunk's byte count
                            // and the summed progress.
                            progress?.Report(new DownloadProgressInfo(this.TotalSize,
                                value.BytesDownloaded, totalDownloaded, TimeSpan.Zero));
                        }
                        finally
                        {
                            Monitor.Exit(context);
                        }
                    }
                })));
            }

            /// <summary>
            /// Downloads one context into its cache file with its own token source, which is
            /// cancelled when the context's countdown reaches zero, that is, when every waiting
            /// entry has given up.
            /// </summary>
            private async Task<string> RunPrimaryDownloadAsync(FileDownloadContext context)
            {
                Log.Info($"Scheduling download to cache: {context.Uri} => {context.CachePath}");

                var cts = new CancellationTokenSource();
                try
                {
                    // The callback runs at most once and is unregistered in the finally, so the
                    // event being set after the download ends cancels nothing.
                    var cancelationWait = ThreadPool.RegisterWaitForSingleObject(context.CancelationEvent.WaitHandle, (state, @out) =>
                    {
                        (state as CancellationTokenSource).Cancel();
                    }, cts, Timeout.Infinite, true);
                    try
                    {
                        // Validate path -- try to resume previous downloads

                        var fi = new FileInfo(context.CachePath);
                        // Do not redownload completed pieces.
                        if (!fi.Exists || fi.Length < context.Size)
                        {
                            // A cache file at least Size long is taken as complete and not fetched
                            // again; a shorter one is resumed when the server supports ranges,
                            // otherwise rewritten.
                            await BuiltinDownloadEngine.GetFileDataAsync(context.Uri, context.CachePath, context.SupportsResume, context.Progress, cts.Token)
                                .ConfigureAwait(continueOnCapturedContext: false);
                        }
                        Log.Info($"Cache download complete for url: {context.Uri} ");
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Info($"Caching stopped for request url: {context.Uri}");
                        throw;
                    }
                    finally
                    {
                        cancelationWait.Unregister(null);
                    }
                    return context.CachePath;
                }
                finally
                {
                    if(cts != null)
                        cts.Dispose();
                }
            }
        }
        /// <summary>
        /// Shared state for one cached resource; the volatile fields are also read outside the
        /// context lock.
        /// </summary>
        private sealed class FileDownloadContext
        {
            public volatile IProgress<DownloadProgressInfo> Progress;
            public string CachePath;
            public long Size;
            public bool SupportsResume;
            public Uri Uri;
            public DateTime LastModified;
            /// <summary>
            /// Counts entries still waiting on LoaderTask; reaching zero while the download runs
            /// cancels it.
            /// </summary>
            public volatile CountdownEvent CancelationEvent;
            /// <summary>
            /// The running or finished download; its result is the cache path, or the target path
            /// after the last waiter moved the file there.
            /// </summary>
            public volatile Task<string> LoaderTask;
        }
    }
}
