/*
 * Sealed exception carrying only a message from the caller, for update binaries found corrupted.
 */
namespace Brarovo.Common.Deployment.Update
{
    using System;

    public sealed class UpdateBinariesCorruptedException : Exception
    {
        public UpdateBinariesCorruptedException(string message) : base(message)
        {
        }
    }
}
