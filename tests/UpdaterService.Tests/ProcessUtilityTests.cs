/*
 * Runs ProcessUtility against the live session of the user running the tests. It checks that
 * session's token, SID and admin status, looks the session up by user name, and kills a process
 * started in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using UpdaterService.Helpers;
using UpdaterService.NamedPipe;
using Xunit;

namespace UpdaterService.Tests
{
    public class ProcessUtilityTests
    {
        private readonly ProcessUtility utility = new();
        private readonly int session = new ClientInfo().GetLoggedInUserSessionId().Value;

        [Fact]
        public void ConsoleSessionHasUserTokenAndSid()
        {
            nint token = utility.GetLoggedOnUserToken(session);

            Assert.NotEqual(IntPtr.Zero, token);
            Assert.True(new SecurityIdentifier(utility.GetUserSID(session)).IsAccountSid());
            // IsLoggedInUserAdmin on the session token is expected to match whether the test
            // process's own identity is in the Administrators role.
            Assert.Equal(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator),
                utility.IsLoggedInUserAdmin(token));
        }

        [Fact]
        public void FindsSessionByUserName()
        {
            // The upper-cased name must still resolve to the session, so matching ignores case. An
            // unknown name gives -1.
            Assert.Equal(session, utility.GetSessionIdFromUsername(Environment.UserName.ToUpperInvariant()));
            Assert.Equal(-1, utility.GetSessionIdFromUsername("no-such-user"));
        }

        [Fact]
        public void KillProcessesEndsProcessInSession()
        {
            string cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            // Redirecting standard input keeps cmd.exe waiting for input, so it exits only if
            // KillProcesses ends it. WaitForExit allows 5000 ms.
            using var process = Process.Start(new ProcessStartInfo(cmd) { RedirectStandardInput = true, UseShellExecute = false });

            utility.KillProcesses(session, cmd);

            Assert.True(process.WaitForExit(5000));
        }
    }
}
