/*
 * Wraps an RPC contract controller so that every call runs through one of two WrapAsync helpers,
 * which catch any exception instead of letting the returned task fault. A caught exception goes
 * first to the shared exception handler, with a short action label for the log, and then to an
 * optional callback. Calls that return a value then give back the type's default, so callers see
 * false, null or the zero enum value instead of an error. OnException builds a new wrapper over
 * the same inner controller and handler, with a different callback.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Infrastructure.Grpc;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contracts;

namespace TordaRen.Infrastructure.Grpc;

public sealed class SafeRpcContractController : ISafeRpcContractController
{
  private readonly IRpcContractController _rpc;
  private readonly ServiceRpcRequestingExceptionHandler _exceptionHandler;
  /// <summary>
  /// The callback is set only through the private constructor, so each instance keeps one callback
  /// for its whole life.
  /// </summary>
  private readonly Action<Exception>? _onException;

  public SafeRpcContractController(
    IRpcContractController rpc,
    ServiceRpcRequestingExceptionHandler exceptionHandler
  ) : this(rpc, exceptionHandler, null)
  {
  }

  private SafeRpcContractController(
    IRpcContractController rpc,
    ServiceRpcRequestingExceptionHandler exceptionHandler,
    Action<Exception>? onException
  )
  {
    _rpc = rpc;
    _exceptionHandler = exceptionHandler;
    _onException = onException;
  }

  /// <summary>
  /// Returns a new wrapper and leaves this one unchanged. Passing null gives a copy that only logs.
  /// </summary>
  public IRpcContractController OnException(Action<Exception>? action)
  {
    return new SafeRpcContractController(_rpc, _exceptionHandler, action);
  }

  /// <summary>
  /// Returns false when the call fails, the same as when the service reports it is not ready.
  /// </summary>
  public Task<bool> IsServiceReady(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.IsServiceReady(cancellationToken), "check if service is ready");

  public Task StopService(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.StopService(cancellationToken), "stop service");

  public Task SetServiceStartType(bool autoStart, CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.SetServiceStartType(autoStart, cancellationToken), "toggle toggle auto start setting");

  public Task StartUpdate(
    string installerPath,
    string expectedSha512,
    CancellationToken cancellationToken
  ) => WrapAsync(
    () => _rpc.StartUpdate(installerPath, expectedSha512, cancellationToken),
    "start update process"
  );

  public Task WaitUntilReadyForConnect(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.WaitUntilReadyForConnect(cancellationToken), "wait for the service to be ready to connect");

  public Task<bool> Connect(
    ConnectionRequest<VpnCredentials> request,
    CancellationToken cancellationToken
  ) => WrapAsync(() => _rpc.Connect(request, cancellationToken), "connect VPN session");

  public Task<bool> DetectOtherVpn(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.DetectOtherVpn(cancellationToken), "check for other VPN connections");

  public Task Pause(TimeSpan duration, CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.Pause(duration, cancellationToken), "pause VPN connection");

  public Task<bool> Resume(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.Resume(cancellationToken), "resume paused VPN connection");

  public Task Disconnect(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.Disconnect(cancellationToken), "disconnect");

  public Task TearDownTunnel(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.TearDownTunnel(cancellationToken), "tear the tunnel down");

  /// <summary>
  /// Returns the enum's zero value on failure.
  /// </summary>
  public Task<VpnConnectionState> GetConnectionState(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.GetConnectionState(cancellationToken), "get current connection");

  /// <summary>
  /// Returns null both on failure and when the service reports no time.
  /// </summary>
  public Task<DateTime?> GetLastConnectionTime(CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.GetLastConnectionTime(cancellationToken), "get last connection time");

  public Task SetCrashReportEnabled(bool isOn, CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.SetCrashReportEnabled(isOn, cancellationToken), "toggle send crash report setting");

  public Task SetKillSwitchEnabled(bool isEnabled, CancellationToken cancellationToken) =>
    WrapAsync(() => _rpc.SetKillSwitchEnabled(isEnabled, cancellationToken), "toggle internet kill switch");

  public Task SetSplitTunnelingEnabled(bool isEnabled, CancellationToken cancellationToken) =>
    WrapAsync(
      () => _rpc.SetSplitTunnelingEnabled(isEnabled, cancellationToken),
      "split tunnel"
    );

  public Task SetSplitTunnelingApps(
    ImmutableArray<string> appPaths,
    CancellationToken cancellationToken
  ) => WrapAsync(() => _rpc.SetSplitTunnelingApps(appPaths, cancellationToken), "split tunnel apps");

  public Task SetSplitTunnelingIps(
    ImmutableArray<string> ips,
    CancellationToken cancellationToken
  ) => WrapAsync(() => _rpc.SetSplitTunnelingIps(ips, cancellationToken), "split tunnel apps");

  private async Task WrapAsync(Func<Task> work, string friendlyActionName)
  {
    try
    {
      // Cancellation exceptions are caught here as well, so a cancelled call completes normally
      // and is logged like any other failure.
      await work().ConfigureAwait(false);
    }
    catch (Exception e)
    {
      // Logging runs before the callback. If the callback throws, that exception is not caught and
      // faults the returned task.
      _exceptionHandler.HandleExceptionWithLogging(e, friendlyActionName);
      _onException?.Invoke(e);
    }
  }

  private async Task<TResult> WrapAsync<TResult>(
    Func<Task<TResult>> work,
    string friendlyActionName
  )
  {
    try
    {
      return await work().ConfigureAwait(false);
    }
    catch (Exception e)
    {
      _exceptionHandler.HandleExceptionWithLogging(e, friendlyActionName);
      _onException?.Invoke(e);
      // The null-forgiving default gives null for reference results, even where the return type is
      // not nullable.
      return default!;
    }
  }
}
