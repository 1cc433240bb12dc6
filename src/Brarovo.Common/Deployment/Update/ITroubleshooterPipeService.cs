/*
 * Defines a WCF service contract with one awaitable operation that asks the service to run the
 * executable at a path, passing a signature and optional parameters, and returns a
 * RunApplicationResult.
 */
namespace Brarovo.Common.Deployment.Update
{
    using Brarovo.Framework.Attributes.JetBrains;

    using System.ServiceModel;
    using System.Threading.Tasks;

    [ServiceContract]
    public interface ITroubleshooterPipeService
    {
        [OperationContract]
        [NotNull]
        Task<RunApplicationResult> ExecuteApplicationAsync([NotNull] string path, [NotNull] string signature, [CanBeNull] string parameters);
    }
}
