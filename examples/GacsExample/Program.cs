// Plays the part of the maker's GACS client libraries: it calls the service's handlers as they would.
// Usage: GacsExample <store URL> <URL to request>
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using CtxGacs.CLI;
using CtxNetworking.CLI;
using CtxUtils.CLI;
using log4net;
using log4net.Config;
using SelfService;
using UpdaterService;
using UpdaterService.Gacs;
using UpdaterService.gacs;
using UpdaterService.Helpers;

// Attaching a console appender to the entry assembly's log4net repository makes the service
// classes' log lines show on the console.
BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
// Both arguments are required; with fewer, indexing args throws before anything runs.
string storeUrl = args[0], url = args[1], user = Environment.UserName;
int sessionId = Process.GetCurrentProcess().SessionId;
using var peer = new CancellationTokenSource();
// The peer serves a pipe named after this session in the background; its task is discarded, so any
// failure in it goes unobserved.
_ = SelfServicePeer.RunAsync(sessionId, peer.Token);

ICtxHttpHeaderProviderServiceCLI headers = new GacsHeaderProviderService(storeUrl, user);
foreach (var header in headers.HttpMonitoringHeaders())
{
    Console.WriteLine($"Monitoring header: {header.Key}: {header.Value}");
}
var transactionId = headers.UniqueTransactionIdHeader();
Console.WriteLine($"Transaction header: {transactionId.Key}: {transactionId.Value}");
foreach (var plugin in headers.InstalledPlugins())
{
    Console.WriteLine($"Installed plugin: {plugin.Name} {plugin.Version}");
}

ICtxAuthenticatingHttpDelegateCLI authenticating = new GacsPostAuthCallDelegate(storeUrl, new SSPAuthenticatedIPCHttpClient(), user);
int exitCode = 0;
// The callback sets exitCode to 1 on error; the value returned at the end reflects that only if
// the callback has run by then.
authenticating.AsyncPerformAuthenticatedURLRequest(new CtxUrlRequestCLI(url), true, (response, error) =>
{
    if (error != null)
    {
        Console.WriteLine($"Request error: {error.Domain} {error.Code} {error.UserInfo["description"]}");
        exitCode = 1;
        return;
    }
    Console.WriteLine($"Response status: {(int)response.StatusCode} {response.StatusCode}");
    Console.WriteLine($"Response body: {response.Body}");
});

// The proxy is resolved with the logged-on user's token for this session, and null means a direct
// connection.
var proxy = GacsProxyResolver.Resolve(new ProcessUtility().GetLoggedOnUserToken(sessionId));
Console.WriteLine(proxy == null ? "Proxy: direct connection" : $"Proxy: {proxy.Host}:{proxy.Port}");

ICtxUtilsLoggerDelegateCLI logger = new UpdaterServiceLoggerDelegate();
// The last argument is a fixed line number, not this call's real line.
logger.LogInfo("GacsExample.cs", "Main", "example finished", 1);
return exitCode;
