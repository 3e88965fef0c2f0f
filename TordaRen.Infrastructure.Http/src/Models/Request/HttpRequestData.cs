using System;
using System.Collections.Generic;
using System.Net.Http;
using TordaRen.Infrastructure.Http.Models.Request.Body;
using TordaRen.Infrastructure.Http.Url;

namespace TordaRen.Infrastructure.Http.Models.Request;

// No sense to make it public
internal sealed class HttpRequestData
{
    public Dictionary<string, string> Headers { get; init; } = [];
    public required string ResourcePath { get; init; }
    public List<QueryParameter> QueryParameters { get; set; } = [];
    public required HttpMethod Method { get; init; }
    public HttpRequestBody? Body { get; set; }

    /// <summary>
    /// Asks for "Connection: close", so no pooled connection outlives the call.
    /// </summary>
    public bool CloseConnection { get; set; }
    
    
    /// <summary>
    /// When null, the base address is left to the caller; request paths are resolved against it.
    /// </summary>
    public Uri? BaseUri { get; set; }
}
