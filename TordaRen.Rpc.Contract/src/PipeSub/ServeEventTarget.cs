/*
 * Serves events on the server side. Handlers are subscribed per event type, and GetInformation
 * reports the registered types as an "event" type set. Serve handles requests whose message type
 * is "event": it reads the "type" header, looks up the handler and invokes it with the raw body. A
 * missing header returns a server error and a missing handler returns Nop. PubSubTypeValidator
 * runs on Subscribe and walks the event type by reflection, throwing on interfaces, listed types,
 * Tasks, or properties whose types fail the same checks.
 */
using System.Reflection;

using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Data;
using TordaRen.Rpc.Contract.Server;

using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.PipeSub;

public sealed class ServeEventTarget(ILogger<ServeEventTarget> logger)
    : IEventTarget, IServeRequest<IpcRequest, IpcResponse>, IProvideServerInfo
{
    private readonly EventHandlers _events = new();

    public void Subscribe<TEvent>(Func<TEvent, Task> handler)
    {
        // Validation runs before the handler is stored, so a rejected type leaves no subscription
        // behind.
        PubSubTypeValidator.ThrowWhenTypeIsNotJsonSerializable(typeof(TEvent));
        logger.LogDebug("Event  '{TypeName}' was registered", typeof(TEvent).Name);
        _events.Subscribe(handler);
    }

    public void Unsubscribe<TEvent>(Func<TEvent, Task> handler)
    {
        logger.LogDebug("Event '{TypeName}' was deregistered", typeof(TEvent).Name);
        _events.Unsubscribe(handler);
    }

    /// <summary>
    /// Serve is meant only for requests where this returns true.
    /// </summary>
    public bool IsFit(IpcRequest request) => request.MessageType == "event";

    public async Task<IpcResponse> Serve(IpcRequest request, CancellationToken token)
    {
        var eventTypeName = request.GetHeader("type");
        if (eventTypeName is null)
        {
            return IpcResponse.ServerError("Event type name is missing in the request.");
        }

        var eventType = TypeInformation.FromString(eventTypeName);
        var handlerResult = _events.TryGet(eventType);
        if (!handlerResult.HasValue)
        {
            logger.LogTrace("Event '{TypeName}' handler is missing. Make sure Subscribe is called",
                eventType.TypeName);
            // Returning Nop rather than an error lets EventSource and QuerySource treat this pipe
            // as not interested.
            return IpcResponse.Nop;
        }

        var eventHandler = handlerResult.Value;
        logger.LogDebug("Handling Event (serving) '{EventType}'", eventType.TypeName);
        await eventHandler.Invoke(request.Body).ConfigureAwait(false);
        // Ok is returned only after the handler's task completes; an exception from the handler
        // propagates out of Serve.
        return IpcResponse.Ok();
    }

    public TypeSetInformation GetInformation() => new("event", _events.GetTypes());
}

internal static class PubSubTypeValidator
{
    /// <summary>
    /// Holds the types currently being walked on this thread. A type that refers back to itself,
    /// such as through a property of its own type, is then accepted instead of recursing forever,
    /// and concurrent validations on other threads keep separate sets.
    /// </summary>
    [ThreadStatic]
    private static HashSet<Type>? _typesInProgress;

    /// <summary>
    /// Matched by exact Type equality against the declared type, not by assignability.
    /// </summary>
    public static readonly Type[] NotSerializableTypes =
    [
        typeof(Task),
        typeof(System.Net.IPAddress),
        typeof(Type),
        typeof(CancellationToken),
    ];

    /// <summary>
    /// For example, List&lt;Dictionary&lt;string, int&gt;&gt; becomes
    /// "List&lt;Dictionary&lt;String, Int32&gt;&gt;", because each generic name is cut at the
    /// backtick of "List`1".
    /// </summary>
    public static string SimpleTypeSignature(this Type type)
    {
        if (!type.IsGenericType)
        {
            return type.Name;
        }

        var args = type.GetGenericArguments();
        return type.Name[..type.Name.IndexOf('`')] + "<" + string.Join(", ", args.Select(SimpleTypeSignature)) + ">";
    }

    public static void ThrowWhenTypeIsNotJsonSerializable(Type type) => ThrowWhenTypeIsNotSerializable(type, type);

