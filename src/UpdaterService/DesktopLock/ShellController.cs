using log4net;
using System;
using System.Reflection;
using DesktopLockConfigHelper;
using UpdaterService.Interface;
using UpdaterService.Validation;
using UtilityDotNet;

namespace UpdaterService.DesktopLock
{

    internal interface IShellController
    {
        bool IsDesktopLockEnabled(int sessionId);
        void HandleDesktopLock(int sessionId);
    }

    internal abstract class ShellController : IShellController
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        protected readonly IProcessUtility processUtility;
        protected readonly IRegistryHelper registryHelper;
        private readonly ICWAHelper cwaHelper = new CWAHelper();

        protected ShellController(IProcessUtility processUtility, IRegistryHelper registryHelper)
        {
            Validator.ValidateObject(processUtility, "processUtility");
            Validator.ValidateObject(registryHelper, "registryHelper");
            this.processUtility = processUtility;
            this.registryHelper = registryHelper;
        }

        public bool IsDesktopLockEnabled(int sessionId)
        {
            return IsDesktopLockEnabledForLoggedInUser(processUtility.GetLoggedOnUserToken(sessionId));
        }

        private bool IsDesktopLockEnabledForLoggedInUser(IntPtr loggedOnUserToken)
        {
            string info;
            var enabled = new DesktopLockConfigHelper.DesktopLockConfigHelper().IsDesktopLockEnabled(out info, loggedOnUserToken);
            Log.Info($"Desktop lock info: {info}.");
            return enabled;
        }

        protected abstract void UpdateShell(int sessionId, string shellApp);

        private void SetTaskManagerEnabled(bool enabled)
        {
            if (enabled)
            {
                registryHelper.EnableTaskManager();
            }
            else
            {
                registryHelper.DisableTaskManager();
            }
        }

        protected abstract void RestoreDefaultShell(int sessionId);

        public void HandleDesktopLock(int sessionId)
        {
            try
            {
                var logOnUserToken = processUtility.GetLoggedOnUserToken(sessionId);

                string info;
                var isDesktopLockEnabled = new DesktopLockConfigHelper.DesktopLockConfigHelper().IsDesktopLockEnabled(out info, logOnUserToken);
                Log.Info($"Desktop lock info: {info}.");
                if (isDesktopLockEnabled)
                {
                    Log.Info("Desktop lock is enabled, disabling Windows task manager and setting shell to SelfService.");
                    SetTaskManagerEnabled(false);
                    var selfServicePath = registryHelper.GetSelfServiceExePath();
                    if (processUtility.IsFileExist(selfServicePath))
                    {
                        UpdateShell(sessionId, selfServicePath);
                    }
                }
                else
                {
                    Log.Info("Desktop lock is not enabled, enabling Windows task manager and restoring default shell.");
                    SetTaskManagerEnabled(true);
                    RestoreDefaultShell(sessionId);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error occurred while handling desktop lock: {ex}.");
            }
        }
    }
}
