/*
 * Wrappers that pass each call straight to the matching Task method with no added behaviour, so
 * callers use one class for WhenAll, Run, FromResult and Delay.
 */
namespace Brarovo.Framework.Common
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Task helpers in one place.
    /// </summary>
    public static class TaskEx
    {
        public static Task<T[]> WhenAll<T>(IEnumerable<Task<T>> tasks)
        {
            return Task.WhenAll(tasks);
        }

        public static Task<T> Run<T>(Func<Task<T>> function)
        {
            return Task.Run(function);
        }

        public static Task<T> FromResult<T>(T result)
        {
            return Task.FromResult(result);
        }

        /// <summary>
        /// If the token is cancelled, the returned task ends cancelled rather than completing.
        /// </summary>
        public static Task Delay(TimeSpan delay, CancellationToken cancellationToken)
        {
            return Task.Delay(delay, cancellationToken);
        }
    }
}
