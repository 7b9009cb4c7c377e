/*
 * Exercises GacsPostAuthCallDelegate end to end. Perform builds the delegate and stores whatever
 * its callback returns in two fields, which each test then checks. One test relays a POST through
 * a running SelfServicePeer to a local HTTP responder that answers once. Another expects errors
 * for a null request and for an unknown user. The last runs its own pipe server that reads the
 * request and closes without answering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CtxGacs.CLI;
using CtxNetworking.CLI;
using CtxUtils.CLI;
using SelfService;
using UpdaterService.gacs;
using UpdaterService.NamedPipe;
using Xunit;

namespace UpdaterService.Tests
{
    public class GacsPostAuthCallDelegateTests
    {
        /// <summary>
        /// Session of the logged-in user. The tests expect to run inside it, and the pipe test
        /// derives the peer's pipe name from it.
        /// </summary>
        private readonly int session = new ClientInfo().GetLoggedInUserSessionId().Value;
        /// <summary>
        /// The callback in Perform writes both fields, and each call overwrites both. The tests
        /// read them right after Perform returns or its task completes.
        /// </summary>
        private HttpResponseCLI response;
        private CtxErrorCLI error;

        private void Perform(ICtxUrlRequestCLI request, string username = null)
        {
            // The username defaults to the account running the tests, which the session lookup is
            // expected to find. Passing another name exercises the not-logged-in path.
            ICtxAuthenticatingHttpDelegateCLI handler = new GacsPostAuthCallDelegate("https://store.test/", new SSPAuthenticatedIPCHttpClient(), username ?? Environment.UserName);
            handler.AsyncPerformAuthenticatedURLRequest(request, false, (r, e) => { response = r; error = e; });
        }

        /// <summary>Answers one HTTP request on 127.0.0.1 with 201, an X-Echo header and "method body".</summary>
        private static async Task RespondOnce(TcpListener listener)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // Headers and body are read through the same reader, because StreamReader may already
            // have buffered body bytes while reading the header lines.
            var reader = new StreamReader(stream, Encoding.ASCII);
            string method = (await reader.ReadLineAsync()).Split(' ')[0];
            int length = 0;
            string echo = "", line;
            // Header lines end at the first empty line. Split with a count of 2 keeps any colons
            // inside a value, and only Content-Length and X-Request are kept.
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
            {
                var (name, value) = (line.Split(':', 2)[0], line.Split(':', 2)[1].Trim());
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) length = int.Parse(value);
                if (name.Equals("X-Request", StringComparison.OrdinalIgnoreCase)) echo = value;
            }
            // Content-Length counts bytes but the body is read as ASCII chars, one per byte, so
            // the test's 7-byte payload comes back as "payload".
            var body = new char[length];
            await reader.ReadBlockAsync(body, 0, length);
            // The reply body is the method and the request body joined by a space, for example
            // "POST payload". Connection: close together with Content-Length marks where the
            // response ends.
            byte[] reply = Encoding.UTF8.GetBytes(method + " " + new string(body));
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 201 Created\r\nX-Echo: {echo}\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(reply);
        }

        [Fact]
        public async Task RelaysRequestThroughSelfService()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint to build
            // the URL. The responder starts before the request so it is already accepting.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var responder = RespondOnce(listener);
            using var cts = new CancellationTokenSource();
            var peer = SelfServicePeer.RunAsync(session, cts.Token);
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/settings";

            await Task.Run(() => Perform(new CtxUrlRequestCLI(url, "POST", new Dictionary<string, string> { ["X-Request"] = "abc" }, Encoding.UTF8.GetBytes("payload"))));
            // The peer is stopped only after the relayed call has finished, and it is awaited so
            // any exception it threw surfaces in the test.
            cts.Cancel();
            await peer;
            Assert.Null(error);
            await responder;
            listener.Stop();

            Assert.Equal(HttpStatusCLI.Created, response.StatusCode);
            Assert.Equal(new List<string> { "abc" }, response.Headers["X-Echo"]);
            Assert.Equal("POST payload", response.Body);
        }

        [Fact]
        public void NullRequestAndUnknownUserGiveErrors()
        {
            // The second call replaces the first call's results, so the null response is checked
            // against the unknown-user call.
            Perform(null);
            Assert.Equal("Request is null", error.UserInfo["description"]);

            Perform(new CtxUrlRequestCLI("http://127.0.0.1:1/"), "no-such-user");
            Assert.Null(response);
            Assert.Equal("User 'no-such-user' is not logged in", error.UserInfo["description"]);
        }

        [Fact]
        public async Task PeerClosingWithoutReplyGivesError()
        {
            var peer = Task.Run(() =>
            {
                // A single-instance server on the session's pipe name reads one line (the request)
                // and then disposes the pipe without writing, so the delegate gets no reply.
                using var pipe = new NamedPipeServerStream(SelfServicePeer.PipeName(session), PipeDirection.InOut, 1);
                pipe.WaitForConnection();
                new StreamReader(pipe).ReadLine();
            });

            Perform(new CtxUrlRequestCLI("http://127.0.0.1:1/"));
            await peer;

            Assert.Null(response);
            Assert.Equal("Empty response received", error.UserInfo["description"]);
        }
    }
}
