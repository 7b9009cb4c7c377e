/*
 * Applies the desktop-lock handling once for the active console session at start, then again on
 * each change the watcher reports for DesktopLock under the install key. With no console session
 * the id falls back to 0. The id is read only once, at start.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Config;
using Obrotro.FeatureFlagsWrapper;
using UpdaterService.DesktopLock;
using UpdaterService.NamedPipe;

namespace UpdaterService
{
    internal static class Program
    {
        private static void Main()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            var processUtility = new ProcessUtility();
            var registryHelper = new RegistryHelper();
            int sessionId = new ClientInfo().GetLoggedInUserSessionId().GetValueOrDefault();
            var shellController = ShellControllerFactory.GetShellController(processUtility, registryHelper);
            shellController.HandleDesktopLock(sessionId);

            using var watcher = new RegistryWatcher.RegistryWatcher(@"HKLM\" + FeatureFlagHelper.CWARegistryLocation, "DesktopLock");
            watcher.RegistryChanged += (sender, e) => shellController.HandleDesktopLock(sessionId);
            watcher.Start();
            // ReadLine gives null at end of input, which ends Main and disposes the watcher.
            while (Console.ReadLine() != null)
            {
            }
        }
    }
}
