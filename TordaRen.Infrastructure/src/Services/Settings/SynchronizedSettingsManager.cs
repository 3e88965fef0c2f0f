/*
 * Changes settings that the background service enforces, pushing each new value over RPC first and
 * writing it to IAppSettings only after the call succeeds. Each kind of setting keeps one
 * cancellation source for its in-flight request: a new call swaps in its own source, cancels the
 * previous one, and in finally clears the field only if it still holds its own.
 * Service-unavailable and cancellation are swallowed, leaving the local value unchanged, while
 * other errors go to the exception handler. On logout the kill switch is turned off.
 */
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Infrastructure.Grpc;
using TordaRen.Rpc.Contracts;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace TordaRen.Infrastructure.Services.Settings;

public sealed class SynchronizedSettingsManager(
    IRpcContractController rpcController,
    IServiceHealthChecker healthChecker,
    ServiceRpcRequestingExceptionHandler exceptionHandler,
    IAppSettings appSettings,
    ILogger<SynchronizedSettingsManager> logger) :
    ISynchronizedSettingsManager,
    IRecipient<UserAuthStateChangedMessage>
{
    private CancellationTokenSource? _crashReportCts;
    private CancellationTokenSource? _killSwitchCts;
    private CancellationTokenSource? _backgroundProcessesCts;
    /// <summary>
    /// Shared by the enabled flag, the app list and the IP list, so any split-tunneling call
    /// cancels whichever of the three is still pending.
    /// </summary>
    private CancellationTokenSource? _splitTunnelingCts;

    public void Receive(UserAuthStateChangedMessage message)
    {
        // Turns the kill switch off after logout only when it is on and the service is ready; the
        // task goes to SafeIgnore with the logger instead of being awaited.
        if (appSettings.KillSwitchEnabled && !message.IsLoggedIn && healthChecker.IsServiceReady)
            SetKillSwitch(false).SafeIgnore(logger); // Fire-and-Forget
    }

    /// <summary>
    /// Toggles the 'Send anonymous crash reports to help fix bugs' setting server-side.
    /// </summary>
    public async Task ToggleSendCrashReportsSetting()
    {
        var currentCts = new CancellationTokenSource();

        try
        {
            // The previous request's source is cancelled after the swap, and that call's finally
            // then finds this source in the field and leaves it in place.
            Interlocked.Exchange(ref _crashReportCts, currentCts)?.Cancel();

            // The target comes from the stored value, which changes only after success: with
            // SendCrashReports true, a second toggle started before the first finishes also
            // targets false and cancels the first.
            var desiredNewValue = !appSettings.SendCrashReports;
            await rpcController.SetCrashReportEnabled(desiredNewValue, currentCts.Token);

            appSettings.SendCrashReports = desiredNewValue;
        }
        catch (ServiceUnavailableException) { /*ignore*/ }
        catch (OperationCanceledException) { /*ignore*/ }
        catch (Exception ex) { exceptionHandler.HandleExceptionWithLogging(ex, "toggle crash reports"); }
        finally
        {
            // Clears the field only if it still holds this call's source, so a newer call's source
            // is left for that call to clean up.
            Interlocked.CompareExchange(ref _crashReportCts, null, currentCts);
            currentCts.Dispose();
        }
    }

    /// <summary>
    /// Attempts to enable or disable the split-tunneling setting server-side.
    /// </summary>
    public async Task TrySetSplitTunnelingEnabled(bool enabled)
    {
        // Nothing is sent when the requested value already matches the stored one.
        if (enabled == appSettings.SplitTunnelingEnabled)
            return;

        var currentCts = new CancellationTokenSource();

        try
        {
            Interlocked.Exchange(ref _splitTunnelingCts, currentCts)?.Cancel();
            await rpcController.SetSplitTunnelingEnabled(enabled, currentCts.Token);
            appSettings.SplitTunnelingEnabled = enabled;
        }
        catch (ServiceUnavailableException) { /*ignore*/ }
        catch (OperationCanceledException) { /*ignore*/ }
        catch (Exception ex) { exceptionHandler.HandleExceptionWithLogging(ex, "toggle split tunneling"); }
        finally
        {
            Interlocked.CompareExchange(ref _splitTunnelingCts, null, currentCts);
            currentCts.Dispose();
        }
    }

    /// <summary>
    /// Attempts to set the current list of split-tunneling apps.
    /// </summary>
    public async Task TrySetSplitTunnelApps(ImmutableArray<string> appPaths)
    {
        var currentCts = new CancellationTokenSource();

        try
        {
            Interlocked.Exchange(ref _splitTunnelingCts, currentCts)?.Cancel();
            await rpcController.SetSplitTunnelingApps(appPaths, currentCts.Token);
            appSettings.SplitTunnelApps = appPaths;
        }
        catch (ServiceUnavailableException) { /*ignore*/ }
        catch (OperationCanceledException) { /*ignore*/ }
        catch (Exception ex) { exceptionHandler.HandleExceptionWithLogging(ex, "set split tunnel apps"); }
        finally
        {
            Interlocked.CompareExchange(ref _splitTunnelingCts, null, currentCts);
            currentCts.Dispose();
        }
    }

    /// <summary>
    /// Attempts to set the current custom list of IPs for split tunneling.
    /// </summary>
    public async Task<bool> TrySetSplitTunnelingIps(ImmutableArray<string> ips)
    {
        // Unlike the other setters it reports the outcome: true on success, false when the service
        // is unavailable or another error was handled.
        var currentCts = new CancellationTokenSource();

        try
        {
            Interlocked.Exchange(ref _splitTunnelingCts, currentCts)?.Cancel();
            await rpcController.SetSplitTunnelingIps(ips, currentCts.Token);
            appSettings.SplitTunnelingIps = ips;
            return true;
        }
        catch (ServiceUnavailableException) { return false; }
        catch (OperationCanceledException) { /*ignore*/ }
        catch (Exception ex) { exceptionHandler.HandleExceptionWithLogging(ex, "set split tunnel IPs"); return false; }
        finally
        {
            Interlocked.CompareExchange(ref _splitTunnelingCts, null, currentCts);
            currentCts.Dispose();
        }

        // Reached only after an OperationCanceledException, for example when a newer
        // split-tunneling call cancelled this one; that case also returns true.
        return true;
    }

    /// <summary>
    /// Toggles the kill-switch setting server-side.
    /// </summary>
    public async Task ToggleKillSwitchSetting()
    {
        // The target is read from the stored value, which SetKillSwitch updates only after the RPC
        // succeeds.
        await SetKillSwitch(!appSettings.KillSwitchEnabled);
    }

    /// <summary>
    /// Attempts to set the 'Allow background processes' setting server-side.
    /// </summary>
    public async Task TrySetToggleAllowBackgroundProcessesSetting(bool allowBackgroundProcesses)
    {
        await SetAllowBackgroundProcesses(allowBackgroundProcesses);
    }

    private async Task SetAllowBackgroundProcesses(bool desiredNewValue)
    {
        var currentCts = new CancellationTokenSource();

        try
        {
            Interlocked.Exchange(ref _backgroundProcessesCts, currentCts)?.Cancel();
            // The allow-background-processes choice is sent as the service start type setting.
            await rpcController.SetServiceStartType(desiredNewValue, currentCts.Token);
            appSettings.AllowBackgroundProcesses = desiredNewValue;
        }
        catch (ServiceUnavailableException) { /*ignore*/ }
        catch (OperationCanceledException) { /*ignore*/ }
        catch (Exception ex) { exceptionHandler.HandleExceptionWithLogging(ex, "toggle background processes"); }
        finally
        {
            Interlocked.CompareExchange(ref _backgroundProcessesCts, null, currentCts);
            currentCts.Dispose();
        }
    }

    /// <summary>
    /// Both the toggle and the logout handler go through here, so a logout-triggered disable
    /// cancels a pending toggle and vice versa.
    /// </summary>
    private async Task SetKillSwitch(bool desiredNewValue)
    {
        var currentCts = new CancellationTokenSource();

        try
        {
            Interlocked.Exchange(ref _killSwitchCts, currentCts)?.Cancel();
            await rpcController.SetKillSwitchEnabled(desiredNewValue, currentCts.Token);
            appSettings.KillSwitchEnabled = desiredNewValue;
        }
        catch (ServiceUnavailableException) { /*ignore*/ }
        catch (OperationCanceledException) { /*ignore*/ }
        catch (Exception ex) { exceptionHandler.HandleExceptionWithLogging(ex, "toggle kill switch"); }
        finally
        {
            Interlocked.CompareExchange(ref _killSwitchCts, null, currentCts);
            currentCts.Dispose();
        }
    }
}
