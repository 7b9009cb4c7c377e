// Stand-in for the maker's CtxNetworking.CLI library (request and response types of its HTTP
// client), which can't be had here: only the members the service and the example use.
using System;
using System.Collections.Generic;

namespace CtxNetworking.CLI
{
    public interface ICtxUrlRequestCLI
    {
        Uri Url { get; }
        string UrlString { get; }
        string Method { get; }
        Dictionary<string, string> Headers { get; }
        byte[] Body { get; }
    }

    public class CtxUrlRequestCLI : ICtxUrlRequestCLI
    {
        public CtxUrlRequestCLI(string url, string method = "GET", Dictionary<string, string> headers = null, byte[] body = null)
        {
            Url = new Uri(url);
            Method = method;
            Headers = headers ?? new Dictionary<string, string>();
            Body = body;
        }

        public Uri Url { get; }
        public string UrlString => Url.ToString();
        public string Method { get; }
        public Dictionary<string, string> Headers { get; }
        public byte[] Body { get; }
    }

    public class HttpResponseCLI
    {
        public string Body { get; set; }
        public Dictionary<string, List<string>> Headers { get; } = new Dictionary<string, List<string>>();
        public HttpStatusCLI StatusCode { get; set; }
    }

    public enum HttpStatusCLI
    {
        OK = 200,
        Created = 201
    }
}
