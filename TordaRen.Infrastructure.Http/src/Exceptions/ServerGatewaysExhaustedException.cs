/*
 * Signals that no gateway is left, wrapping the last failure as inner exception and putting its
 * code, text and status, or plain message, into the text.
 */
using System;

namespace TordaRen.Infrastructure.Http.Exceptions;

public sealed class ServerGatewaysExhaustedException : InvalidOperationException
{
    public ServerGatewaysExhaustedException(Exception lastFailure)
        : base($"Out of server gateways: {Describe(lastFailure)}", lastFailure)
    {
    }

    private static string Describe(Exception failure) => failure switch
    {
        HttpErrorResponseException http => $"[{http.Error.Code}] {http.Error.Message} (HTTP {(int)http.StatusCode})",
        _ => failure.Message,
    };
}
