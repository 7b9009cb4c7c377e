using CtxNetworking.CLI;

namespace UpdaterService.gacs
{
    internal interface IAuthenticatedIPCHttpClient
    {
        /// <summary>
        /// sessionId picks the session to go through, and the reply comes back as one string.
        /// </summary>
        string AsyncPerformAuthenticatedURLRequest(ICtxUrlRequestCLI request, int sessionId, string storeUrl, bool allowCredUi);
    }
}
