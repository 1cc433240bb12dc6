/*
 * Settings go through ApplicationSettingsBase: each typed property casts what the overridden
 * indexer returns. The indexer and the explicit Save take the same static lock, so a save never
 * interleaves with a read or write of a value. When nothing is stored, the DefaultSettingValue
 * string is converted to the property type, so "0" becomes int 0, "False" becomes false and ""
 * becomes an empty string.
 */
namespace Brarovo.Common
{
    using System.Configuration;

    /// <summary>
    ///     The default common settings: the read-write values are user-scoped and are written
    ///     by Save(), the read-only ones are application-scoped. Values are read and written
    ///     under one lock, as downloads read them from several threads at once.
    /// </summary>
    internal sealed class DefaultCommonConfig : ApplicationSettingsBase, ICommonConfig
    {
        /// <summary>
        /// The lock is static, so every instance of this class shares it, including a second
        /// instance made to reload the settings.
        /// </summary>
        private static readonly object mutex = new object();

        public override object this[string propertyName]
        {
            // A name that is not a declared setting makes the base indexer throw
            // SettingsPropertyNotFoundException, not return null.
            get { lock (mutex) { return base[propertyName]; } }
            set { lock (mutex) { base[propertyName] = value; } }
        }

        /// <summary>
        /// With no saved user value this reads false. After a successful Save it reads the saved
        /// value in later instances.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool CheckObjectInCacheForConverter
        {
            get { return (bool)this[nameof(CheckObjectInCacheForConverter)]; }
            set { this[nameof(CheckObjectInCacheForConverter)] = value; }
        }

        /// <summary>
        /// This setting has no setter and is application-scoped, so Save never writes it. It keeps
        /// the value from the application's configuration, or the empty default.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string HomePath
        {
            get { return (string)this[nameof(HomePath)]; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool KeepAliveHttpWebRequestFlag
        {
            get { return (bool)this[nameof(KeepAliveHttpWebRequestFlag)]; }
            set { this[nameof(KeepAliveHttpWebRequestFlag)] = value; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string MainRegKey
        {
            get { return (string)this[nameof(MainRegKey)]; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool NeedSubstituteSupplierPrice
        {
            get { return (bool)this[nameof(NeedSubstituteSupplierPrice)]; }
            set { this[nameof(NeedSubstituteSupplierPrice)] = value; }
        }

        /// <summary>
        /// A zero default applies to both repeat settings until a user value is saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int RepeatCallsServerCount
        {
            get { return (int)this[nameof(RepeatCallsServerCount)]; }
            set { this[nameof(RepeatCallsServerCount)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int RepeatCallsServerTimeoutInMs
        {
            get { return (int)this[nameof(RepeatCallsServerTimeoutInMs)]; }
            set { this[nameof(RepeatCallsServerTimeoutInMs)] = value; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ServerUrl
        {
            get { return (string)this[nameof(ServerUrl)]; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string UiCultureName
        {
            get { return (string)this[nameof(UiCultureName)]; }
            set { this[nameof(UiCultureName)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseSupplierProducts
        {
            get { return (bool)this[nameof(UseSupplierProducts)]; }
            set { this[nameof(UseSupplierProducts)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UpdateCacheAfterReconnection
        {
            get { return (bool)this[nameof(UpdateCacheAfterReconnection)]; }
            set { this[nameof(UpdateCacheAfterReconnection)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DailyCacheSaving
        {
            get { return (bool)this[nameof(DailyCacheSaving)]; }
            set { this[nameof(DailyCacheSaving)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int CacheSavingPeriod
        {
            get { return (int)this[nameof(CacheSavingPeriod)]; }
            set { this[nameof(CacheSavingPeriod)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int CacheSavingMinutesTime
        {
            get { return (int)this[nameof(CacheSavingMinutesTime)]; }
            set { this[nameof(CacheSavingMinutesTime)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool CanArchiveCache
        {
            get { return (bool)this[nameof(CanArchiveCache)]; }
            set { this[nameof(CanArchiveCache)] = value; }
        }

        /// <summary>
        ///     Writes the user-scoped values; false when they could not be written.
        /// </summary>
        bool ICommonConfig.Save()
        {
            // Only ConfigurationException becomes false. Any other exception from saving still
            // propagates to the caller.
            try
            {
                lock (mutex)
                {
                    // This calls ApplicationSettingsBase.Save, not this method: an explicit
                    // interface member is not reachable by its bare name, so there is no
                    // recursion.
                    Save();
                }
                return true;
            }
            catch (ConfigurationException)
            {
                return false;
            }
        }
    }
}
