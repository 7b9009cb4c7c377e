using log4net;
using System;
using System.Reflection;
using UpdaterService;
using UpdaterService.Interface;

namespace UpdaterService.DesktopLock
{
    internal class LegacyShellController : ShellController
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LegacyShellController(IProcessUtility processUtility, IRegistryHelper registryHelper)
        : base(processUtility, registryHelper) { }

        protected override void UpdateShell(int sessionId, string shellApp)
        {
            try
            {   
                // Check to update the Windows Shell Key   
                if (registryHelper.UpdateWinLogonShell(shellApp))
                {
                    processUtility.KillProcesses(sessionId);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error occurred while updating shell: {ex}.");
            }
        }

        protected override void RestoreDefaultShell(int sessionId)
        {
            UpdateShell(sessionId, registryHelper.GetBackupShellValue());
        }
    }
}
