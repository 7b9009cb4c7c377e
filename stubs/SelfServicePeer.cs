// Stand-in for the user's SelfService process, the peer of the service's SSPAuthenticatedIPCHttpClient:
// it serves the session's pipe, reads one "UPDATER_SVC_TO_SSP;{json}" line a connection, performs
// that request with HttpClient and answers with one line of JSON (StatusCode, Headers, Body).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelfService
{
    public static class SelfServicePeer
    {
        private const string Prefix = "UPDATER_SVC_TO_SSP;";
        private static readonly HttpClient Client = new HttpClient();

        private class Message
        {
            public string Url { get; set; }
            public string Method { get; set; }
            public Dictionary<string, string> Headers { get; set; }
            public byte[] Body { get; set; }
            public int StatusCode { get; set; }
        }

        public static string PipeName(int sessionId) => "CtxSharefilepipe" + sessionId.ToString("X8");

        public static async Task RunAsync(int sessionId, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                using var pipe = new NamedPipeServerStream(PipeName(sessionId), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 16384, true);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false), 16384, true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(token);
                if (line == null || !line.StartsWith(Prefix))
                {
                    continue;
                }
                var reply = await PerformAsync(JsonSerializer.Deserialize<Message>(line.Substring(Prefix.Length)), token);
                await writer.WriteLineAsync(JsonSerializer.Serialize(reply));
            }
        }

        private static async Task<Message> PerformAsync(Message request, CancellationToken token)
        {
            using var httpRequest = new HttpRequestMessage(new HttpMethod(request.Method ?? "GET"), request.Url);
            if (request.Body != null)
            {
                httpRequest.Content = new ByteArrayContent(request.Body);
            }
            foreach (var header in request.Headers ?? new Dictionary<string, string>())
            {
                if (!httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    httpRequest.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            using var response = await Client.SendAsync(httpRequest, token);
            return new Message
            {
                StatusCode = (int)response.StatusCode,
                Headers = response.Headers.Concat(response.Content.Headers)
                    .ToDictionary(h => h.Key, h => string.Join(", ", h.Value)),
                Body = await response.Content.ReadAsByteArrayAsync(token)
            };
        }
    }
}
