/*
 * Drives the desktop-lock controller against the real HKLM registry. Each test sets DesktopLock
 * under the install key, calls HandleDesktopLock for the current console session and reads back
 * the Winlogon shell, the backup shell and DisableTaskMgr. The constructor hands Shell,
 * DisableTaskMgr, BackupShell and InstallFolder to a RegistryScope and points InstallFolder at a
 * fresh temporary folder; Dispose disposes the scope and deletes the folder. Running the tests
 * needs rights to write HKLM.
 */
using System;
using System.IO;
using Microsoft.Win32;
using UpdaterService.DesktopLock;
using UpdaterService.Helpers;
using UpdaterService.NamedPipe;
using Xunit;

namespace UpdaterService.Tests
{
    public class DesktopLockTests : IDisposable
    {
        private const string Install = @"Software\Obrotro\Install\ICA Client";
        private const string WinLogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string Policies = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private readonly RegistryKey hklm = Registry.LocalMachine;
        private readonly string installFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly RegistryScope registry = new();
        private readonly int session = new ClientInfo().GetLoggedInUserSessionId().GetValueOrDefault();
        private readonly ShellController controller = ShellControllerFactory.GetShellController(new ProcessUtility(), new RegistryHelper());
        private readonly string earlierShell;

        public DesktopLockTests()
        {
            registry.Keep(hklm, WinLogon, "Shell").Keep(hklm, Policies, "DisableTaskMgr").Delete(hklm, Install, "BackupShell")
                .Set(hklm, Install, "InstallFolder", installFolder);
            // The shell is read only after the scope is set up, so this is the shell the lock must
            // back up and later restore.
            earlierShell = Read(WinLogon, "Shell");
        }

        public void Dispose()
        {
            registry.Dispose();
            Directory.Delete(installFolder, true);
        }

        /// <summary>
        /// A missing key or value gives null; a DWORD comes back as its decimal text, such as "1".
        /// </summary>
        private string Read(string path, string name) => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + path, name, null)?.ToString();

        [Fact]
        public void LockSetsSelfServiceAsShellAndUnlockRestoresIt()
        {
            string selfService = Path.Combine(installFolder, "SelfService.exe");
            // An empty file is enough; the expected shell is this full path, so the controller
            // takes the SelfService location from InstallFolder.
            File.WriteAllText(selfService, "");
            registry.Set(hklm, Install, "DesktopLock", 1, RegistryValueKind.DWord);

            controller.HandleDesktopLock(session);

            Assert.Equal("1", Read(Policies, "DisableTaskMgr"));
            Assert.Equal(selfService, Read(WinLogon, "Shell"));
            Assert.Equal(earlierShell, Read(Install, "BackupShell"));

            registry.Set(hklm, Install, "DesktopLock", 0, RegistryValueKind.DWord);
            // Setting 0 and handling again has to undo both changes: Task Manager back on and the
            // shell restored from the backup.
            controller.HandleDesktopLock(session);

            Assert.Equal("0", Read(Policies, "DisableTaskMgr"));
            Assert.Equal(earlierShell, Read(WinLogon, "Shell"));
        }

        [Fact]
        public void LockWithoutSelfServiceLeavesShell()
        {
            // No SelfService.exe exists in the temporary folder, so the lock still disables Task
            // Manager but leaves the shell as it was.
            registry.Set(hklm, Install, "DesktopLock", 1, RegistryValueKind.DWord);

            controller.HandleDesktopLock(session);

            Assert.Equal("1", Read(Policies, "DisableTaskMgr"));
            Assert.Equal(earlierShell, Read(WinLogon, "Shell"));
        }
    }
}
