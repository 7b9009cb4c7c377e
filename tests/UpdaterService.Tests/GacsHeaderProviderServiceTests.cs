using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AccountConfig;
using CtxGacs.CLI;
using Microsoft.Win32;
using Newtonsoft.Json;
using UpdaterService.gacs;
using Xunit;

namespace UpdaterService.Tests
{
    public class GacsHeaderProviderServiceTests : IDisposable
    {
        private const string PluginKey = @"SOFTWARE\Obrotro\Tests\PluginA";
        private readonly string settingsFile = Path.Combine(AppContext.BaseDirectory, "gacs-settings.json");
        private readonly ICtxHttpHeaderProviderServiceCLI provider = new GacsHeaderProviderService("https://store.test/", Environment.UserName);
        private readonly RegistryScope registry = new();

        public void Dispose()
        {
            registry.Dispose();
            File.Delete(settingsFile);
        }

        [Fact]
        public void MonitoringHeaderCarriesInstallMetadata()
        {
            var headers = provider.HttpMonitoringHeaders();

            Assert.Equal(GacsInstallMetadataHeader.GetInstallMetadata(), headers["Obrotro-Client-InstallMetadata"]);
        }

        [Fact]
        public void TransactionIdIsNewGuidEachCall()
        {
            var first = provider.UniqueTransactionIdHeader();
            var second = provider.UniqueTransactionIdHeader();

            Assert.Equal("Obrotro-TransactionId", first.Key);
            Assert.Equal(4, Guid.Parse(first.Value).Version);
            Assert.NotEqual(first.Value, second.Value);
        }

        private static object Plugin(string name, string rule) => new { pluginName = name, pluginSettings = new { detectRule = rule } };

        [Fact]
        public void InstalledPluginsFollowDetectRules()
        {
            registry.Set(Registry.LocalMachine, PluginKey, "Version", "1.2.3");
            var plugins = new[]
            {
                Plugin("PluginA", @"RegKey:SOFTWARE\Obrotro\Tests\PluginA:REG_SZ:Version"),
                Plugin("PluginB", @"RegKey:SOFTWARE\Obrotro\Tests\NoSuchPlugin:REG_SZ:Version"),
                Plugin("PluginC", "UpgradeCode:{6D2B3F6E-0C41-4E0B-9A55-1D6E2C7B9F10}"),
                Plugin("PluginD", ""),
            };
            File.WriteAllText(settingsFile, JsonConvert.SerializeObject(new { AutoUpdate = new { AutoUpdatePluginsSettings = JsonConvert.SerializeObject(plugins) } }));

            var installed = provider.InstalledPlugins();

            Assert.Equal(new[] { ("PluginA", "1.2.3") }, installed.Select(p => (p.Name, p.Version)));
        }

        [Fact]
        public void NoSettingsFileGivesNoPlugins()
        {
            File.Delete(settingsFile);

            Assert.Empty(provider.InstalledPlugins());
        }
    }
}
