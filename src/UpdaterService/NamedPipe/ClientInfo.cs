/*
 * Reports the active console session id, turning 0xFFFFFFFF, which WTSGetActiveConsoleSessionId
 * returns when no session is attached, into null.
 */
using UpdaterServiceUtility.ProcessLaunch;

namespace UpdaterService.NamedPipe
{
    public class ClientInfo : IClientInfo
    {
        private const uint NoSession = 0xFFFFFFFF;

        public int? GetLoggedInUserSessionId()
        {
            uint sessionId = AppLaunchApis.WTSGetActiveConsoleSessionId();
            return sessionId == NoSession ? null : (int)sessionId;
        }
    }
}
