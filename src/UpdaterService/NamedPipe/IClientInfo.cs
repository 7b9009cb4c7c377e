/*
 * Declares the console session-id lookup, where null means no active session.
 */
namespace UpdaterService.NamedPipe
{
    public interface IClientInfo
    {
        int? GetLoggedInUserSessionId();
    }
}
