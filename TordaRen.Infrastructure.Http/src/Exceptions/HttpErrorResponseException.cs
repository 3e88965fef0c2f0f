/*
 * HTTP error carrying the parsed error body and status, with a message such as "[code] text (HTTP
 * 404)".
 */
using System;
using System.Net;
using TordaRen.Infrastructure.Http.Errors;

namespace TordaRen.Infrastructure.Http.Exceptions;

public sealed class HttpErrorResponseException : Exception
{
    public ErrorMessage Error { get; }
    public HttpStatusCode StatusCode { get; }

    public HttpErrorResponseException(ErrorMessage error, HttpStatusCode statusCode)
        : base($"[{error.Code}] {error.Message} (HTTP {(int)statusCode})")
    {
        Error = error;
        StatusCode = statusCode;
    }
}
