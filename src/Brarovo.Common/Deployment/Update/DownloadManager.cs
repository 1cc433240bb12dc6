/*
 * Places download targets under a fixed, absolute destination folder and passes the resulting
 * source/path pairs to an IDownloadEngine as one batch. An optional batch tag becomes a subfolder,
 * which keeps batches with different tags apart.
 */
namespace Brarovo.Common.Deployment.Update {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	
    using Framework.Attributes.JetBrains;
    using Framework.Common;

	public class DownloadManager {
		static DownloadManager() {
			// This setting is process-wide, so every later ServicePointManager-based connection in
			// the app domain may negotiate TLS 1.0, 1.1 or 1.2.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		}

		private readonly IDownloadEngine engine;

		public DownloadManager(IDownloadEngine engine, string destination) {
			Destination = destination ?? throw new ArgumentNullException(nameof(destination));
			this.engine = engine ?? throw new ArgumentNullException(nameof(engine));

			// A relative destination is rejected with DirectoryNotFoundException before any folder
			// is created.
			if (!Path.IsPathRooted(destination)) {
				throw new DirectoryNotFoundException();
			}

			Directory.CreateDirectory(Destination);
		}

		public string Destination { get; }

        public Task<IDownloadFileBatch> QueueBatchAsync(string batchTag, [NotNull] (Uri source, string target)[] content) {
            if (content == null) {
                throw new ArgumentNullException(nameof(content));
            }
            var batchRoot = string.IsNullOrEmpty(batchTag) ? Destination : Path.Combine(Destination, FileHelper.NormalizeFileName(batchTag, ' '));
            return engine.CreateBatchAsync(content.Select(tuple => (tuple.source, Path.Combine(batchRoot, tuple.target))));
        }

		public Task<IDownloadFileBatch> QueueBatchAsync(string batchTag, [NotNull] IDictionary<Uri, string> content) {
            if (content == null) {
                throw new ArgumentNullException(nameof(content));
            }
			return QueueBatchAsync(batchTag, content.Select(pair => (pair.Key, pair.Value)).ToArray());
		}
	}
}
