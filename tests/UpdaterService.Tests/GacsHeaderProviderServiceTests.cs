/*
 * Tests the header provider handed to the config-service client. The monitoring headers must carry
 * the install metadata, the transaction id must be a fresh version-4 GUID on each call, and the
 * installed plugins are the settings-file entries whose detect rule finds a registry value or an
 * installed MSI product. Settings come from gacs-settings.json beside the test binary, which the
 * settings reader loads. The plugin test also writes Windows Installer registration keys under
 * HKLM so the lookup by upgrade code finds a product, and Dispose deletes the file and those keys.
 */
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
        private const string Installer = @"Software\Microsoft\Windows\CurrentVersion\Installer\";
        private const string UpgradeCode = "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}";
        private const string ProductCode = "{9B1F0C2A-7D3E-4A61-8C55-2E4F6A7B8C9D}";
        /// <summary>
        /// These keys are where Windows Installer records an upgrade code's products, a product's
        /// name and its per-machine install properties; S-1-5-18 is LocalSystem, which per-machine
        /// installs are filed under.
        /// </summary>
        private readonly string[] msiKeys =
        {
            Installer + @"UpgradeCodes\" + Squash(UpgradeCode),
            @"Software\Classes\Installer\Products\" + Squash(ProductCode),
            Installer + @"UserData\S-1-5-18\Products\" + Squash(ProductCode),
        };
        private readonly string settingsFile = Path.Combine(AppContext.BaseDirectory, "gacs-settings.json");
        private readonly ICtxHttpHeaderProviderServiceCLI provider = new GacsHeaderProviderService("https://store.test/", Environment.UserName);
        private readonly RegistryScope registry = new();

        public void Dispose()
        {
            registry.Dispose();
            File.Delete(settingsFile);
            foreach (var key in msiKeys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void MonitoringHeaderCarriesInstallMetadata()
        {
            var headers = provider.HttpMonitoringHeaders();

            // The header must hold exactly what the metadata builder returns when called directly.
            Assert.Equal(GacsInstallMetadataHeader.GetInstallMetadata(), headers["Obrotro-Client-InstallMetadata"]);
        }

        [Fact]
        public void TransactionIdIsNewGuidEachCall()
        {
            var first = provider.UniqueTransactionIdHeader();
            var second = provider.UniqueTransactionIdHeader();

            Assert.Equal("Obrotro-TransactionId", first.Key);
            // Version 4 is the random GUID form that Guid.NewGuid produces, and two calls must
            // differ, so no id is reused.
            Assert.Equal(4, Guid.Parse(first.Value).Version);
            Assert.NotEqual(first.Value, second.Value);
        }

        /// <summary>The packed GUID form of Windows Installer's registry places.</summary>
        private static string Squash(string guid)
        {
            // Worked example: 3F2504E0-4F89-11D3-9A0C-0305E82C3301 becomes 0E4052F3, 98F4 and 3D11
            // from the reversed first groups, then A9C030508EC23310 from the last 16 digits with
            // each pair swapped.
            var hex = guid.Trim('{', '}').Replace("-", "");
            string Reverse(string part) => new string(part.Reverse().ToArray());
            return Reverse(hex[..8]) + Reverse(hex[8..12]) + Reverse(hex[12..16]) +
                string.Concat(Enumerable.Range(0, 8).Select(i => Reverse(hex.Substring(16 + 2 * i, 2))));
        }

        /// <summary>
        /// A detect rule is either "RegKey:&lt;path&gt;:REG_SZ:&lt;value&gt;" or
        /// "UpgradeCode:&lt;guid&gt;", as the entries below show.
        /// </summary>
        private static object Plugin(string name, string rule) => new { pluginName = name, pluginSettings = new { detectRule = rule } };

        [Fact]
        public void InstalledPluginsFollowDetectRules()
        {
            registry.Set(Registry.LocalMachine, PluginKey, "Version", "1.2.3");
            // The upgrade-code key lists its products by packed code as value names, which is how
            // the related-products enumeration finds this one.
            Registry.LocalMachine.CreateSubKey(msiKeys[0]).SetValue(Squash(ProductCode), "");
            Registry.LocalMachine.CreateSubKey(msiKeys[1]).SetValue("ProductName", "PluginE");
            // The test expects PluginE's version to come from this DisplayVersion.
            Registry.LocalMachine.CreateSubKey(msiKeys[2] + @"\InstallProperties").SetValue("DisplayVersion", "2.5.0");
            var plugins = new[]
            {
                Plugin("PluginA", @"RegKey:SOFTWARE\Obrotro\Tests\PluginA:REG_SZ:Version"),
                Plugin("PluginB", @"RegKey:SOFTWARE\Obrotro\Tests\NoSuchPlugin:REG_SZ:Version"),
                Plugin("PluginC", "UpgradeCode:{6D2B3F6E-0C41-4E0B-9A55-1D6E2C7B9F10}"),
                Plugin("PluginD", ""),
                Plugin("PluginE", "UpgradeCode:" + UpgradeCode),
            };
            // The plugin list is itself JSON stored as a string in the AutoUpdate setting, so it
            // is serialized twice.
            File.WriteAllText(settingsFile, JsonConvert.SerializeObject(new { AutoUpdate = new { AutoUpdatePluginsSettings = JsonConvert.SerializeObject(plugins) } }));

            var installed = provider.InstalledPlugins();

            // Only A, whose registry value exists, and E, whose upgrade code resolves to the
            // product written above, count. B's key is missing, C's upgrade code has no product
            // and D's rule is empty, and the list keeps the settings order.
            Assert.Equal(new[] { ("PluginA", "1.2.3"), ("PluginE", "2.5.0") }, installed.Select(p => (p.Name, p.Version)));
        }

        [Fact]
        public void NoSettingsFileGivesNoPlugins()
        {
            File.Delete(settingsFile);

            // With no settings file the result is an empty list, not null or an exception.
            Assert.Empty(provider.InstalledPlugins());
        }
    }
}
