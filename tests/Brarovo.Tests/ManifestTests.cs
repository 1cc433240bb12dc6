/*
 * Checks how ServerManifestReleaseInfoProvider reads an updates.ini manifest from the test server.
 * FileName entries become a map from source URI to relative target path, and a sha256 suffix
 * provides an entry validator. ReadReleasesAsync builds the context and download manager that each
 * test needs, then asks the provider for its releases.
 */
namespace Brarovo.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    using Brarovo.Common.Deployment;
    using Brarovo.Common.Deployment.Update;

    using Xunit;

    public class ManifestTests
    {
        [Fact]
        public async Task ManifestGivesTheReleaseWithItsLayoutAndChecksums()
        {
            using (var server = new HttpFileServer())
            {
                var data = TestFolder.RandomBytes(1000);
                server.Put("update/data/a.bin", data);
                server.Put("update/Setup.exe", TestFolder.RandomBytes(10));
                // The manifest mixes a comment line, spaces around "=", a sha256 suffix and a
                // numbered second FileName key, and the test expects all of them to be read.
                server.Put("update/updates.ini", Encoding.ASCII.GetBytes(
                    "; update manifest\r\n[UpdateInfo]\r\nVersion = 2.0.0.0\r\n" +
                    $"FileName=data/a.bin|sha256={TestFolder.Sha256Hex(data)}\r\n" +
                    "FileName1=Setup.exe\r\n"));

                var releases = (await ReadReleasesAsync(server)).ToArray();

                var release = Assert.Single(releases);
                Assert.Equal(new Version(2, 0, 0, 0), release.Version);
                var dataUri = new Uri(server.BaseUri, "update/data/a.bin");
                Assert.Equal(2, release.Content.Count);
                // The expected target uses the platform's path separator, even though the manifest
                // writes it with a forward slash.
                Assert.Equal(Path.Combine("data", "a.bin"), release.Content[dataUri]);
                Assert.Equal("Setup.exe", release.Content[new Uri(server.BaseUri, "update/Setup.exe")]);

                var downloaded = Path.Combine(TestFolder.Create(), "a.bin");
                File.WriteAllBytes(downloaded, data);
                // The validator accepts the matching bytes; after flipping one bit it must reject
                // the file and also delete it.
                Assert.True(release.EntryValidator(dataUri, downloaded));
                data[0] ^= 1;
                File.WriteAllBytes(downloaded, data);
                Assert.False(release.EntryValidator(dataUri, downloaded));
                Assert.False(File.Exists(downloaded));
            }
        }

        [Fact]
        public async Task ManifestWithoutFileNameGivesNoRelease()
        {
            using (var server = new HttpFileServer())
            {
                server.Put("update/updates.ini", Encoding.ASCII.GetBytes("[UpdateInfo]\r\nVersion=2.0.0.0\r\n"));

                // A manifest that has a Version but no FileName entry is expected to yield no
                // release at all.
                Assert.Empty(await ReadReleasesAsync(server));
            }
        }

        private static Task<System.Collections.Generic.IEnumerable<ReleaseInfo>> ReadReleasesAsync(HttpFileServer server)
        {
            var context = new DeploymentUpdateContext(server.BaseUri, new DeploymentUpdateConfig());
            var manager = new DownloadManager(new BuiltinDownloadEngine(), TestFolder.Create());
            return new ServerManifestReleaseInfoProvider(new Uri("updates.ini", UriKind.Relative)).GetReleasesAsync(context, manager);
        }
    }
}
