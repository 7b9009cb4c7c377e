/*
 * Builds a request header value from six install settings: each is read from the registry or given
 * a fixed default, the set is serialized to JSON, and the UTF-8 bytes are Base64-encoded.
 * GetInstallMetadata drives the flow. Each field comes from ReadInstallRegistryValue, except the
 * architecture, which goes through GetNormalizedArch; that method uses the same reader and then
 * falls back to the process architecture. Errors are reported to the optional onError callback
 * instead of being thrown, so callers get either a header or an empty string.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace AccountConfig
{
    /// <summary>
    /// Builds the base64-encoded JSON install-metadata header.
    /// Source fields are read from SOFTWARE\Obrotro\Install, under HKLM first and then HKCU:
    /// CwaAutoUpdateEnabled → CwaAutoUpdateEnabled, CwaInstallSource → CwaInstallSource,
    /// CwaPolicyAtInstall → CwaPolicyAtInstall, CwaVersionAtInstall → CwaVersionAtInstall,
    /// PreviousCwaVersion → PreviousCwaVersion, CwaPackageType → Arch.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class GacsInstallMetadataHeader
    {
        private const string InstallRegistryPath = @"SOFTWARE\Obrotro\Install";
        private const string ValueCwaInstallSource   = "CwaInstallSource";
        private const string ValueCwaPolicyAtInstall = "CwaPolicyAtInstall";
        private const string ValueCwaVersionAtInstall = "CwaVersionAtInstall";
        private const string ValuePreviousCwaVersion  = "PreviousCwaVersion";
        private const string ValueCwaAutoUpdateEnabled = "CwaAutoUpdateEnabled";
        private const string ValueCwaPackageType       = "CwaPackageType";

        /// <summary>
        /// Returns the install metadata encoded as a Base64 string suitable for use as a request header value.
        /// </summary>
        public static string GetInstallMetadata(Action<string> onTrace = null, Action<string> onError = null)
        {
            try
            {
                // Anonymous-type member names become the JSON keys exactly as written, so the
                // output has camel-case keys plus a capitalized "Arch". autoUpdateEnabled is true
                // only for a case-insensitive "true": a stored "1" yields false.
                var metadata = new
                {
                    autoUpdateEnabled   = ReadInstallRegistryValue(ValueCwaAutoUpdateEnabled, "true", onError).Equals("true", StringComparison.OrdinalIgnoreCase),
                    installSource       = ReadInstallRegistryValue(ValueCwaInstallSource,    "Manual", onError),
                    policyAtInstall     = ReadInstallRegistryValue(ValueCwaPolicyAtInstall,  "None",   onError),
                    cwaVersionAtInstall  = ReadInstallRegistryValue(ValueCwaVersionAtInstall, "None",   onError),
                    previousCwaVersion  = ReadInstallRegistryValue(ValuePreviousCwaVersion,  "None",   onError),
                    Arch                = GetNormalizedArch(onError)
                };

                var jsonString = JsonConvert.SerializeObject(metadata);
                // Traces the plain JSON before encoding so the field values can be read in logs.
                onTrace?.Invoke($"Install metadata header JSON (pre-encode): {jsonString}");

                // Base64 keeps the value in ASCII for use in a header; for example, 3 input bytes
                // become 4 characters.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
            }
            catch (Exception ex)
            {
                // Registry reads already catch their own errors, so reaching here means a failure
                // elsewhere, such as in serialization.
                onError?.Invoke($"Error occurred while building install metadata header: {ex}.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first non-blank string value, checking HKLM before HKCU, and otherwise
        /// returns defaultValue. A value stored as a non-string type, such as a DWORD, fails the
        /// as-string cast and counts as absent. Because one try block covers both hives, an
        /// exception while reading HKLM skips the HKCU lookup and returns the default.
        /// </summary>
        private static string ReadInstallRegistryValue(string valueName, string defaultValue, Action<string> onError)
        {
            try
            {
                using var lmKey = Registry.LocalMachine.OpenSubKey(InstallRegistryPath);
                if (lmKey != null)
                {
                    var lmValue = lmKey.GetValue(valueName) as string;
                    if (!string.IsNullOrWhiteSpace(lmValue))
                        return lmValue;
                }

                using var cuKey = Registry.CurrentUser.OpenSubKey(InstallRegistryPath);
                if (cuKey != null)
                {
                    var cuValue = cuKey.GetValue(valueName) as string;
                    if (!string.IsNullOrWhiteSpace(cuValue))
                        return cuValue;
                }
            }
            catch (Exception ex)
            {
                onError?.Invoke($"Error reading install registry value '{valueName}': {ex}.");
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the package architecture in lowercase.
        /// Prefers the CwaPackageType registry value, falling back to the running process
        /// architecture ("x64", "arm64" or "x86") when the registry value is absent.
        /// </summary>
        private static string GetNormalizedArch(Action<string> onError)
        {
            // A null default lets the blank check below detect absence. For example, a stored
            // "ARM64" is returned as "arm64".
            var arch = ReadInstallRegistryValue(ValueCwaPackageType, null, onError);
            if (!string.IsNullOrWhiteSpace(arch))
            {
                return arch.ToLowerInvariant();
            }

            // Any other architecture, including 32-bit Arm, maps to "x86".
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64   => "x64",
                Architecture.Arm64 => "arm64",
                _                  => "x86"
            };
        }
    }
}
