/*
 * Sealed exception for a failed update launch, with a message and an optional inner exception that
 * defaults to null.
 */
namespace Brarovo.Common.Deployment.Update
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    public sealed class UpdateLaunchingFailedException : Exception
    {
        public UpdateLaunchingFailedException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
