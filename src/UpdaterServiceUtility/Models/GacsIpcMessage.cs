/*
 * Mutable holder pairing request data (URL, method, headers, body) with a response status code,
 * which defaults to zero.
 */
using System.Collections.Generic;

namespace UpdaterServiceUtility.Models;

public class GacsIpcMessage
{
    public string? Url { get; set; }
    public string? Method { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public byte[]? Body { get; set; }
    public int StatusCode { get; set; }
    public string? StoreUrl { get; set; }
    public bool AllowCredUi { get; set; }
}
