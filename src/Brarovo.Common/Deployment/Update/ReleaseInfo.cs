/*
 * Describes one release as a version, a size, a map from source URIs to relative target paths, and
 * a per-file validator callback. The checksum overload builds that map from hex SHA-256 strings.
 * It supplies a validator that hashes the downloaded file, logs and deletes the file on a
 * mismatch, and returns whether the hashes matched.
 */
namespace Brarovo.Common.Deployment.Update {

	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Security.Cryptography;

	using Framework.Attributes.JetBrains;
	using Framework.Common;

	using log4net;

	public class ReleaseInfo {
		private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(ReleaseInfo));

		private ReleaseInfo() {}

		public Func<Uri, string, bool> EntryValidator;

		public Version Version { get; private set; }

		public long Size { get; private set; }

		public IDictionary<Uri, string> Content { get; private set; }

		public static ReleaseInfo Create(
			[NotNull] string version,
			long size,
			[NotNull] IEnumerable<(Uri source, string target)> content,
			Func<Uri, string, bool> validator = null) {
			
			if (content == null) {
				throw new ArgumentNullException(nameof(content));
			}

			// An unparsable or null version becomes 0.0, which UpdateInfo treats as unknown and
			// always applicable. Duplicate source URIs make ToDictionary throw ArgumentException.
			var instance = new ReleaseInfo {
				Version = Version.TryParse(version, out var parsedVersion) ? parsedVersion : new Version(),
				Size = size,
				Content = content.ToDictionary(tuple => tuple.source, tuple => tuple.target)
			};

			instance.EntryValidator = validator ?? ((source, target) => true);

			return instance;
		}

		public static ReleaseInfo Create(
			[NotNull] string version,
			long size,
			[NotNull] IEnumerable<(Uri source, string target, string checksum)> content) {

			// A null checksum string stays null and means the file is not verified. A non-null one
			// is decoded to bytes once here rather than on every validation.
			var map = content.ToDictionary(
				tuple => tuple.source,
				tuple => {
					var (_, target, checksum) = tuple;
					return (target: target, checksum: checksum == null ? null : HexStringHelper.ToByteArray(checksum));
				});

			return ReleaseInfo.Create(
				version,
				size,
				map.Select(pair => (pair.Key, pair.Value.target)),
				(uri, path) => {
					// The URI must be one of this release's sources; otherwise the indexer throws
					// KeyNotFoundException.
					var checksum = map[uri].checksum;
					if (checksum == null) {
						return true;
					}

					var fileChecksum = GetFileSha256Hash(path);
					var result = checksum.SequenceEqual(fileChecksum);
					if (!result) {
						Log.Warn(
							$@"Error validating checksum for file.{Environment.NewLine}" +
							$@"Downloaded file: {path}, SHA256: {BitConverter.ToString(fileChecksum)}.{Environment.NewLine}" +
							$@"Source URL: {uri}, SHA256: {BitConverter.ToString(checksum)}.{Environment.NewLine}" +
							$@"Corrupted file will be deleted...");
						File.Delete(path);
					}
					return result;
				});
		}

		/// <summary>
		/// Reads the whole file and returns its 32-byte SHA-256 digest, for comparison against the
		/// manifest bytes.
		/// </summary>
		public static byte[] GetFileSha256Hash([NotNull] string path) {
			if (path == null) {
				throw new ArgumentNullException(nameof(path));
			}

			using (var sha256 = SHA256.Create())
			using (var stream = File.OpenRead(path)) {
				return sha256.ComputeHash(stream);
			}
		}
	}
}
