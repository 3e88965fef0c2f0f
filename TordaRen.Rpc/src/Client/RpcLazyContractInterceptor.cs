using System.Reflection;
using System.Runtime.ExceptionServices;
using StreamJsonRpc;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Rpc.Contract.Pipes.Exceptions;

namespace TordaRen.Rpc.Client;

/// <summary>
/// A stand-in for <typeparamref name="TContract"/> that needs no connection to be created: each call gets the
/// proxy from the <see cref="RpcClient"/>, which connects when needed. A peer that cannot be reached gives
/// <see cref="ServiceUnavailableException"/>; one that connects but does not answer, or drops the call, gives
/// <see cref="ServiceUnresponsiveException"/>.
/// </summary>
public class RpcLazyContractInterceptor<TContract> : DispatchProxy where TContract : class
{
    private static readonly MethodInfo CastResultMethod =
        typeof(RpcLazyContractInterceptor<TContract>).GetMethod(nameof(CastResult), BindingFlags.NonPublic | BindingFlags.Static)!;

    private RpcClient _client = null!;

    public static TContract Create(RpcClient client)
    {
        var proxy = Create<TContract, RpcLazyContractInterceptor<TContract>>();
        ((RpcLazyContractInterceptor<TContract>)(object)proxy)._client = client;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(targetMethod);
        var call = InvokeRemote(targetMethod, args ?? []);

        var returnType = targetMethod.ReturnType;
        if (returnType == typeof(Task))
            return call;
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            return CastResultMethod.MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(null, [call]);

        // A void member is a notification: it is sent without waiting.
        _ = call.ContinueWith(static t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        return null;
    }

    private async Task<object?> InvokeRemote(MethodInfo method, object?[] args)
    {
        var cancellationToken = args.OfType<CancellationToken>().FirstOrDefault();

        TContract remote;
        try
        {
            remote = await _client.GetProxy<TContract>(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or TimeoutException or UnauthorizedAccessException)
        {
            throw new ServiceUnavailableException($"The service pipe could not be reached: {e.Message}");
        }
        catch (Exception e) when (e is not ObjectDisposedException)
        {
            throw new ServiceUnresponsiveException($"The service did not complete the handshake: {e.Message}", e);
        }

        try
        {
            var result = method.Invoke(remote, args);
            if (result is not Task task)
                return result;

            await task.ConfigureAwait(false);
            return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty(nameof(Task<object>.Result))!.GetValue(task) : null;
        }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
        catch (ConnectionLostException e)
        {
            throw new ServiceUnresponsiveException("The service dropped the call.", e);
        }
    }

    private static async Task<T> CastResult<T>(Task<object?> call) => (T)(await call.ConfigureAwait(false))!;
}
