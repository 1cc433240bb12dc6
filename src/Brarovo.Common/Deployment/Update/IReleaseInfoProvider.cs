/*
 * Declares an asynchronous source of release descriptions, obtained from an update context and a
 * DownloadManager.
 */
namespace Brarovo.Common.Deployment.Update
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IReleaseInfoProvider
    {
        Task<IEnumerable<ReleaseInfo>> GetReleasesAsync(DeploymentUpdateContext context, DownloadManager manager);
    }
}
