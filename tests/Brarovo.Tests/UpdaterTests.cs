namespace Brarovo.Tests
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Brarovo.Common.Deployment;
    using Brarovo.Common.Deployment.Update;

    using Microsoft.CSharp;

    using Xunit;

    public class UpdaterTests
    {
        [Fact]
        public async Task CheckGivesTheNewerReleasesOnly()
        {
            using (var server = Serve("FileName=data.bin", ("data.bin", new byte[] { 1 })))
            {
                var (updater, context, statuses) = Start(server);

                context.CurrentVersion = new Version(1, 0);
                Assert.Equal(new Version(2, 0, 0, 0), Assert.Single((await updater.GetUpdateInfoAsync(context)).ApplicableUpdates).Version);
                context.CurrentVersion = new Version(3, 0);
                Assert.Empty((await updater.GetUpdateInfoAsync(context)).ApplicableUpdates);

                // Checking for updates raises a LoadingUpdateInfo event but is expected to leave
                // Status at NotExecuted.
                Assert.Equal(UpdaterStatusType.NotExecuted, updater.Status);
                await WaitFor(() => statuses.Contains(UpdaterStatusType.LoadingUpdateInfo));
            }
        }

        [Fact]
        public async Task DownloadFillsTheVersionFolderAndRemovesOlderOnes()
        {
            var content = TestFolder.RandomBytes(5000);
            using (var server = Serve("FileName=bin/app.dll|sha256=" + TestFolder.Sha256Hex(content), ("bin/app.dll", content)))
            {
                var (updater, context, statuses) = Start(server);
                // A folder for an older version is created first, and the test expects the
                // download to remove it.
                var older = Path.Combine(updater.UpdatesStorageRootPath, "1.0.0.0");
                Directory.CreateDirectory(older);
                var progressSeen = false;
                updater.UpdaterProgressChanged += (sender, e) => progressSeen = true;
                var release = (await updater.GetUpdateInfoAsync(context)).ApplicableUpdates.Single();

                await updater.EnsureUpdateOnStorage(context, release);

                Assert.Equal(UpdaterStatusType.Complete, updater.Status);
                // The test expects app.dll directly in the version folder, even though the
                // manifest lists it as bin/app.dll.
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(updater.GetTargetDirectory(release.Version), "app.dll")));
                Assert.True(updater.IsUpdateReady(release));
                Assert.False(Directory.Exists(older));
                await WaitFor(() => progressSeen && statuses.Contains(UpdaterStatusType.Downloading) && statuses.Contains(UpdaterStatusType.Complete));
            }
        }

        [Fact]
        public async Task DownloadThatFailsItsChecksumIsRetriedThenEndsInError()
        {
            // The manifest holds the checksum of the single byte 9 while the server sends bytes 1
            // and 2, so every attempt fails validation.
            using (var server = Serve("FileName=app.dll|sha256=" + TestFolder.Sha256Hex(new byte[] { 9 }), ("app.dll", new byte[] { 1, 2 })))
            {
                var (updater, context, _) = Start(server);
                var release = (await updater.GetUpdateInfoAsync(context)).ApplicableUpdates.Single();

                await updater.EnsureUpdateOnStorage(context, release);

                Assert.Equal(UpdaterStatusType.Error, updater.Status);
                Assert.IsType<UpdateBinariesCorruptedException>(updater.InternalError);
                // Exactly three plain GETs are expected, that is, the number of attempts before
                // the updater gives up; none of them carries a Range header.
                Assert.Equal(3, server.Requests.Count(r => r == "GET /update/app.dll"));
            }
        }

        [Fact]
        public async Task CancelEndsTheDownloadInAbort()
        {
            using (var server = Serve("FileName=big.bin", ("big.bin", TestFolder.RandomBytes(400000))))
            {
                server.ChunkDelayMs = 50;
                var (updater, context, _) = Start(server);
                var release = (await updater.GetUpdateInfoAsync(context)).ApplicableUpdates.Single();

                // The task is not awaited yet, so Cancel can be called while the slowed-down body
                // is still arriving.
                var download = updater.EnsureUpdateOnStorage(context, release);
                await WaitFor(() => updater.Status == UpdaterStatusType.Downloading);
                updater.Cancel();
                await download;

                Assert.Equal(UpdaterStatusType.Abort, updater.Status);
            }
        }

        [Fact]
        public async Task UpdateInOneCallStartsTheInstaller()
        {
            var argumentsFile = Path.Combine(TestFolder.Create(), "arguments.txt");
            // The CRLF inside fileNames puts two FileName lines into the manifest, one for
            // Setup.exe and one for readme.txt.
            using (var server = Serve("FileName=Setup.exe\r\nFileName1=readme.txt", ("Setup.exe", CompileInstaller(argumentsFile)), ("readme.txt", new byte[] { 1 })))
            {
                var (updater, context, _) = Start(server);

                Assert.True(await updater.UpdateAsync(context));

                await WaitFor(() => File.Exists(argumentsFile));
                // The compiled installer wrote its arguments, joined by single spaces, so this
                // compares the exact command line the updater passed to it.
                Assert.Equal($"/passive UPDATE_SERVER={context.UpdateUri} RESTART_FRONT=TRUE", File.ReadAllText(argumentsFile));
                Assert.True(File.Exists(Path.Combine(updater.UpdatesStorageRootPath, "Update.cmd")));
            }
        }

        [Fact]
        public async Task ApplyWithoutAnExecutableEndsInError()
        {
            using (var server = Serve("FileName=readme.txt", ("readme.txt", new byte[] { 1 })))
            {
                var (updater, context, _) = Start(server);
                var release = (await updater.GetUpdateInfoAsync(context)).ApplicableUpdates.Single();
                await updater.EnsureUpdateOnStorage(context, release);

                await updater.ApplyAsync(context, release);

                Assert.Equal(UpdaterStatusType.Error, updater.Status);
                // With only readme.txt in the release there is nothing to run, and the test
                // expects an InvalidOperationException as the recorded error.
                Assert.IsType<InvalidOperationException>(updater.InternalError);
            }
        }

        private static HttpFileServer Serve(string fileNames, params (string path, byte[] content)[] files)
        {
            var server = new HttpFileServer();
            foreach (var (path, content) in files)
            {
                server.Put("update/" + path, content);
            }
            server.Put("update/updates.ini", Encoding.ASCII.GetBytes($"[UpdateInfo]\r\nVersion=2.0.0.0\r\n{fileNames}\r\n"));
            return server;
        }

        private static (Updater, DeploymentUpdateContext, ConcurrentQueue<UpdaterStatusType>) Start(HttpFileServer server)
        {
            // The 10 ms retry interval keeps the three checksum attempts fast.
            var updater = new Updater(RmsComponentType.Front, Guid.NewGuid().ToString("N")) { UpdateRetryInterval = TimeSpan.FromMilliseconds(10) };
            var statuses = new ConcurrentQueue<UpdaterStatusType>();
            updater.UpdaterStatusChanged += (sender, e) => statuses.Enqueue(e.UpdaterStatus);
            var context = new DeploymentUpdateContext(server.BaseUri, new DeploymentUpdateConfig()) { CurrentVersion = new Version(1, 0) };
            return (updater, context, statuses);
        }

        private static async Task WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms intervals, about 10 seconds in all, and the final
            // assertion reports a condition that never became true.
            for (var i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        /// <summary>An installer that writes its arguments to a file. Mono starts a managed .exe without a run bit.</summary>
        private static byte[] CompileInstaller(string argumentsFile)
        {
            var output = Path.Combine(TestFolder.Create(), "Setup.exe");
            // The compiled program writes its arguments, joined by spaces, to argumentsFile, which
            // is embedded in the source as a verbatim string literal.
            var source = "class Setup { static void Main(string[] args) { System.IO.File.WriteAllText(@\"" + argumentsFile + "\", string.Join(\" \", args)); } }";
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = output }, source);
            // A compile error fails the test here, before any download starts.
            Assert.Empty(result.Errors);
            return File.ReadAllBytes(output);
        }
    }
}
