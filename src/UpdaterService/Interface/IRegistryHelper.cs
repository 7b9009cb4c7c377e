/*
 * Declares the shell, backup-shell, Task Manager and SelfService-path registry operations that
 * RegistryHelper implements.
 */
namespace UpdaterService.Interface
{
    public interface IRegistryHelper
    {
        bool UpdateWinLogonShell(string shellApp);
        string GetBackupShellValue();
        void EnableTaskManager();
        void DisableTaskManager();
        string GetSelfServiceExePath();
        bool IsEShellEnabled();
    }
}
