/*
 * Runs a response delegate and turns a null response or any thrown exception into a
 * PipeResponseConstructException result instead of letting it escape.
 */
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Pipes;
using System;
using System.Threading.Tasks;
using System.Threading;
using TordaRen.Rpc.Contract.Common;

namespace TordaRen.Rpc.Contract.Extensions;

internal static class GetResponseExtensions
{
    internal static async Task<Result<TResponse, PipeOperationException>> TryGet<TRequest, TResponse>(this GetResponse<TRequest, TResponse> getResponse, TRequest request, CancellationToken token)
    {
        try
        {
            var resp = await getResponse(request, token).ConfigureAwait(false);
            return resp != null ? resp : new PipeResponseConstructException("Faulty response construction: response must be not null.");
        }
        catch (Exception ex)
        {
            // Cancellation exceptions are caught here too and end up as construction errors.
            return new PipeResponseConstructException(ex);
        }
    }
}
