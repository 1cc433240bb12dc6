/*
 * Sealed exception with only a parameterless constructor, so it carries the default message.
 */
using System;

namespace Brarovo.Common.Deployment.Update
{
    public sealed class InvalidUpdateManifestException : Exception
    {
        public InvalidUpdateManifestException()
        {
        }
    }
}
