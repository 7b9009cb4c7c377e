/*
 * Declares the Win32 calls for finding user sessions and acting as their user: enumerating
 * sessions and querying their details, getting a session's user token, impersonating it and
 * reverting, and reading the active console session id.
 */
using System;
using System.Runtime.InteropServices;

namespace UpdaterServiceUtility.ProcessLaunch
{
    public static class AppLaunchApis
    {
        /// <summary>
        /// 5 is the WTS_INFO_CLASS value for the user name, passed to WTSQuerySessionInformation.
        /// </summary>
        public const int WTSUserName = 5;

        /// <summary>
        /// Field order and types follow the native struct, since WTSEnumerateSessions fills an
        /// array of these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            public int SessionId;
            public IntPtr pWinStationName;
            public int State;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool RevertToSelf();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, ref IntPtr phToken);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// Buffers returned by WTSEnumerateSessions and WTSQuerySessionInformation have to be
        /// released through this call.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();
    }
}
