/*
 * Checks Configuration.Load against config.json under the shared base path. With no file, it
 * writes a default one and throws; a saved configuration that fails its check loads as null.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using Xunit;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void FirstStartWritesDefaultConfigAndThrows()
        {
            var basePath = TestSetup.Reset();

            // Reset has just deleted config.json, so Load meets a first start.
            var exception = Assert.Throws<Exception>(() => Configuration.Load());

            Assert.Equal("Missing configuration. Please adjust config.json!", exception.Message);
            var written = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(Path.Combine(basePath, "config.json")));
            Assert.Equal(0, written.ProjectHoursFieldId);
            Assert.Equal(24, written.DelayHoursBetweenNotifications);
        }

        /// <summary>
        /// A TresholdFieldId of 0, or an empty receiver list, makes Load return null; field id 2
        /// with the sample's two receivers loads.
        /// </summary>
        [Theory]
        [InlineData(2, true, true)]
        [InlineData(0, true, false)]
        [InlineData(2, false, false)]
        public void LoadReturnsNullForConfigThatFailsVerify(int tresholdFieldId, bool withReceivers, bool valid)
        {
            TestSetup.Reset();
            var configuration = TestSetup.Sample("Data Source=127.0.0.1,14330;User ID=sa;Password=x");
            configuration.TresholdFieldId = tresholdFieldId;
            if (!withReceivers)
            {
                configuration.EmailSettings.Receivers.Clear();
            }
            configuration.Save();

            var loaded = Configuration.Load();

            Assert.Equal(valid, loaded != null);
        }
    }
}
