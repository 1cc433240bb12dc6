/*
 * Declares shared client settings. The home path, registry key and server address are read-only,
 * while the flags and counts for caching, server call retries, supplier data and UI culture can be
 * set. Save persists the settings and returns a bool.
 */
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;

namespace Brarovo.Common
{
    public interface ICommonConfig
    {
        bool CheckObjectInCacheForConverter { get; set; }
        string HomePath { get; }
        bool KeepAliveHttpWebRequestFlag { get; set; }
        string MainRegKey { get; }
        bool NeedSubstituteSupplierPrice { get; set; }
        int RepeatCallsServerCount { get; set; }
        int RepeatCallsServerTimeoutInMs { get; set; }
        string ServerUrl { get; }
        string UiCultureName { get; set; }
        bool UseSupplierProducts { get; set; }
        bool UpdateCacheAfterReconnection { get; set; }
        bool DailyCacheSaving { get; set; }
        int CacheSavingPeriod { get; set; }
        int CacheSavingMinutesTime { get; set; }
        bool CanArchiveCache { get; set; }

        bool Save();
    }
}
