/*
 * Server side of commands: handlers are registered by type, and each request with message type
 * "command" is routed by its "type" header to the matching handler, which receives the raw JSON
 * body. GetInformation publishes the registered types under the "command" set.
 */
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;
using Microsoft.Extensions.Logging;
using TordaRen.Rpc.Contract.Server;

namespace TordaRen.Rpc.Contract.PipeSub;

public sealed class ServeCommandTarget : ICommandTarget, IServeRequest<IpcRequest, IpcResponse>, IProvideServerInfo
{
    private readonly CommandHandlers _commands;
    private readonly ILogger<ServeCommandTarget> _logger;

    public ServeCommandTarget(ILogger<ServeCommandTarget> logger)
    {
        _logger = logger;
        _commands = new CommandHandlers();
    }

    public void Add<TCommand>(Func<TCommand, Task> handler)
    {
        // Types that cannot round-trip through JSON are rejected before anything is logged or
        // stored.
        PubSubTypeValidator.ThrowWhenTypeIsNotJsonSerializable(typeof(TCommand));
        _logger.LogDebug("Command '{TypeName}' was registered", typeof(TCommand).Name);
        _commands.Add(handler);
    }

    public void Remove<TCommand>()
    {
        _logger.LogDebug("Command '{TypeName}' was deregistered", typeof(TCommand).Name);
        _commands.Remove<TCommand>();
    }

    public bool IsFit(IpcRequest request)
    {
        return request.MessageType == "command";
    }

    public async Task<IpcResponse> Serve(IpcRequest request, CancellationToken token)
    {
        var typeRaw = request.GetHeader("type");
        if (typeRaw is null)
        {
            return IpcResponse.ServerError($"Command type name is missing in the request.");
        }

        var typeInformation = TypeInformation.FromString(typeRaw);

        Func<string, Task>? handler = _commands.TryGet(typeInformation);
        if (handler is null)
        {
            _logger.LogTrace(
                "Command '{TypeName}' handler is missing. Make sure 'Add' is called", typeInformation.TypeName);
            // Nop rather than an error tells the sending CommandSource to try its next pipe.
            return IpcResponse.Nop;
        }

        _logger.LogDebug("Handling Command (serving) '{CommandType}'", typeInformation.TypeName);
        // The reply is returned only after the handler finishes; an exception from the handler
        // propagates out of Serve.
        await handler(request.Body).ConfigureAwait(false);

        return IpcResponse.Ok();
    }

    public TypeSetInformation GetInformation()
    {
        return new TypeSetInformation("command", _commands.GetTypes());
    }
}
