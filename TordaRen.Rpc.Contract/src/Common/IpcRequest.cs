using System.Text.Json;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Data;

namespace TordaRen.Rpc.Contract.Common;

/// <summary>
/// One message on a private pipe: its kind, headers naming the payload type, and the payload as JSON.
/// </summary>
public sealed class IpcRequest
{
    public string MessageType { get; init; } = string.Empty;
    public Dictionary<string, string> Headers { get; init; } = [];
    public string[] Arguments { get; init; } = [];
    public string Body { get; init; } = string.Empty;

    public string? GetHeader(string name) => Headers.TryGetValue(name, out var value) ? value : null;

    public static IpcRequest CommandRequest(object command) => Typed(IpcRequestNames.Command, command);
    public static IpcRequest EventRequest(object eventData) => Typed(IpcRequestNames.Event, eventData);
    public static IpcRequest QueryRequest(object query) => Typed(IpcRequestNames.Query, query);
    public static IpcRequest ServerInformationRequest() => new() { MessageType = IpcRequestNames.ServerInformation };

    private static IpcRequest Typed(string messageType, object payload) => new()
    {
        MessageType = messageType,
        Headers = new() { [IpcRequestNames.HeaderTypeName] = TypeInformation.FromType(payload.GetType()).TypeName },
        Body = JsonSerializer.Serialize(payload, payload.GetType())
    };
}
