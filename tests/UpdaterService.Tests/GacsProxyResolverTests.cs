/*
 * Tests GacsProxyResolver in three areas: resolving the proxy from the logged-on user's registry
 * settings, parsing proxy-list strings into a host and port, and choosing a discovery URL from two
 * flags. The resolve test writes a binary DefaultConnectionSettings value through RegistryScope,
 * which puts the user's original value back when it is disposed.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using UpdaterService.Gacs;
using UpdaterService.Helpers;
using UpdaterService.NamedPipe;
using Xunit;

namespace UpdaterService.Tests
{
    public class GacsProxyResolverTests
    {
        private const string Connections = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";

        /// <summary>DefaultConnectionSettings with flags 3 (direct and named proxy) and the given proxy list.</summary>
        private static byte[] StaticProxySettings(string proxyList)
        {
            var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            // Each int is written as 4 little-endian bytes, and the proxy list follows its own
            // length as ASCII with no terminator. For "a:1" the result is 16 + 3 + 8 + 32 = 59
            // bytes.
            writer.Write(0x46);
            writer.Write(0);
            writer.Write(3);
            writer.Write(proxyList.Length);
            writer.Write(Encoding.ASCII.GetBytes(proxyList));
            writer.Write(0);
            writer.Write(0);
            writer.Write(new byte[32]);
            return stream.ToArray();
        }

        [Fact]
        public void ResolvesUsersStaticProxy()
        {
            using var registry = new RegistryScope().Set(Registry.CurrentUser, Connections, "DefaultConnectionSettings",
                StaticProxySettings("http=plain.test:8080;https=secure.test:8443"), RegistryValueKind.Binary);
            var utility = new ProcessUtility();

            // The token for the logged-on user's session lets the resolver read that user's
            // settings. With both https and http entries present, the https one is expected.
            var endpoint = GacsProxyResolver.Resolve(utility.GetLoggedOnUserToken(new ClientInfo().GetLoggedInUserSessionId().Value));

            Assert.Equal(("secure.test", 8443), (endpoint.Host, endpoint.Port));
            // A zero token yields no endpoint.
            Assert.Null(GacsProxyResolver.Resolve(IntPtr.Zero));
        }

        [Fact]
        public void ParsesProxyLists()
        {
            Assert.Equal(("b", 443), Endpoint(GacsProxyResolver.ParseFirstEndpoint("http=a:80;https=b:443")));
            Assert.Equal(("a", 80), Endpoint(GacsProxyResolver.ParseFirstEndpoint("a:80;http=c:81")));
            Assert.Equal(("b", 81), Endpoint(GacsProxyResolver.ParseFirstEndpoint("bad http=http://b:81")));
            Assert.Null(GacsProxyResolver.ParseFirstEndpoint(" "));
            // ParseHostPort splits at the last colon, so "a:b:80" gives host "a:b" and port 80. A
            // missing colon, an empty host or port, a non-numeric port, or port 0 or 65536 gives
            // null.
            Assert.Equal(("a:b", 80), Endpoint(GacsProxyResolver.ParseHostPort("a:b:80")));
            foreach (var bad in new[] { "proxy", ":80", "proxy:", "proxy:x", "proxy:0", "proxy:65536" })
            {
                Assert.Null(GacsProxyResolver.ParseHostPort(bad));
            }
        }

        /// <summary>
        /// Turns an endpoint into a tuple so that one Assert.Equal compares host and port together.
        /// </summary>
        private static (string, int) Endpoint(ProxyEndpoint endpoint) => (endpoint.Host, endpoint.Port);

        [Fact]
        public void SelectsDiscoveryUrl()
        {
            // The first flag selects the staging host and the second the gov host. Setting both
            // gives the gov staging host.
            Assert.Equal("https://config-discovery-prod.example/discovery/", GacsProxyResolver.SelectDiscoveryUrl(false, false));
            Assert.Equal("https://config-discovery-staging.example/discovery/", GacsProxyResolver.SelectDiscoveryUrl(true, false));
            Assert.Equal("https://config-discovery-gov.example/discovery/", GacsProxyResolver.SelectDiscoveryUrl(false, true));
            Assert.Equal("https://config-discovery-gov-staging.example/discovery/", GacsProxyResolver.SelectDiscoveryUrl(true, true));
        }
    }
}
