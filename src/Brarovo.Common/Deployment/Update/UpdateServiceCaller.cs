/*
 * Calls a local named-pipe WCF service to run an executable and attaches an RSA signature of the
 * file so the service can check it. TryInvokeAsync opens a client on the fixed pipe address, sets
 * a long operation timeout, signs the file with the embedded key, sends the call and reduces the
 * outcome to a success flag. Any exception becomes a failed result instead of propagating.
 */
namespace Brarovo.Common.Deployment.Update
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading.Tasks;

    using Brarovo.Framework.Attributes.JetBrains;

    internal class UpdateServiceCaller : ClientBase<ITroubleshooterPipeService>
    {
        /// <summary>
        /// CSP key blob, stored in base 64 and imported again before each signing.
        /// </summary>
        private const string KeyBlob = "<RSA_PRIVATE_KEY_BLOB_BASE64>";

        private const string UpdaterServiceUri = "net.pipe://localhost/TroubleshooterService/";

        /// <summary>
        /// Set as the channel operation timeout, so a run can take up to 30 minutes before the call
        /// fails.
        /// </summary>
        public static readonly TimeSpan ServiceMethodCallTimeout = TimeSpan.FromMinutes(30);

        public UpdateServiceCaller(string pipeName)
            : base(
                new ServiceEndpoint(
                    ContractDescription.GetContract(typeof(ITroubleshooterPipeService)),
                    new NetNamedPipeBinding(),
                    new EndpointAddress(pipeName)))
        {
        }

        public Task<RunApplicationResult> ExecuteApplicationAsync([NotNull] string path, [CanBeNull] string parameters)
        {
            // The signature is computed on the calling side, and the whole file is read before the
            // call is sent.
            return Channel.ExecuteApplicationAsync(path, GenerateFileSignature(path), parameters);
        }
        
        public static async Task<(bool isSuccess, RunApplicationResult result)> TryInvokeAsync([NotNull] string path, [CanBeNull] string parameters)
        {
            try
            {
                using (var client = new UpdateServiceCaller(UpdaterServiceUri))
                {
                    client.InnerChannel.OperationTimeout = ServiceMethodCallTimeout;

                    var result = await client.ExecuteApplicationAsync(path, parameters);
                    // Only a missing file or a bad signature counts as failure. CompletedWithCode,
                    // UnknownError and any other value from the service count as success, and the
                    // detail stays in result.
                    var isSuccess = result.ExecutionResult != RunApplicationResult.ExecuteApplicationResult.FileNotExists &&
                                    result.ExecutionResult != RunApplicationResult.ExecuteApplicationResult.SignatureIsInvalid;

                    return (isSuccess, result);
                }
            }
            catch (Exception e)
            {
                // Connection, timeout, signing and file errors all end here, and result then holds
                // the exception with UnknownError.
                var result = new RunApplicationResult(e);
                return (false, result);
            }
        }

        [NotNull]
        private string GenerateFileSignature([NotNull] string path)
        {
            using (var rsa = new RSACryptoServiceProvider())
            using (var assemblyStream = File.OpenRead(path))
            {
                rsa.ImportCspBlob(Convert.FromBase64String(KeyBlob));
                // Hashes the file stream with SHA-512 and signs the hash with the imported key;
                // the signature travels as a base 64 string.
                var resultSignature = rsa.SignData(assemblyStream, new SHA512CryptoServiceProvider());
                return Convert.ToBase64String(resultSignature);
            }
        }
    }
}
