/*
 * Immutable event data carrying the updater status after a change.
 */
namespace Brarovo.Common.Deployment.Update
{
    using System;

    public class UpdaterStatusChangedEventArgs : EventArgs
    {
        public UpdaterStatusChangedEventArgs(UpdaterStatusType statusType)
        {
            UpdaterStatus = statusType;
        }

        public UpdaterStatusType UpdaterStatus { get; }
    }
}
