namespace Brarovo.Common
{
    /// <summary>
    ///     Дает доступ к Brarovo.Common-е.
    ///     Synchronously thread-safe.
    /// </summary>
    public class CommonConfig
    {
        /// <summary>
        ///     Обект доступа к общему конфигу.
        ///     Желательно всегда брать актуальный обект от CommonConfig.
        ///     В не WinRT-е возможно изменение обекта для тестов.
        /// </summary>
        public static ICommonConfig Instance
        {
            get
            {
                // Only the override is read under the lock. The default is built once by Lazy,
                // which is thread-safe by default, so it is returned outside the lock.
                lock(mutex)
                {
                    if (instance != null)
                    {
                        return instance;
                    }
                }
                return defaultCommonConfig.Value;
            }
            set
            {
                lock (mutex)
                {
                    // Assigning null drops the override, and the getter falls back to the shared
                    // default again.
                    instance = value;
                }
            }
        }

        private static ICommonConfig instance;
        private static readonly System.Lazy<DefaultCommonConfig> defaultCommonConfig = new System.Lazy<DefaultCommonConfig>(() => new DefaultCommonConfig());
        private static readonly object mutex = new object();
    }
}
