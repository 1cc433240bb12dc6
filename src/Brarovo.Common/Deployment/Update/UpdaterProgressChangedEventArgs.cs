/*
 * Immutable event data for updater progress: the running operation, whether its progress is
 * indeterminate, and optional download details.
 */
namespace Brarovo.Common.Deployment.Update
{
    using System;
    
    using Brarovo.Framework.Attributes.JetBrains;

    public class UpdaterProgressChangedEventArgs : EventArgs
    {
        public UpdaterProgressChangedEventArgs(UpdaterOperationType operationType, bool isIndeterminate, [CanBeNull] DownloadProgressInfo downloadProgressInfo)
        {
            UpdaterOperation = operationType;
            IsIndeterminate = isIndeterminate;
            ProgressInfo = downloadProgressInfo;
        }

        public UpdaterOperationType UpdaterOperation { get; }

        public bool IsIndeterminate { get; }

        /// <summary>
        /// May be null, so check it before reading download figures.
        /// </summary>
        [CanBeNull]
        public DownloadProgressInfo ProgressInfo { get; }
    }
}
