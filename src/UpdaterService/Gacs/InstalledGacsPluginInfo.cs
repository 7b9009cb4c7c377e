/*
 * Builds a list of installed plugins, each with a name and version, by reading a JSON array of
 * plugin settings from the GACS client service and testing each plugin's detect rule against the
 * local machine. GetInstalledGacsPluginInfo calls FetchGacsPlugins once, then splits each rule and
 * dispatches on its first token. An UpgradeCode rule goes to the Windows Installer lookup and a
 * RegKey rule to the registry lookup. Both lookups return an empty string when nothing is found,
 * and only a non-blank version adds an entry. Errors are logged and absorbed at each level, so
 * callers get an empty or partial list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using CtxGacs.CLI;
using Dazzle.AppMonitor.PluginInstall;
using log4net;
using LibGacsClientService.Net;
using Microsoft.Win32;
using Newtonsoft.Json;
using UpdaterServiceUtility.Models;

namespace UpdaterService.Gacs
{
    /// <summary>
    /// Windows-only because both lookups use the registry or Windows Installer calls.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class InstalledGacsPluginInfo
    {
        static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static List<GacsPluginCLI> GetInstalledGacsPluginInfo()
        {
            List<GacsPluginCLI> installedGacsPluginList = new List<GacsPluginCLI>();

            try
            {
                // Null covers both a failed read and unparsable JSON; FetchGacsPlugins has already
                // logged which one.
                List<AutoUpdatePluginSettings> autoUpdatePluginSettingsList = FetchGacsPlugins();
                if (autoUpdatePluginSettingsList == null)
                {
                    Log.Info("GACS plugin settings not found.");
                    return installedGacsPluginList;
                }

                // Logs every plugin as name:rule in one comma-joined line; an entry whose
                // PluginSettings is null throws here, and the catch below then returns an empty
                // list.
                string pluginNameWithDetectRule = string.Join(
                    ",",
                    autoUpdatePluginSettingsList.Select(au =>
                        au.PluginName + ":" + au.PluginSettings.DetectRule
                    )
                );
                Log.Info("Plugin name and detect rule: " + pluginNameWithDetectRule + ".");

                // Splitting on colons and both quote kinds, with empty pieces dropped, also strips
                // quoting around values: `UpgradeCode:"X"` gives UpgradeCode and X, and
                // `RegKey:"P":"N":"V"` gives RegKey, P, N and V.
                char[] charsToSplit = { ':', '"', '\'' };
                foreach (AutoUpdatePluginSettings autoUpdatePluginSetting in autoUpdatePluginSettingsList)
                {
                    string installDetectRule = autoUpdatePluginSetting.PluginSettings.DetectRule;

                    if (!string.IsNullOrWhiteSpace(installDetectRule))
                    {
                        List<string> installDetectRuleInfo = installDetectRule.Split(charsToSplit, StringSplitOptions.RemoveEmptyEntries).ToList();
                        // Keywords match case-insensitively; a rule with another keyword, or too
                        // few tokens for its kind, is skipped without any log line.
                        if (("UpgradeCode".Equals(installDetectRuleInfo[0], StringComparison.OrdinalIgnoreCase)) && (installDetectRuleInfo.Count >= 2))
                        {
                            string productVersion = GetProductVersionUsingUpgradeCode(installDetectRuleInfo[1]);

                            if (string.IsNullOrWhiteSpace(productVersion))
                            {
                                Log.Info(autoUpdatePluginSetting.PluginName + " is not installed.");
                            }
                            else
                            {
                                Log.Info(autoUpdatePluginSetting.PluginName + " (" + productVersion + ") is installed.");
                                installedGacsPluginList.Add(new GacsPluginCLI(autoUpdatePluginSetting.PluginName, productVersion));
                            }
                        }

                        // Both checks test the same first token, so at most one lookup runs per
                        // plugin; for RegKey, token 1 is the key path and token 3 the value name,
                        // while token 2 is not read.
                        if (("RegKey".Equals(installDetectRuleInfo[0], StringComparison.OrdinalIgnoreCase)) && (installDetectRuleInfo.Count >= 4))
                        {
                            string productVersion = GetProductVersionUsingRegKey(installDetectRuleInfo);

                            if (string.IsNullOrWhiteSpace(productVersion))
                            {
                                Log.Info(autoUpdatePluginSetting.PluginName + " is not installed.");
                            }
                            else
                            {
                                Log.Info(autoUpdatePluginSetting.PluginName + " (" + productVersion + ") is installed.");
                                installedGacsPluginList.Add(new GacsPluginCLI(autoUpdatePluginSetting.PluginName, productVersion));
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception here ends the loop, so the list holds only the plugins found before
                // the failure.
                Log.Error($"Error occurred while checking installed FTU plugins: {exception}");
            }

            return installedGacsPluginList;
        }

        /// <summary>
        ///     Fetches GACS plugin settings AutoUpdatePluginsSettings key value and parses it from JSON.
        /// </summary>
        private static List<AutoUpdatePluginSettings> FetchGacsPlugins()
        {
            try
            {
                string autoUpdatePluginsSettings;
                // A failed read is logged and turned into null, which the caller treats as having
                // no plugins.
                GacsGetSettingResultCLI<string> stringSettingResultCli = GacsClientService.SharedService().GetStringSetting("AutoUpdate", "AutoUpdatePluginsSettings", null);
                if (stringSettingResultCli.IsSuccess)
                {
                    autoUpdatePluginsSettings = stringSettingResultCli.SettingValue.Value;
                }
                else
                {
                    Log.Error("Auto update plugin settings not found in app config settings.");
                    return null;
                }

                // The setting must be a JSON array of plugin settings; malformed JSON throws, and
                // the catch below turns that into null.
                return JsonConvert.DeserializeObject<List<AutoUpdatePluginSettings>>(autoUpdatePluginsSettings);
            }
            catch (Exception exception)
            {
                Log.Error($"Error occurred while parsing json {exception}");
                return null;
            }
        }

        /// <summary>
        /// Gets the product version using UpgradeCode value.
        /// </summary>
        /// <param name="msiUpgradeCode">The MSI Upgrade Code.</param>
        /// <returns>The Product Version (VersionString) of the product if installed otherwise empty string.</returns>
        private static string GetProductVersionUsingUpgradeCode(string msiUpgradeCode)
        {
            string productVersion = string.Empty;

            if (string.IsNullOrWhiteSpace(msiUpgradeCode))
            {
                return productVersion;
            }

            try
            {
                // 39 characters hold a braced product-code GUID (38 characters) plus the
                // terminating null.
                StringBuilder productCode = new StringBuilder(39);
                // lengthBuf is passed by reference, so the call can update it with the length it
                // actually used.
                int lengthBuf = 1024;
                StringBuilder versionString = new StringBuilder(lengthBuf);

                // Zero means success, and only enumeration index 0 is queried, so if several
                // products share the upgrade code, only the version of the first one enumerated is
                // reported.
                if (0 == WinApi.MsiEnumRelatedProducts(msiUpgradeCode, 0, productWithUpgradeCodeIndex: 0, productCode))
                {
                    WinApi.MsiGetProductInfo(productCode.ToString(), "VersionString", versionString, ref lengthBuf);
                    productVersion = versionString.ToString();
                }
            }
            catch (Exception exception)
            {
                Log.Error($"Error occurred while getting product version using UpgradeCode ({msiUpgradeCode}): {exception}.");
            }

            return productVersion;
        }

        /// <summary>
        /// Gets the product version using HKLM\{RegKeyPath}\{RegKeyValue} registry key.
        /// </summary>
        /// <param name="installDetectRuleInfo">The install detect rule info.</param>
        /// <returns>The Product Version of the product if installed otherwise empty string.</returns>
        private static string GetProductVersionUsingRegKey(List<string> installDetectRuleInfo)
        {
            string productVersion = string.Empty;
            RegistryKey keySub = null;

            try
            {
                // HKLM is checked first; HKCU is tried only when the HKLM key or value is missing
                // or blank. A value stored as a non-string type makes the cast throw, and the
                // catch then returns empty without trying HKCU.
                if ((keySub = Registry.LocalMachine.OpenSubKey(installDetectRuleInfo[1])) != null)
                {
                    productVersion = (string)keySub.GetValue(installDetectRuleInfo[3]);
                }

                if (string.IsNullOrWhiteSpace(productVersion))
                {
                    // The HKLM key is closed before the variable is reused, so the finally block
                    // only has to close the last key opened.
                    keySub?.Close();
                    if ((keySub = Registry.CurrentUser.OpenSubKey(installDetectRuleInfo[1])) != null)
                    {
                        productVersion = (string)keySub.GetValue(installDetectRuleInfo[3]);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error($"Error occurred while fetching product version using RegKey: {exception}.");
            }
            finally
            {
                keySub?.Close();
            }

            return productVersion;
        }
    }
}
