using UpdaterService.Interface;

namespace UpdaterService.DesktopLock
{
    internal class ShellControllerFactory
    {
        public static ShellController GetShellController(IProcessUtility processUtility, IRegistryHelper registryHelper)
        {
            ShellController shellController = null;
            if (ShellLauncherLicenseChecker.IsShellLauncherLicenseEnabled() && registryHelper.IsEShellEnabled())
            {
                shellController = new ShellLauncherController(processUtility, registryHelper);
            }
            else
            {
                shellController = new LegacyShellController(processUtility, registryHelper);
            }

            return shellController;
        }
    }
}
