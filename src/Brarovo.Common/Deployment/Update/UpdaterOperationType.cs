namespace Brarovo.Common.Deployment.Update
{
    /// <summary>
    /// Тип операции обновления.
    /// </summary>
    public enum UpdaterOperationType
    {
        DownloadingVersionInfo,
        DownloadingInstallerExecutable,
    }
}
