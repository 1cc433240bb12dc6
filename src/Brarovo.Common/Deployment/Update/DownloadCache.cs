/*
 * Maps a download URI and its response ETag to a cache file path under a root folder, with one
 * subfolder per URI and one file per ETag. It deletes a partial file that cannot be resumed. Both
 * names are MD5 hashes written as 32 hex digits, so the same URI and ETag always give the same
 * path.
 */
namespace Brarovo.Common.Deployment.Update {
	using System;
	using System.IO;
	using System.Net;
	using System.Security.Cryptography;
	using System.Text;

	public class DownloadCache : IDownloadCache {
        private readonly string cacheRoot;

        public DownloadCache() : this(Path.GetTempPath()) {}

        public DownloadCache(string cacheRoot) {
            this.cacheRoot = cacheRoot ?? throw new ArgumentNullException(nameof(cacheRoot));
        }

		public string Get(Uri uri, WebHeaderCollection headers) {
            var (directory, cachePath) = GetCacheFileName(uri, headers);

			Directory.CreateDirectory(directory);

            var file = new FileInfo(cachePath);
			long contentLength;
			long.TryParse(headers[HttpResponseHeader.ContentLength], out contentLength);
			// The file is deleted when it is longer than Content-Length or, whatever its state,
			// when the server does not send Accept-Ranges: bytes. A missing or unparsable
			// Content-Length leaves contentLength at 0, so any non-empty cached file is then
			// removed.
			if (file.Exists && file.Length > contentLength || !string.Equals(headers[HttpResponseHeader.AcceptRanges], "bytes", StringComparison.OrdinalIgnoreCase))
				file.Delete();
			
			return cachePath;
		}

		public void Invalidate(Uri uri) {
			// Null headers hash an empty ETag, but only the per-URI directory is used, so files
			// for every ETag of that URI are removed.
			var (directory, _) = GetCacheFileName(uri, null);
			if (Directory.Exists(directory)) {
				Directory.Delete(directory, true);
			}
		}

		private (string directory, string fileName) GetCacheFileName(Uri uri, WebHeaderCollection headers)
		{
			var etag = ConvertToCacheName(headers?[HttpResponseHeader.ETag] ?? string.Empty);
            var uriHash = ConvertToCacheName(uri.ToString());

			var cacheDirectory = Path.Combine(cacheRoot, uriHash);
			 
			return (cacheDirectory, Path.Combine(cacheDirectory, etag));
		}

		private static string ConvertToCacheName(string input) {
			using (var algorythm = MD5.Create()) {
				var buffer = Encoding.ASCII.GetBytes(input);
				var hash = new Guid(algorythm.ComputeHash(buffer));
				return hash.ToString("N");
			}
		}
	}
}
