/*
 * Declares one method that runs an authenticated URL request for a session.
 */
using CtxNetworking.CLI;

namespace UpdaterService.gacs
{
    internal interface IAuthenticatedIPCHttpClient
    {
        string PerformAuthenticatedURLRequest(ICtxUrlRequestCLI request, int sessionId, string storeUrl, bool allowCredUi);
    }
}