    private static void ThrowWhenTypeIsNotSerializable(this Type typeToSerialize, Type? parentType = null)
    {
        var typeCode = Type.GetTypeCode(typeToSerialize);
        // Any type code other than Object, such as primitives, string, enums, DateTime and
        // decimal, is accepted at once.
        if (typeCode != TypeCode.Object)
        {
            return;
        }

        if (typeToSerialize.IsInterface)
        {
            ThrowServerError("Cannot serialize interface type in JSON.", parentType);
        }

        // Arrays are judged by their element type alone.
        if (typeToSerialize.IsArray)
        {
            var element = typeToSerialize.GetElementType()!;
            ThrowWhenTypeIsNotSerializable(element, parentType);
            return;
        }

        if (NotSerializableTypes.Contains(typeToSerialize))
        {
            ThrowServerError("IPC cannot serialize '" + typeToSerialize.SimpleTypeSignature() + "'.", parentType);
        }

        if (!typeToSerialize.IsGenericType)
        {
            var inProgress = _typesInProgress ??= new HashSet<Type>();
            // Add returning false means this type is already being walked further up the same call
            // chain, so the cycle is cut here.
            if (!inProgress.Add(typeToSerialize))
            {
                return;
            }

            try
            {
                typeToSerialize.ThrowIfPropertiesOfObjectAreNotSerializable(parentType);
            }
            finally
            {
                // The type is removed even after a throw, so the thread-static set does not keep
                // stale entries. A sibling property of the same type is also still checked.
                inProgress.Remove(typeToSerialize);
            }

            return;
        }

        // For generic types, Task<T> is rejected and List<T> has its element type checked. Any
        // other generic type passes without its arguments or properties being checked.
        var genericTypeDefinition = typeToSerialize.GetGenericTypeDefinition();
        if (genericTypeDefinition == typeof(Task<>))
        {
            ThrowServerError("IPC cannot serialize Tasks themselves.", parentType);
        }

        typeToSerialize.ThrowWhenGenericTypeOfTIsNotSerializable(typeof(List<>), parentType);
    }

    private static void ThrowIfPropertiesOfObjectAreNotSerializable(this Type typeToSerialize, Type? parentType)
    {
        foreach (var property in typeToSerialize.GetProperties())
        {
            // Static properties and properties marked JsonIgnore are skipped.
            bool isStatic = property.CanRead && property.GetAccessors(nonPublic: true)[0].IsStatic;
            if (isStatic || property.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() != null)
            {
                continue;
            }

            try
            {
                // The recursive call passes no parent type; the catch below rewraps any failure
                // with the property and the outer parent. For example, a Task property Bar on
                // event Foo yields "IPC cannot serialize property: Task Bar. Reason: '…'. Parent
                // type: Foo".
                ThrowWhenTypeIsNotSerializable(property.PropertyType);
            }
            catch (Exception ex)
            {
                ThrowServerError(
                    $"IPC cannot serialize property: {property.PropertyType.SimpleTypeSignature()} {property.Name}. " +
                    $"Reason: '{ex.Message}'", parentType);
            }
        }
    }

    private static void ThrowServerError(string errorMessage, Type? parentType)
    {
        var detailedMessage = parentType is null
            ? errorMessage
            : errorMessage + ". Parent type: " + parentType.SimpleTypeSignature();
        var errorInfo = IpcResponse.ServerError(detailedMessage).ErrorInfo;
        // The exception is thrown only when ServerError yields ErrorInfo. Otherwise this method
        // returns normally and the caller keeps checking.
        if (errorInfo.HasValue)
        {
            throw errorInfo.Value.IntoException();
        }
    }

    private static void ThrowWhenGenericTypeOfTIsNotSerializable(
        this Type targetType, Type genericTargetType, Type? parentType)
    {
        // True only when targetType is a constructed form of genericTargetType; every other type
        // returns unchecked.
        bool isTaskOfT = targetType.IsGenericType && targetType.GetGenericTypeDefinition() == genericTargetType;
        if (!isTaskOfT)
        {
            return;
        }

        // Only the first generic argument is validated.
        var genericArg = targetType.GetGenericArguments()[0];
        ThrowWhenTypeIsNotSerializable(genericArg, parentType);
    }
}
