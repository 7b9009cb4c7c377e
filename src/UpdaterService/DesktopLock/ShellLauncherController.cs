using log4net;
using System;
using System.Reflection;
using UpdaterService.Interface;

namespace UpdaterService.DesktopLock
{
    internal class ShellLauncherController : ShellController
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const uint S_OK = 0;
        private readonly ShellUserSettings shellUserSettings;
        private const int defaultAction = 3;
        private readonly int[]  customReturnCodes;
        private readonly int[] customReturnCodesAction;
        public ShellLauncherController(IProcessUtility processUtility, IRegistryHelper registryHelper)
            : base(processUtility, registryHelper)
        {
            shellUserSettings = new ShellUserSettings();
        }

        protected override void UpdateShell(int sessionId, string shellApp)
        {
            try
            {
                var sid = processUtility.GetUserSID(sessionId);
                if (shellUserSettings.IsEnabled(out bool isEnabled) == S_OK && isEnabled == false)
                {
                    shellUserSettings.SetEnabled(true);
                }

                if (shellUserSettings.SetCustomShell(sid, shellApp, customReturnCodes, customReturnCodesAction, defaultAction) == S_OK)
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
            try
            {
                var sid = processUtility.GetUserSID(sessionId);
                if (shellUserSettings.RemoveCustomShell(sid) == S_OK)
                {
                    if (shellUserSettings.SetCustomShell(sid, registryHelper.GetBackupShellValue(), customReturnCodes, customReturnCodesAction, defaultAction) == S_OK)
                    {
                        processUtility.KillProcesses(sessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error occurred while restoring shell: {ex}.");
            }
        }
    }
}
