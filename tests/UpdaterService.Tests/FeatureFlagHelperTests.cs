/*
 * Checks FeatureFlagHelper's reads against values written to the feature-flag key in HKCU: the
 * named flags, the generic enabled check with its found flag, string and DWORD reads, and the
 * per-plugin status map. Each test sets and deletes values through a RegistryScope that is
 * disposed with the test.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Obrotro.FeatureFlagsWrapper;
using Xunit;

namespace UpdaterService.Tests
{
    public class FeatureFlagHelperTests : IDisposable
    {
        private const string Store = @"Software\Obrotro\FeatureFlags";
        private readonly RegistryScope registry = new();
        private readonly RegistryKey hkcu = Registry.CurrentUser;

        public void Dispose() => registry.Dispose();

        [Fact]
        public void FlagsComeFromTheLibrary()
        {
            // A DWORD 1 reads as enabled and 0 as disabled, and a flag with no value at all also
            // reads as disabled.
            registry.Set(hkcu, Store, "isDevicePostureEnabled", 1, RegistryValueKind.DWord)
                .Set(hkcu, Store, "isConnectionLeaseEnabled", 0, RegistryValueKind.DWord)
                .Delete(hkcu, Store, "isAuthmanLiteEnabled");

            Assert.True(FeatureFlagHelper.isDevicePostureEnabled());
            Assert.False(FeatureFlagHelper.isConnectionLeaseEnabled());
            Assert.False(FeatureFlagHelper.isAuthmanLiteEnabled());
        }

        [Fact]
        public void IsFeatureEnabledReportsFound()
        {
            registry.Set(hkcu, Store, "TestFlag", 1, RegistryValueKind.DWord).Delete(hkcu, Store, "MissingFlag");
            bool found = false;

            Assert.True(FeatureFlagHelper.isFeatureEnabled("TestFlag", ref found));
            Assert.True(found);
            // found goes back to false here after being true, so the method writes it on every
            // call, not only when the flag exists.
            Assert.False(FeatureFlagHelper.isFeatureEnabled("MissingFlag", ref found));
            Assert.False(found);
            Assert.True(FeatureFlagHelper.IsFeatureFlagEnabled("TestFlag"));
        }

        [Fact]
        public void StringAndDwordValues()
        {
            registry.Set(hkcu, Store, "TestString", "channel-b").Set(hkcu, Store, "TestDword", 42, RegistryValueKind.DWord);
            bool found = false;

            Assert.Equal("channel-b", FeatureFlagHelper.getFeatureFlagStringValue("TestString", ref found));
            Assert.True(found);
            Assert.Equal("channel-b", FeatureFlagHelper.GetFeatureFlagString("TestString"));
            // The plain string read turns a missing value into an empty string instead of
            // reporting it.
            Assert.Equal(string.Empty, FeatureFlagHelper.GetFeatureFlagString("MissingString"));
            Assert.Equal(42, FeatureFlagHelper.getFeatureFlagDwordValue("TestDword", ref found));
            Assert.True(found);
            // The plain DWORD read returns an unsigned 42, while the ref form returns a signed
            // int.
            Assert.Equal(42u, FeatureFlagHelper.GetFeatureFlagDword("TestDword"));
            // A missing DWORD gives 0 with found false, so only found tells a stored 0 from an
            // absent value.
            Assert.Equal(0, FeatureFlagHelper.getFeatureFlagDwordValue("MissingDword", ref found));
            Assert.False(found);
        }

        [Fact]
        public void PluginStatusPerId()
        {
            registry.Set(hkcu, Store, "pluginA", 0, RegistryValueKind.DWord).Delete(hkcu, Store, "pluginB");
            var plugins = new Dictionary<string, bool>();

            FeatureFlagHelper.GetPluginsFeatureFlagStatus(new List<string> { "pluginA", "pluginB" }, ref plugins);
            // For plugins the default is reversed: a DWORD 0 disables pluginA, while pluginB with
            // no value counts as enabled.
            Assert.Equal(new Dictionary<string, bool> { ["pluginA"] = false, ["pluginB"] = true }, plugins);

            FeatureFlagHelper.GetPluginsFeatureFlagStatus(new List<string>(), ref plugins);
            // An empty id list leaves the map empty, so entries from the earlier call don't
            // survive a new call.
            Assert.Empty(plugins);
        }
    }
}
