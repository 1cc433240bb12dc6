namespace Brarovo.Deployment.CustomActions.Common {
    using System;

    /// <summary>
    /// The values of the Type column of Windows Installer's locator tables.
    /// </summary>
    [Flags]
    public enum LocatorTypes {
        Directory = 0,
        FileName = 1,
        RawValue = 2,
        SixtyFourBit = 16,
    }
}
