/*
 * Updates the Front component once from the server URL given as the single argument, using a
 * default DeploymentUpdateConfig. Each status change and each progress report is printed as the
 * updater raises it. UpdateAsync is waited on synchronously. The exit code is 0 when it reports an
 * update, 1 when it does not and 2 on wrong usage.
 */
namespace Brarovo.Examples.UpdateExample
{
    using System;

    using Brarovo.Common.Deployment;
    using Brarovo.Common.Deployment.Update;

    /// <summary>
    /// Updates from a server: mono UpdateExample.exe SERVER_URL
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: mono UpdateExample.exe SERVER_URL");
                return 2;
            }

            var context = new DeploymentUpdateContext(new Uri(args[0]), new DeploymentUpdateConfig());
            var updater = new Updater(RmsComponentType.Front);
            updater.UpdaterStatusChanged += (sender, e) => Console.WriteLine($"Status: {e.UpdaterStatus}");
            // ProgressInfo may be null here, and then both byte counts print as empty.
            updater.UpdaterProgressChanged += (sender, e) => Console.WriteLine($"Progress: {e.ProgressInfo?.TotalBytesDownloaded} of {e.ProgressInfo?.TotalBytesToDownload} bytes");

            var updated = updater.UpdateAsync(context).GetAwaiter().GetResult();

            Console.WriteLine($"Updated: {updated}");
            Console.WriteLine($"Version: {updater.Version}");
            Console.WriteLine($"Final status: {updater.Status}");
            if (updater.InternalError != null)
            {
                Console.WriteLine($"Error: {updater.InternalError}");
            }
            return updated ? 0 : 1;
        }
    }
}
