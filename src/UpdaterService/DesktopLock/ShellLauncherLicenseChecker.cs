using System.Runtime.InteropServices;

namespace UpdaterService.DesktopLock
{
    internal class ShellLauncherLicenseChecker
    {
        const int S_OK = 0;

        public static bool IsShellLauncherLicenseEnabled()
        {
            int featureEnabled = 0;
            if (NativeMethods.SLGetWindowsInformationDWORD("EmbeddedFeature-ShellLauncher-Enabled", out featureEnabled) != S_OK)
            {
                featureEnabled = 0;
            }
            return (featureEnabled != 0);
        }

        static class NativeMethods
        {
            [DllImport("Slc.dll")]
            internal static extern int SLGetWindowsInformationDWORD([MarshalAs(UnmanagedType.LPWStr)] string valueName, out int value);
        }
    }
}
