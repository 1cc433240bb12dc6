/*
 * Carries the outcome of a request to run an application as a data contract sent between
 * processes: an outcome code, an optional exit code and, on the local side only, an exception.
 */
namespace Brarovo.Common.Deployment.Update
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The contract namespace has to match the service's, or the result does not map across the
    /// pipe.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Brarovo.Troubleshooter.Core.Contracts")]
    public class RunApplicationResult
    {
        public RunApplicationResult(ExecuteApplicationResult executionResult, int? exitCode = null)
        {
            ExecutionResult = executionResult;
            ExitCode = exitCode;
        }

        /// <summary>
        /// Used when the call itself failed: the outcome is UnknownError, ExitCode stays null, and
        /// a null exception is rejected.
        /// </summary>
        public RunApplicationResult(Exception error)
        {
            ExecutionResult = ExecuteApplicationResult.UnknownError;
            Error = error ?? throw new ArgumentNullException(nameof(error));
        }

        [DataMember(Name = "executionResult")]
        public ExecuteApplicationResult ExecutionResult { get; private set; }

        [DataMember(Name = "exitCode")]
        public int? ExitCode { get; private set; }

        /// <summary>
        /// Not serialized, so Error is set only where the result was built from an exception.
        /// </summary>
        [IgnoreDataMember]
        public Exception Error { get; private set; }

        public override string ToString()
        {
            // Example: CompletedWithCode with exit code 3 prints "CompletedWithCode (3)", and
            // Success with no exit code prints "Success ()".
            return $"{ExecutionResult} ({ExitCode})";
        }

        public enum ExecuteApplicationResult
        {
            Success = 1,
            FileNotExists = 2,
            SignatureIsInvalid = 3,
            CompletedWithCode = 4,
            UnknownError = 100,
        }
    }
}
