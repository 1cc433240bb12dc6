/*
 * Updater states. NotExecuted comes first, so it is the default value zero.
 */
namespace Brarovo.Common.Deployment.Update
{
    /// <summary>
    /// Тип статуса обновления.
    /// </summary>
    public enum UpdaterStatusType
    {
        NotExecuted,
        Pause,
        Abort,
        Error,
        Complete,
        LoadingUpdateInfo,
        UpdateVersionResolved,
        Downloading
    }
}
