/*
 * Handles Windows session tasks for a service: ending processes by file name within one session,
 * checking whether a session's user is an administrator, and looking up a session's user token,
 * its SID or the session of a username. Most failures are logged and not thrown, so callers get a
 * zero token, false or -1 instead. GetUserSID builds on GetLoggedOnUserToken, and the one-argument
 * KillProcesses calls the path overload for two fixed executables.
 */
using log4net;
using UpdaterServiceUtility.ProcessLaunch;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace UpdaterService.Helpers
{
	public interface IProcessUtility
	{
		void KillProcesses(int sessionId, string processPath);
		bool IsLoggedInUserAdmin(nint loggedInUserToken);
		nint GetLoggedOnUserToken(int sessionId);
		void KillProcesses(int sessionId);
		string GetUserSID(int sessionId);
		bool IsFileExist(string path);
		int GetSessionIdFromUsername(string username);
	}

	public class ProcessUtility : IProcessUtility
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void KillProcesses(int sessionId, string processPath)
		{
			try
			{
				string procName = Path.GetFileNameWithoutExtension(processPath);
				// Process lookup wants the bare name, so "C:\x\explorer.exe" becomes "explorer";
				// the session filter leaves other users' copies running.
				foreach (Process process in Process.GetProcessesByName(procName).Where(p => p.SessionId == sessionId))
				{
					// A failed kill is logged per process, so the loop goes on to the rest.
					try
					{
						process.Kill();
						Log.Info($"Process killed: {procName}.");
					}
					catch (Exception e)
					{
						Log.Error($"Error occurred while killing {procName} ({process.Id}) in session id {sessionId}: {e}.");
					}
				}
			}
			catch (Exception e)
			{
				Log.Error($"Error occurred while killing {processPath} in session id {sessionId}: {e}.");
			}
		}

		public bool IsLoggedInUserAdmin(nint loggedInUserToken)
		{
			bool isImpersonated = false;
			bool isAdmin = false;
			try
			{
				// The flag is set only from this call's result, so the finally block reverts only
				// an impersonation that took effect.
				isImpersonated = AppLaunchApis.ImpersonateLoggedOnUser(loggedInUserToken);
				isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
				Log.Info($"Is logged in user admin: {isAdmin}.");
			}
			catch (Exception e)
			{
				Log.Error($"Error occurred while checking if logged on user is admin: {e}.");
			}
			finally
			{
				if (isImpersonated)
				{
					AppLaunchApis.RevertToSelf();
				}
			}
			return isAdmin;
		}

		public nint GetLoggedOnUserToken(int sessionId)
		{
			nint token = IntPtr.Zero;
			try
			{
				// If the query fails, token stays zero and zero is returned.
				AppLaunchApis.WTSQueryUserToken((uint)sessionId, ref token);
			}
			catch (Exception e)
			{
				Log.Error($"Error occurred while getting logged in user token: {e}.");
			}
			Log.Info($"Logged in user token: {token}.");
			return token;
		}

		public void KillProcesses(int sessionId)
		{
			KillProcesses(sessionId, "explorer.exe");
			KillProcesses(sessionId, "SelfService.exe");
		}

		public string GetUserSID(int sessionId)
		{
			// A zero token from a failed lookup makes the WindowsIdentity constructor throw, so
			// this method can raise.
			using var identity = new WindowsIdentity(GetLoggedOnUserToken(sessionId));
			return identity.User?.Value;
		}

		public bool IsFileExist(string path)
		{
			return File.Exists(path);
		}

		public int GetSessionIdFromUsername(string username)
		{
			// The console session is checked first and wins a match; it may appear again from
			// enumeration, which is harmless.
			var sessionIds = new List<int> { (int)AppLaunchApis.WTSGetActiveConsoleSessionId() };
			if (AppLaunchApis.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out nint sessionInfo, out int count))
			{
				int size = Marshal.SizeOf<AppLaunchApis.WTS_SESSION_INFO>();
				for (int i = 0; i < count; i++)
				{
					// Entries sit back to back, so entry 2 starts at sessionInfo + 2 * size.
					sessionIds.Add(Marshal.PtrToStructure<AppLaunchApis.WTS_SESSION_INFO>(sessionInfo + i * size).SessionId);
				}
				AppLaunchApis.WTSFreeMemory(sessionInfo);
			}

			foreach (int sessionId in sessionIds)
			{
				if (AppLaunchApis.WTSQuerySessionInformation(IntPtr.Zero, sessionId, AppLaunchApis.WTSUserName, out nint buffer, out _))
				{
					string sessionUser = Marshal.PtrToStringUni(buffer);
					// The native buffer is freed once copied into a managed string.
					AppLaunchApis.WTSFreeMemory(buffer);
					if (string.Equals(sessionUser, username, StringComparison.OrdinalIgnoreCase))
					{
						return sessionId;
					}
				}
			}
			// -1 means no session's user matched.
			return -1;
		}
	}
}
