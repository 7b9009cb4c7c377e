/*
 * Finds the proxy endpoint that GACS traffic should use by impersonating the logged-in user and
 * reading that user's WinHTTP/IE proxy settings. Resolve first tries WPAD auto-detect or a PAC
 * script against a GACS discovery URL chosen by the configured environment, then falls back to the
 * user's static proxy string. A null result means a direct connection. ParseFirstEndpoint and
 * ParseHostPort turn WinHTTP proxy-list strings into a ProxyEndpoint. WinHTTP-allocated strings,
 * the session handle and the impersonation are all released in Resolve's single finally block, so
 * any exit after impersonation starts goes through that cleanup.
 */
using System;
using System.Runtime.InteropServices;
using CtxGacs.CLI;
using log4net;
using LibGacsClientService.Net;
using UpdaterServiceUtility.ProcessLaunch;

namespace UpdaterService.Gacs
{
    /// <summary>
    /// Resolves the egress HTTP proxy for GACS traffic using the per-user WinINet settings of the
    /// currently logged-in user.
    ///
    /// The service's own settings don't carry the end-user's configured proxy. WinINet's
    /// per-user settings (<c>fAutoDetect</c>, <c>lpszAutoConfigUrl</c>, <c>lpszProxy</c>) belong to the
    /// user, so this class impersonates the user (via <c>ImpersonateLoggedOnUser(userToken)</c>) around
    /// the WinHTTP calls and uses <c>WinHttpGetIEProxyConfigForCurrentUser</c>.
    /// </summary>
    internal static class GacsProxyResolver
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GacsProxyResolver));

        // WinINet / WinHTTP access types
        private const int WINHTTP_ACCESS_TYPE_NO_PROXY     = 1;
        /// <summary>
        /// WinHttpGetProxyForUrl results are only treated as a proxy when they carry this access
        /// type; any other access type is taken as DIRECT.
        /// </summary>
        private const int WINHTTP_ACCESS_TYPE_NAMED_PROXY  = 3;

        /// <summary>
        /// These are bit flags OR'd into dwFlags, so auto-detect and a PAC URL can both be
        /// requested in one call.
        /// </summary>
        private const int WINHTTP_AUTOPROXY_AUTO_DETECT = 0x00000001;
        private const int WINHTTP_AUTOPROXY_CONFIG_URL  = 0x00000002;

        /// <summary>
        /// Both discovery mechanisms are requested together whenever the user has auto-detect on.
        /// </summary>
        private const int WINHTTP_AUTO_DETECT_TYPE_DHCP   = 0x00000001;
        private const int WINHTTP_AUTO_DETECT_TYPE_DNS_A  = 0x00000002;

        private const string WinHttpAgent = "ObrotroWorkspaceApp-GacsProxyResolver";

        // GACS discovery endpoints; used only as the probe URL WPAD/PAC rules are evaluated against.
        private const string GacsDiscoveryProdUrl      = "https://config-discovery-prod.example/discovery/";
        private const string GacsDiscoveryStagingUrl   = "https://config-discovery-staging.example/discovery/";
        private const string GacsDiscoveryUSGovProdUrl    = "https://config-discovery-gov.example/discovery/";
        private const string GacsDiscoveryUSGovStagingUrl = "https://config-discovery-gov-staging.example/discovery/";

        // Keep the resolve phase bounded so a misconfigured/unreachable proxy can't stall the fetch loop.
        private const int WinHttpTimeoutMs = 5000;

        // WINHTTP_AUTOPROXY_OPTIONS
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_AUTOPROXY_OPTIONS
        {
            /// <summary>
            /// Field order and types must match the native struct for sequential marshaling; the
            /// bool fields marshal as 4-byte Win32 BOOLs by default.
            /// </summary>
            public int dwFlags;
            public int dwAutoDetectFlags;
            public IntPtr lpszAutoConfigUrl;
            public IntPtr lpvReserved;
            public int dwReserved;
            public bool fAutoLogonIfChallenged;
        }

        // WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            /// <summary>
            /// The three string pointers are allocated by WinHTTP when the call succeeds, and
            /// Resolve frees them with GlobalFree in its finally block.
            /// </summary>
            public bool fAutoDetect;
            public IntPtr lpszAutoConfigUrl;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        // WINHTTP_PROXY_INFO
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_PROXY_INFO
        {
            /// <summary>
            /// Filled by WinHttpGetProxyForUrl; lpszProxy and lpszProxyBypass are WinHTTP-allocated
            /// and freed with GlobalFree in Resolve.
            /// </summary>
            public int dwAccessType;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        /// <summary>
        /// Returns IntPtr.Zero on failure; SetLastError lets Marshal.GetLastWin32Error report the
        /// cause in the log.
        /// </summary>
        [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr WinHttpOpen(
            string pszAgentW,
            int dwAccessType,
            string pszProxyW,
            string pszProxyBypassW,
            int dwFlags);

        [DllImport("winhttp.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool WinHttpCloseHandle(IntPtr hInternet);

        [DllImport("winhttp.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool WinHttpSetTimeouts(
            IntPtr hInternet,
            int nResolveTimeout,
            int nConnectTimeout,
            int nSendTimeout,
            int nReceiveTimeout);

        /// <summary>
        /// Reads the settings of the user the thread is acting as, which is why Resolve calls it
        /// only while impersonating.
        /// </summary>
        [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(
            ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG config);

        /// <summary>
        /// Runs WPAD discovery and/or the PAC script for the given URL using the session's
        /// timeouts.
        /// </summary>
        [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool WinHttpGetProxyForUrl(
            IntPtr hSession,
            string lpcwszUrl,
            ref WINHTTP_AUTOPROXY_OPTIONS pAutoProxyOptions,
            out WINHTTP_PROXY_INFO pProxyInfo);

        /// <summary>
        /// Releases strings that WinHTTP allocates in the proxy config and proxy info structs.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Returns null on every failure, so callers can treat null as a direct connection. The
        /// order is: impersonate, open session, set timeouts, read the user config, try
        /// auto-detect/PAC, try the static proxy, then revert in finally.
        /// </summary>
        public static ProxyEndpoint Resolve(IntPtr userToken)
        {
            // Without a token there is no user whose settings could be read.
            if (userToken == IntPtr.Zero)
            {
                Log.Warn("GacsProxyResolver: user token is null; using direct connection.");
                return null;
            }

            // Computed before impersonation begins, so the environment lookup does not run under
            // the user's identity.
            string probeUrl = GetGacsDiscoveryProbeUrl();
            // Lets the finally block call RevertToSelf only when impersonation actually succeeded.
            bool impersonating = false;
            IntPtr session = IntPtr.Zero;
            // Zero-initialised so the finally block can test every pointer safely, even when the
            // call that fills them fails or is never reached.
            WINHTTP_CURRENT_USER_IE_PROXY_CONFIG userConfig = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
            WINHTTP_PROXY_INFO proxyInfo = new WINHTTP_PROXY_INFO();

            try
            {
                // Impersonate the user whose HKCU WinINet settings we want. Must stay impersonated
                // across the WinHttpGetIEProxyConfigForCurrentUser / WinHttpGetProxyForUrl calls.
                if (!AppLaunchApis.ImpersonateLoggedOnUser(userToken))
                {
                    Log.Error($"GacsProxyResolver: ImpersonateLoggedOnUser failed (err {Marshal.GetLastWin32Error()}); using direct connection.");
                    // The finally block still runs here, but with impersonating still false it
                    // skips RevertToSelf.
                    return null;
                }
                impersonating = true;

                // A no-proxy session so the resolver's own WPAD/PAC downloads go direct; flags 0
                // makes the calls synchronous.
                session = WinHttpOpen(WinHttpAgent, WINHTTP_ACCESS_TYPE_NO_PROXY, null, null, 0);
                if (session == IntPtr.Zero)
                {
                    Log.Error($"GacsProxyResolver: WinHttpOpen failed (err {Marshal.GetLastWin32Error()}); using direct connection.");
                    return null;
                }

                // A failure here is not fatal; resolution continues with WinHTTP's own timeouts.
                if (!WinHttpSetTimeouts(session, WinHttpTimeoutMs, WinHttpTimeoutMs, WinHttpTimeoutMs, WinHttpTimeoutMs))
                {
                    Log.Info($"GacsProxyResolver: WinHttpSetTimeouts failed (err {Marshal.GetLastWin32Error()}); continuing with default WinHTTP timeouts.");
                }

                if (!WinHttpGetIEProxyConfigForCurrentUser(ref userConfig))
                {
                    Log.Info($"GacsProxyResolver: WinHttpGetIEProxyConfigForCurrentUser failed (err {Marshal.GetLastWin32Error()}); assuming no per-user proxy.");
                    // Leave userConfig zeroed -> auto-detect false, no PAC/static proxy.
                }

                // Step 1: WPAD auto-detect and/or PAC script (only when configured per-user).
                bool autoDetect = userConfig.fAutoDetect;
                // PtrToStringUni copies the text into a managed string, so freeing the native
                // buffer in finally does not affect pacUrl.
                string pacUrl = userConfig.lpszAutoConfigUrl != IntPtr.Zero
                    ? Marshal.PtrToStringUni(userConfig.lpszAutoConfigUrl)
                    : null;

                // When neither auto-detect nor a PAC URL is configured, this whole step is skipped
                // and resolution goes straight to the static proxy.
                if (autoDetect || !string.IsNullOrEmpty(pacUrl))
                {
                    // fAutoLogonIfChallenged lets WinHTTP answer an authentication challenge on
                    // the PAC download with the logon credentials.
                    var options = new WINHTTP_AUTOPROXY_OPTIONS
                    {
                        fAutoLogonIfChallenged = true,
                    };

                    if (autoDetect)
                    {
                        options.dwFlags |= WINHTTP_AUTOPROXY_AUTO_DETECT;
                        options.dwAutoDetectFlags = WINHTTP_AUTO_DETECT_TYPE_DHCP | WINHTTP_AUTO_DETECT_TYPE_DNS_A;
                    }

                    IntPtr pacHandle = IntPtr.Zero;
                    try
                    {
                        if (!string.IsNullOrEmpty(pacUrl))
                        {
                            options.dwFlags |= WINHTTP_AUTOPROXY_CONFIG_URL;
                            // This buffer comes from StringToHGlobalUni, so it is released with
                            // FreeHGlobal in the inner finally, not with GlobalFree.
                            pacHandle = Marshal.StringToHGlobalUni(pacUrl);
                            options.lpszAutoConfigUrl = pacHandle;
                        }

                        // On success there are two outcomes: a named proxy (parsed below) or
                        // anything else, which is treated as DIRECT.
                        if (WinHttpGetProxyForUrl(session, probeUrl, ref options, out proxyInfo))
                        {
                            if (proxyInfo.dwAccessType == WINHTTP_ACCESS_TYPE_NAMED_PROXY
                                && proxyInfo.lpszProxy != IntPtr.Zero)
                            {
                                string proxyList = Marshal.PtrToStringUni(proxyInfo.lpszProxy);
                                // If the list holds no usable http/https entry, for example only
                                // "socks=h:1080", endpoint is null and control drops through to
                                // the static proxy step rather than returning DIRECT.
                                ProxyEndpoint endpoint = ParseFirstEndpoint(proxyList);
                                if (endpoint != null)
                                {
                                    Log.Info($"GacsProxyResolver: resolved proxy '{endpoint.Host}:{endpoint.Port}' for '{probeUrl}' (WPAD/PAC).");
                                    return endpoint;
                                }
                            }
                            else
                            {
                                // PAC ran and determined no proxy is needed for this URL.
                                Log.Info($"GacsProxyResolver: WPAD/PAC returned DIRECT for '{probeUrl}'.");
                                // An explicit DIRECT answer ends resolution; the static per-user
                                // proxy is not consulted.
                                return null;
                            }
                        }
                        else
                        {
                            // Fall through to the static per-user proxy below.
                            Log.Info($"GacsProxyResolver: WinHttpGetProxyForUrl (auto) failed for '{probeUrl}' (err {Marshal.GetLastWin32Error()}); trying static proxy.");
                        }
                    }
                    finally
                    {
                        if (pacHandle != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(pacHandle);
                        }
                    }
                }

                // Step 2: static proxy configured per-user.
                if (userConfig.lpszProxy != IntPtr.Zero)
                {
                    // For a static value such as "http=a:80;https=b:443", ParseFirstEndpoint
                    // yields b:443.
                    string proxyList = Marshal.PtrToStringUni(userConfig.lpszProxy);
                    ProxyEndpoint endpoint = ParseFirstEndpoint(proxyList);
                    if (endpoint != null)
                    {
                        Log.Info($"GacsProxyResolver: using static per-user proxy '{endpoint.Host}:{endpoint.Port}'.");
                        return endpoint;
                    }
                }

                Log.Info($"GacsProxyResolver: no proxy resolved for '{probeUrl}'; using direct connection.");
                return null;
            }
            catch (Exception ex)
            {
                // Any managed exception, including marshaling errors, still ends in a direct
                // connection, and the finally block still runs.
                Log.Error($"GacsProxyResolver: exception resolving proxy for '{probeUrl}'; using direct connection.", ex);
                return null;
            }
            finally
            {
                // Free any WinHTTP-allocated strings and close the session.
                if (proxyInfo.lpszProxy != IntPtr.Zero)            GlobalFree(proxyInfo.lpszProxy);
                // proxyInfo is only filled on the auto path; when that path is skipped its
                // pointers stay zero and nothing is freed.
                if (proxyInfo.lpszProxyBypass != IntPtr.Zero)     GlobalFree(proxyInfo.lpszProxyBypass);
                if (userConfig.lpszAutoConfigUrl != IntPtr.Zero)   GlobalFree(userConfig.lpszAutoConfigUrl);
                if (userConfig.lpszProxy != IntPtr.Zero)           GlobalFree(userConfig.lpszProxy);
                if (userConfig.lpszProxyBypass != IntPtr.Zero)     GlobalFree(userConfig.lpszProxyBypass);
                // The session is closed after its strings are freed and before impersonation ends.
                if (session != IntPtr.Zero)                        WinHttpCloseHandle(session);

                // Reverting comes last so every WinHTTP call above has run as the user; a failed
                // revert can only be logged.
                if (impersonating && !AppLaunchApis.RevertToSelf())
                {
                    Log.Error($"GacsProxyResolver: RevertToSelf failed (err {Marshal.GetLastWin32Error()}); impersonation may persist on this thread.");
                }
            }
        }

        /// <summary>
        /// Picks the GACS discovery URL whose proxy rules should drive resolution, based on the GACS
        /// environment the service is configured for. The probe URL only feeds WPAD/PAC rule evaluation.
        /// </summary>
        private static string GetGacsDiscoveryProbeUrl()
        {
            GacsEnvironmentCLI env = GacsConfigurationHelper.ResolveGacsEnvironment(null);
            // Environment is split into two independent flags: StagingUSGov sets both, and every
            // other value outside the four listed names leaves both false, which selects the
            // production URL.
            bool isUSGov = env == GacsEnvironmentCLI.ProductionUSGov ||
                           env == GacsEnvironmentCLI.StagingUSGov;
            bool isStaging = env == GacsEnvironmentCLI.Staging ||
                             env == GacsEnvironmentCLI.StagingUSGov;
            string url = SelectDiscoveryUrl(isStaging, isUSGov);
            Log.Info($"GacsProxyResolver: GACS environment {env}; resolving proxy against '{url}'.");
            return url;
        }

        /// <summary>Maps the GACS staging/US-Gov flags to the matching GACS discovery endpoint.</summary>
        internal static string SelectDiscoveryUrl(bool isStaging, bool isUSGov)
        {
            // The four flag combinations map one-to-one onto the four discovery constants.
            if (isUSGov)
            {
                return isStaging ? GacsDiscoveryUSGovStagingUrl : GacsDiscoveryUSGovProdUrl;
            }

            return isStaging ? GacsDiscoveryStagingUrl : GacsDiscoveryProdUrl;
        }

        /// <summary>
        /// Parses the first usable endpoint from a WinHTTP proxy list value.
        /// Accepted forms: "host:port", "http=host:port", "http=host:port;https=host:port".
        /// When an HTTPS endpoint is listed, it is preferred over the first endpoint.
        /// </summary>
        internal static ProxyEndpoint ParseFirstEndpoint(string proxyList)
        {
            // Null, empty or whitespace input yields no endpoint.
            if (string.IsNullOrWhiteSpace(proxyList))
            {
                return null;
            }

            // Entries may be separated by semicolons or whitespace, and empty pieces from doubled
            // separators such as "a:80;;" are dropped.
            string[] entries = proxyList.Split(new[] { ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            ProxyEndpoint firstSupported = null;
            ProxyEndpoint httpsSupported = null;

            foreach (string rawEntry in entries)
            {
                string entry = rawEntry.Trim();
                string scheme = null;
                string hostPort = entry;

                // An entry without '=' keeps a null scheme and counts as usable for any protocol.
                int eqIndex = entry.IndexOf('=');
                if (eqIndex >= 0)
                {
                    // Lowercasing makes "HTTPS=b:443" match the "https" check below.
                    scheme = entry.Substring(0, eqIndex).Trim().ToLowerInvariant();
                    hostPort = entry.Substring(eqIndex + 1).Trim();
                }

                int schemeSep = hostPort.IndexOf("://", StringComparison.Ordinal);
                if (schemeSep >= 0)
                {
                    hostPort = hostPort.Substring(schemeSep + 3);
                }

                ProxyEndpoint endpoint = ParseHostPort(hostPort);
                // The host:port text is parsed before the scheme is checked, and either a parse
                // failure or a non-http(s) scheme skips the entry.
                if (endpoint == null || (scheme != null && scheme != "http" && scheme != "https")) continue;

                if (firstSupported == null)
                {
                    firstSupported = endpoint;
                }
                // For "http=a:80;https=b:443", this returns b:443. For "a:80;http=c:81", it
                // returns a:80, the first valid entry. Entries that fail to parse, and entries of
                // other schemes such as socks or ftp, are ignored.
                if (scheme == "https" && httpsSupported == null)
                {
                    httpsSupported = endpoint;
                }
            }

            // The first https entry wins; otherwise the first usable entry of any accepted form is
            // returned, and null only when no entry qualifies.
            return httpsSupported ?? firstSupported;
        }

        internal static ProxyEndpoint ParseHostPort(string hostPort)
        {
            if (string.IsNullOrWhiteSpace(hostPort))
            {
                return null;
            }

            // The last colon splits host from port, so "[::1]:8080" gives host "[::1]" and port
            // 8080. A leading colon (":80"), no colon, or a trailing colon ("h:") is rejected.
            int colonIndex = hostPort.LastIndexOf(':');
            if (colonIndex <= 0 || colonIndex == hostPort.Length - 1)
            {
                return null;
            }

            string host = hostPort.Substring(0, colonIndex).Trim();
            string portStr = hostPort.Substring(colonIndex + 1).Trim();

            // Catches hosts that are only whitespace, such as "  :80", which pass the colon check
            // but trim to nothing.
            if (host.Length == 0)
            {
                return null;
            }

            int port;
            // The port must parse as an integer in 1–65535, so "h:0" and "h:70000" are rejected.
            if (!int.TryParse(portStr, out port) || port <= 0 || port > 65535)
            {
                return null;
            }

            return new ProxyEndpoint(host, port);
        }
    }

    /// <summary>
    /// Immutable host/port pair returned by the resolver; the resolver uses null rather than an
    /// instance to mean a direct connection.
    /// </summary>
    internal sealed class ProxyEndpoint
    {
        public ProxyEndpoint(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }

        public int Port { get; }
    }
}
