/*
 * Checks the settings layer. One test shows that CommonConfig.Instance falls back to its default
 * once an override is set to null, and that a saved user value is read back by a new instance. The
 * others show how DeploymentUpdateConfig and DeploymentUpdateContext turn a configured Url into
 * the update address. The first test writes to the real user settings.
 */
namespace Brarovo.Tests
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    using Brarovo.Common;
    using Brarovo.Common.Deployment;

    using Xunit;

    public class CommonSettingsTests
    {
        [Fact]
        public void OverrideIsDroppedByNullAndSavedValuesAreReadBack()
        {
            var defaultConfig = CommonConfig.Instance;
            // A GUID makes the value unique per run, so a culture saved by an earlier run cannot
            // satisfy the check.
            var culture = "ru-RU-" + Guid.NewGuid().ToString("N");
            defaultConfig.UiCultureName = culture;
            Assert.True(defaultConfig.Save());

            CommonConfig.Instance = new DeploymentTestConfig();
            Assert.IsType<DeploymentTestConfig>(CommonConfig.Instance);
            CommonConfig.Instance = null;
            Assert.Same(defaultConfig, CommonConfig.Instance);

            // A second instance of the same type loads the settings anew. The culture it reads
            // must therefore come from what Save wrote, not from the first instance's memory.
            var fresh = (ICommonConfig)Activator.CreateInstance(defaultConfig.GetType(), nonPublic: true);
            Assert.Equal(culture, fresh.UiCultureName);
        }

        [Fact]
        public void UpdateConfigIsReadFromXml()
        {
            var serializer = new XmlSerializer(typeof(DeploymentUpdateConfig));
            var config = (DeploymentUpdateConfig)serializer.Deserialize(new StringReader("<DeploymentUpdateConfig><Url>/upd/x</Url></DeploymentUpdateConfig>"));

            // The leading slash is dropped: "/upd/x" ends up as the relative URI "upd/x".
            Assert.Equal("upd/x", config.UpdateUri.ToString());
            Assert.Throws<ArgumentNullException>(() => config.Url = null);
        }

        [Fact]
        public void ContextPutsTheConfiguredPathUnderTheServer()
        {
            var context = new DeploymentUpdateContext(new Uri("http://127.0.0.1:8080/app"), new DeploymentUpdateConfig());

            Assert.Equal("http://127.0.0.1:8080/app/update/", context.UpdateUri.ToString());
            Assert.Equal("http://127.0.0.1:8080/app/update/updates.ini", context.GetFileLocationUri("updates.ini").ToString());

            var absolute = new DeploymentUpdateConfig { Url = "http://127.0.0.1:9090/elsewhere" };
            // An absolute Url replaces the server address altogether and gains a trailing slash.
            Assert.Equal("http://127.0.0.1:9090/elsewhere/", new DeploymentUpdateContext(new Uri("http://127.0.0.1:8080/app"), absolute).UpdateUri.ToString());
        }

        /// <summary>
        /// This class serves only as a distinct ICommonConfig to set as the override; its values
        /// are never read.
        /// </summary>
        private sealed class DeploymentTestConfig : ICommonConfig
        {
            public bool CheckObjectInCacheForConverter { get; set; }
            public string HomePath => string.Empty;
            public bool KeepAliveHttpWebRequestFlag { get; set; }
            public string MainRegKey => string.Empty;
            public bool NeedSubstituteSupplierPrice { get; set; }
            public int RepeatCallsServerCount { get; set; }
            public int RepeatCallsServerTimeoutInMs { get; set; }
            public string ServerUrl => string.Empty;
            public string UiCultureName { get; set; }
            public bool UseSupplierProducts { get; set; }
            public bool UpdateCacheAfterReconnection { get; set; }
            public bool DailyCacheSaving { get; set; }
            public int CacheSavingPeriod { get; set; }
            public int CacheSavingMinutesTime { get; set; }
            public bool CanArchiveCache { get; set; }
            public bool Save() => true;
        }
    }
}
