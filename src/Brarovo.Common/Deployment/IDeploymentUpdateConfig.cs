/*
 * Exposes the single address that deployment update configuration supplies, as a Uri.
 */
namespace Brarovo.Common.Deployment
{
    using System;

    public interface IDeploymentUpdateConfig
    {
        Uri UpdateUri { get; }
    }
}
