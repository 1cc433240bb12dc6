/*
 * Runs a whole update in one call and checks a Windows identity for administrator rights.
 * UpdateAsync fetches update info, picks the last applicable update, makes sure it is on storage,
 * and applies it only if the updater then reports Complete.
 */
namespace Brarovo.Common.Deployment.Update
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading.Tasks;

    using Brarovo.Framework.Attributes.JetBrains;
    using Brarovo.Framework.Common;

    using log4net;

    public static class UpdaterExtensions
    {
        public static async Task<bool> UpdateAsync([NotNull] this Updater updater, DeploymentUpdateContext ctx)
        {
            if (updater.IsUpdating)
                throw new InvalidOperationException("Updater is already running an update procedure.");

            Log.Info("Update procedure initiated");

            var updateInfo = await updater.GetUpdateInfoAsync(ctx);
            // The last entry in the list is chosen. Null update info or an empty list both return
            // false before anything is downloaded.
            var lastUpdate = updateInfo?.ApplicableUpdates.LastOrDefault();

            if (lastUpdate == null)
                return false;
            
            await updater.EnsureUpdateOnStorage(ctx, lastUpdate);

            // Any other status after the storage step, such as Pause, Abort or Error, returns
            // false without applying.
            if (updater.Status != UpdaterStatusType.Complete)
                return false;

            await updater.ApplyAsync(ctx, lastUpdate);
            Log.Info("Update procedure completed.");
            return true;
        }

        public static bool IsElevated(this WindowsIdentity userIdentity)
        {
            return new WindowsPrincipal(userIdentity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(UpdaterExtensions));
    }
}
