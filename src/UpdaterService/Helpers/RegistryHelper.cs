/*
 * Reads and writes the machine-wide registry values that lock the desktop down: the Winlogon
 * shell, a copy of the earlier shell kept under the install key, and the DisableTaskMgr policy.
 * UpdateWinLogonShell saves the current shell before replacing it, and GetBackupShellValue hands
 * that saved value back for restoring, falling back to explorer.exe. It also builds the
 * SelfService.exe path from the install key's launch location and reports whether the shell names
 * eshell.exe. Writes go through CreateSubKey under HKLM, so the caller needs rights to write
 * there.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Obrotro.FeatureFlagsWrapper;
using UpdaterService.Interface;

namespace UpdaterService.Helpers
{
    public class RegistryHelper : IRegistryHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string WinLogonLocation = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string PoliciesSystemLocation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string BackupShell = "BackupShell";
        private const string DefaultShell = "explorer.exe";

        public bool UpdateWinLogonShell(string shellApp)
        {
            using var winLogonKey = Registry.LocalMachine.CreateSubKey(WinLogonLocation);
            var currentShell = winLogonKey.GetValue("Shell") as string;
            // A case-insensitive match makes a repeat call with the same shell do nothing and
            // return false, so the backup is left untouched.
            if (string.Equals(currentShell, shellApp, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            using var installKey = Registry.LocalMachine.CreateSubKey(FeatureFlagHelper.CWARegistryLocation);
            // The backup is written only when none exists, so a second switch keeps the first
            // shell rather than overwriting it with an already replaced one; an unset Shell is
            // saved as explorer.exe.
            if (installKey.GetValue(BackupShell) == null)
            {
                installKey.SetValue(BackupShell, currentShell ?? DefaultShell);
            }
            winLogonKey.SetValue("Shell", shellApp);
            Log.Info($"Windows shell changed from '{currentShell}' to '{shellApp}'.");
            return true;
        }

        public string GetBackupShellValue()
        {
            using var installKey = Registry.LocalMachine.OpenSubKey(FeatureFlagHelper.CWARegistryLocation);
            // A missing key or value gives explorer.exe, and so does a non-string value, because
            // the as-cast turns it into null.
            return installKey?.GetValue(BackupShell) as string ?? DefaultShell;
        }

        public void EnableTaskManager() => SetDisableTaskMgr(0);

        public void DisableTaskManager() => SetDisableTaskMgr(1);

        private static void SetDisableTaskMgr(int value)
        {
            using var key = Registry.LocalMachine.CreateSubKey(PoliciesSystemLocation);
            key.SetValue("DisableTaskMgr", value, RegistryValueKind.DWord);
        }

        public string GetSelfServiceExePath()
        {
            using var installKey = Registry.LocalMachine.OpenSubKey(FeatureFlagHelper.CWARegistryLocation);
            // With no install key or launch value this combines an empty string, giving the bare
            // relative name "SelfService.exe".
            return Path.Combine(installKey?.GetValue(FeatureFlagHelper.CWALaunchLocation) as string ?? string.Empty, "SelfService.exe");
        }

        public bool IsEShellEnabled()
        {
            using var winLogonKey = Registry.LocalMachine.OpenSubKey(WinLogonLocation);
            // This is a substring test, so a shell such as "C:\x\eshell.exe /arg" counts; a
            // missing key or value gives false.
            return (winLogonKey?.GetValue("Shell") as string ?? string.Empty).IndexOf("eshell.exe", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
