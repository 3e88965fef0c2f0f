/*
 * Answers requests whose message type is exactly "info" with an Ok response whose body is
 * ServerInfoData serialized to JSON.
 */
using System.Text.Json;
using TordaRen.ProcessCommunication.Common.Extensions;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Server;

public sealed class ServeServerInformation : IServeRequest<IpcRequest, IpcResponse>
{
    private readonly IProvideServerInfo[] _infoProviders;

    public ServeServerInformation(IEnumerable<IProvideServerInfo> infoProviders)
    {
        _infoProviders = infoProviders.ToArray();
    }

    public bool IsFit(IpcRequest request)
    {
        return request.MessageType == "info";
    }

    /// <summary>
    /// Calls every provider's GetInformation on each request and returns an already completed task,
    /// so all the work runs synchronously on the caller.
    /// </summary>
    public Task<IpcResponse> Serve(IpcRequest request, CancellationToken token)
    {
        return Task.FromResult(IpcResponse.Ok(
            JsonSerializer.Serialize(
                new ServerInfoData(
                    _infoProviders.SelectAs(i => i.GetInformation())))));
    }
}
