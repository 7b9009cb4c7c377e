/*
 * Checks the install-metadata header value: base64 of UTF-8 JSON with six fields read from the
 * install key in HKLM and HKCU. The constructor deletes all six values from both hives so each
 * test starts from the defaults. Metadata decodes the header back into a JObject for deep
 * comparison.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using AccountConfig;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UpdaterService.Tests
{
    public class GacsInstallMetadataHeaderTests : IDisposable
    {
        private const string Install = @"SOFTWARE\Obrotro\Install";
        private readonly RegistryScope registry = new();

        public GacsInstallMetadataHeaderTests()
        {
            foreach (var name in new[] { "CwaAutoUpdateEnabled", "CwaInstallSource", "CwaPolicyAtInstall", "CwaVersionAtInstall", "PreviousCwaVersion", "CwaPackageType" })
            {
                registry.Delete(Registry.LocalMachine, Install, name).Delete(Registry.CurrentUser, Install, name);
            }
        }

        public void Dispose() => registry.Dispose();

        private static JObject Metadata() =>
            JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(GacsInstallMetadataHeader.GetInstallMetadata())));

        [Fact]
        public void DecodesToTheSixFields()
        {
            // HKLM wins where both hives are set (MachineSource), and HKCU supplies a value
            // missing in HKLM (24.1.0). The DWORD policy 7 still comes out as "None", the string
            // "False" becomes boolean false, and "ARM64" is lowercased under the key Arch.
            registry.Set(Registry.LocalMachine, Install, "CwaInstallSource", "MachineSource")
                .Set(Registry.CurrentUser, Install, "CwaInstallSource", "UserSource")
                .Set(Registry.CurrentUser, Install, "CwaVersionAtInstall", "24.1.0")
                .Set(Registry.LocalMachine, Install, "CwaPolicyAtInstall", 7, RegistryValueKind.DWord)
                .Set(Registry.LocalMachine, Install, "CwaAutoUpdateEnabled", "False")
                .Set(Registry.LocalMachine, Install, "CwaPackageType", "ARM64");

            Assert.Equal(JObject.Parse(@"{""autoUpdateEnabled"": false, ""installSource"": ""MachineSource"", ""policyAtInstall"": ""None"",
                ""cwaVersionAtInstall"": ""24.1.0"", ""previousCwaVersion"": ""None"", ""Arch"": ""arm64""}"), Metadata(), JToken.EqualityComparer);
        }

        [Fact]
        public void DefaultsWithoutValues()
        {
            // With no package type stored, Arch follows the test process's own architecture: arm64
            // on Arm64 and x64 on anything else.
            var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

            // The other defaults are autoUpdateEnabled true, installSource "Manual" and "None" for
            // the remaining fields.
            Assert.Equal(JObject.Parse(@"{""autoUpdateEnabled"": true, ""installSource"": ""Manual"", ""policyAtInstall"": ""None"",
                ""cwaVersionAtInstall"": ""None"", ""previousCwaVersion"": ""None"", ""Arch"": """ + arch + @"""}"), Metadata(), JToken.EqualityComparer);
        }
    }
}
