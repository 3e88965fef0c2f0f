using System.Text.Json;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Server;

namespace TordaRen.Rpc.Contract.Client.Extensions;

public static class PipeClientExtensions
{
    /// <summary>
    /// Asks the server which command, query and event types it handles.
    /// </summary>
    public static async Task<Result<ServerInfoData, PipeOperationErrorInfo>> GetServerInfo(this IClientStreamPool pool, PipePublicName name, CancellationToken ct)
    {
        var exchange = await pool.GetClient(name).WriteRequestReadResponse(IpcRequest.ServerInformationRequest(), ct).ConfigureAwait(false);
        return exchange.Select(response => response
            .AsResult(body => JsonSerializer.Deserialize<ServerInfoData>(body)!)
            .SelectError(ex => new PipeOperationErrorInfo().SetLastException(ex)));
    }
}
