namespace Brarovo.Deployment.CustomActions.Common {
    /// <summary>
    /// The values of the Root column of Windows Installer's registry tables.
    /// </summary>
    public enum RegistryRoot {
        UserOrMachine = -1,
        ClassesRoot = 0,
        CurrentUser = 1,
        LocalMachine = 2,
        Users = 3,
    }
}
