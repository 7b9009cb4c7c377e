using System;
using System.Reflection;
using System.IO.Pipes;
using System.IO;
using log4net;
using System.Text.Json;
using CtxNetworking.CLI;
using UpdaterServiceUtility.Models;
using System.Text;

namespace UpdaterService.gacs
{
    internal class SSPAuthenticatedIPCHttpClient : IAuthenticatedIPCHttpClient
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly String PipeNamePrefix = "CtxSharefilepipe";
        /// <summary>
        /// The timeout bounds only the connect; the later ReadLine has no timeout and waits for as
        /// long as the other process keeps the pipe open.
        /// </summary>
        private readonly int _timeoutMilliseconds = 5000;
        public const string UPDATER_SVC_TO_SSP = "UPDATER_SVC_TO_SSP";
        public string PerformAuthenticatedURLRequest(ICtxUrlRequestCLI request, int sessionId, string storeUrl, bool allowCredUi)
        {
            string response = string.Empty;
            Log.InfoFormat("PerformAuthenticatedURLRequest called with URL {0}, session id {1}, store '{2}', allowCredUi {3}", request.Url, sessionId, storeUrl ?? "<none>", allowCredUi);
            // The pipe name ends in the session ID as eight uppercase hex digits; for example,
            // session 3 gives the suffix "00000003", so each session has its own pipe.
            String pipeName = String.Format("{0}{1}", PipeNamePrefix, sessionId.ToString("X8"));
            Log.InfoFormat("Connecting to named pipe: {0}", pipeName);

            try
            {

                var gacsMessage = new GacsIpcMessage
                {
                    Url = request.UrlString,
                    Method = request.Method.ToString(),
                    Headers = request.Headers,
                    Body = request.Body,
                    StoreUrl = storeUrl,
                    AllowCredUi = allowCredUi
                };

                string message = JsonSerializer.Serialize(gacsMessage);
                using (var clientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    clientStream.Connect(_timeoutMilliseconds);
                    Log.Info($"Connected to named pipe '{pipeName}' successfully.");

                    // leaveOpen keeps the pipe alive when the writer and reader are disposed; the
                    // outer using closes it. UTF8Encoding(false) keeps a byte-order mark out of
                    // the request.
                    using (var writer = new StreamWriter(clientStream, new UTF8Encoding(false), bufferSize: 16384, leaveOpen: true))
                    using (var reader = new StreamReader(clientStream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true, bufferSize: 16384, leaveOpen: true))
                    {
                        // AutoFlush makes WriteLine push the request through right away; without
                        // it the buffered request may never leave before ReadLine starts waiting.
                        writer.AutoFlush = true;

                        // The protocol is one line each way: a tag, a semicolon, then single-line
                        // JSON. The serializer escapes newlines in strings, so the newline from
                        // WriteLine always ends the message.
                        string messageWithSpecificPrefix = UPDATER_SVC_TO_SSP + ";" + message;
                        writer.WriteLine(messageWithSpecificPrefix);

                        Log.Info($"Request sent to SSP via pipe '{pipeName}' for URL {request.Url}, method={request.Method}.");

                        response = reader.ReadLine();
                        if (string.IsNullOrEmpty(response))
                        {
                            Log.Warn($"Received empty/null response from SSP via pipe '{pipeName}' for URL {request.Url}.");
                        }
                        else
                        {
                            // This counts characters, not bytes, so it differs from the wire size
                            // whenever the reply holds multi-byte UTF-8 text.
                            Log.Info($"Received response from SSP via pipe '{pipeName}', length={response.Length} bytes.");
                        }
                    }
                }
            }
            catch (TimeoutException tex)
            {
                Log.Error($"Timed out after {_timeoutMilliseconds}ms connecting to pipe '{pipeName}' for URL {request.Url}.", tex);
                // Timeouts and other errors both return null; the caller treats that the same as
                // an empty reply.
                return null;
            }
            catch (Exception e)
            {
                Log.Error($"Error in PerformAuthenticatedURLRequest for URL {request.Url}.", e);
                return null;
            }
            return response;
        }
    }
}
