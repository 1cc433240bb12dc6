/*
 * Builds the list of available releases from a server-side INI manifest that is downloaded through
 * the DownloadManager. Each FileName entry is resolved through the DeploymentUpdateContext to an
 * absolute URI with an optional SHA-256 checksum. Local targets come from stripping the directory
 * prefix that all URIs share, and the result is wrapped in a single ReleaseInfo. Any download or
 * parsing failure is logged and yields an empty sequence instead of an exception.
 */
namespace Brarovo.Common.Deployment.Update {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	
	using Framework.Attributes.JetBrains;
	using Framework.Common;

	using log4net;

	public sealed class ServerManifestReleaseInfoProvider : IReleaseInfoProvider {
        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(ServerManifestReleaseInfoProvider));

        public ServerManifestReleaseInfoProvider([NotNull] Uri manifest) {
            manifestLocationUri = manifest ?? throw new System.ArgumentNullException(nameof(manifest));
		}

		public async Task<IEnumerable<ReleaseInfo>> GetReleasesAsync([NotNull] DeploymentUpdateContext context, [NotNull] DownloadManager manager) {
            if (context == null) {
                throw new System.ArgumentNullException(nameof(context));
            }
            if (manager == null) {
                throw new System.ArgumentNullException(nameof(manager));
            }

            Log.Info("Downloading update manifest file started");
			var manifestUri = context.GetFileLocationUri(manifestLocationUri);

			try {
				var (version, content) = await GetUpdateManifest(manager, manifestUri);
				Log.Info("Downloading update manifest file completed");

				try {
                    // Each entry has the form location|sha256=HEX. For bin/app.exe|SHA256=0A1B,
                    // the key is the resolved URI of bin/app.exe and the value is 0A1B. A missing
                    // second part, a missing '=' or another prefix gives null, which means no
                    // check. Duplicate URIs or an empty entry throw, and the inner catch logs
                    // them.
                    var map = content
                        .Select(s => s.Split(new [] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                        .ToDictionary(
                        strings => context.GetFileLocationUri(strings.First()),
                        strings => {
							var checksum = strings.Skip(1).FirstOrDefault()?.Split('=');
							return checksum is null || checksum.Length <= 1 || !checksum[0].Equals(ChecksumPrefix, StringComparison.InvariantCultureIgnoreCase) 
								? null
								: checksum[1];
						}
                    );

					return new[] {
						ReleaseInfo.Create(
							version,
							0,
							MapLayoutFromUris(map.Keys)
								.Select(tuple => (tuple.source, tuple.target, map.TryGetValue(tuple.source, out var checksum) ? checksum : null)))
					};
				} catch (Exception e) {
                    Log.Warn("Error parsing list of file sources:", e);
				}
			} catch (Exception e) {
                Log.Warn("Error parsing update manifest file:" + Environment.NewLine + e); 
			}

			return Enumerable.Empty<ReleaseInfo>();
		}

		private const string ChecksumPrefix = "sha256";

		private readonly Uri manifestLocationUri;

		private IEnumerable<(Uri source, string target)> MapLayoutFromUris(ICollection<Uri> locations) {
			if (!locations.All(uri => uri.IsAbsoluteUri)) {
				throw new ArgumentException("Only list of absolute Uris allowed (for example: http://server-name.com/path/to/file.exe).", nameof(locations));
			}

			if (locations.Count < 2) {
				return locations.Select(uri => (uri, Path.GetFileName(uri.LocalPath)));
			}

			var delimiters = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			var commonParts = new List<string>(locations.First().LocalPath.Split(delimiters, StringSplitOptions.RemoveEmptyEntries));

			// nothing in common between all paths - normalization is not required
			if (commonParts.Count == 1) {
				// Targets then keep each URI's full LocalPath, including its leading separator.
				return locations.Select(uri => (uri, uri.LocalPath));
			}

			// last part is always file name and we don't have to take its value into account
			commonParts.RemoveAt(commonParts.Count - 1);

			var pathEntries = locations.Select(uri => (uri, components: uri.LocalPath.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))).ToArray();
			foreach (var (_, components) in pathEntries.Skip(1)) {
				if (commonParts.Count == 0) {
					break;
				}

				var index = 0;
				var hasMismatch = true;
				for (; index < Math.Min(commonParts.Count, components.Length - 1); index++) {
					hasMismatch = !commonParts[index].Equals(components[index], StringComparison.InvariantCultureIgnoreCase);
					if (hasMismatch) {
						break;
					}
				}

				if (index < commonParts.Count) {
					commonParts.RemoveRange(index, commonParts.Count - index);
				}
			}

			// Each target is made of the URI's segments after the shared prefix. The file name
			// always remains, because the prefix never covers an entry's last segment.
			return pathEntries.Select(tuple => (tuple.uri, Path.Combine(tuple.components.Skip(commonParts.Count).ToArray())));
		}

		private async Task<(string version, IEnumerable<string> content)> GetUpdateManifest(DownloadManager manager, Uri uriIniFile) {

            var batch = await manager
                .QueueBatchAsync("update-data", new[] { (uriIniFile, "update-info.manifest") });
            var result = await batch.Run(null, CancellationToken.None);

			Log.Info("Downloading update manifest file completed");
            // Single requires the batch to return exactly one path; otherwise it throws, and
            // GetReleasesAsync logs the error and returns no releases.
            var files = result.Single();

			var (version, content) = GetUpdateContentFromManifest(files);
			Log.InfoFormat("Parsing update manifest file is successfully completed; Version={0}", version);
            return (version, content);
		}

		private static (string version, IEnumerable<string> content) GetUpdateContentFromManifest(string manifestPath) {
            Log.InfoFormat("Parsing update information file: {0}", manifestPath);

            var iniFile = IniFile.Open(manifestPath);
            // Both FileName and Version must be present. Extra entries such as FileName2 are also
            // collected below, because every key starting with FileName, ignoring case, counts.
            if (!iniFile.Sections.Contains("UpdateInfo") || !iniFile.Sections["UpdateInfo"].ContainsKey("FileName") || !iniFile.Sections["UpdateInfo"].ContainsKey("Version")) {
                throw new InvalidUpdateManifestException();
			}

			var content = iniFile
				.Sections["UpdateInfo"]
				.Where(pair => pair.Key.StartsWith("FileName", StringComparison.InvariantCultureIgnoreCase))
				.Select(pair => pair.Value)
				.ToArray();
            return (iniFile.Sections["UpdateInfo"]["Version"], content);
        }
	}
}
