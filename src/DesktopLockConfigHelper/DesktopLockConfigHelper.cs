using System;
using Microsoft.Win32;
using Obrotro.FeatureFlagsWrapper;

namespace DesktopLockConfigHelper
{
    public class DesktopLockConfigHelper
    {
        private const string DesktopLock = "DesktopLock";

        /// <summary>
        /// The setting is machine-wide, so the user's token does not change the answer.
        /// </summary>
        public bool IsDesktopLockEnabled(out string info, IntPtr userToken)
        {
            using var key = Registry.LocalMachine.OpenSubKey(FeatureFlagHelper.CWARegistryLocation);
            var value = key?.GetValue(DesktopLock);
            info = $@"HKLM\{FeatureFlagHelper.CWARegistryLocation}\{DesktopLock} = {value ?? "(missing)"}";
            return value is int dword && dword == 1;
        }
    }
}
