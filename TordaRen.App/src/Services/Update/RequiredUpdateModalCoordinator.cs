/*
 * At most one deferred initializer is held at a time. Show clears it, and the view model's
 * Deferred event stores the same initializer back. A later trigger can then reopen the modal with
 * identical setup. ShowDeferred takes the stored initializer out before reopening, so each
 * deferral yields at most one reshow.
 */
using TordaRen.App.Services.Modals;
using TordaRen.App.ViewModels.Update;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Update;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Update;

/// <summary>
///     Coordinates the required-update modal: shows it on startup when a required update is pending.
///     When the user defers the modal, it is shown again once the VPN connection becomes idle or a
///     required update is ready.
/// </summary>
public sealed class RequiredUpdateModalCoordinator(
    IModalService modalService,
    IUpdateManagementService updateManagementService,
    ILogger<RequiredUpdateModalCoordinator> logger)
    : IAfterStartup,
        IRecipient<VpnConnectionChangedMessage>,
        IRecipient<UpdateStateChangedMessage>
{
    /// <summary>
    /// Non-null only between a user deferral and the next show; IsDeferralPending reports exactly
    /// this.
    /// </summary>
    private Action<AppUpdateDialogViewModel>? _deferredInitializer;

    public bool IsDeferralPending => _deferredInitializer is not null;

    public Task Show(Action<AppUpdateDialogViewModel> initializer)
    {
        // Cleared first so that a deferral from an earlier showing cannot make ShowDeferred open a
        // second window while this one is up.
        _deferredInitializer = null;

        return modalService.ShowModalWindow<AppUpdateDialogViewModel>(vm =>
        {
            initializer(vm);
            // The handler captures the initializer passed to this call, so deferring hands that
            // same setup to ShowDeferred.
            vm.Deferred += () => _deferredInitializer = initializer;
        });
    }

    public async Task OnAfterStartup()
    {
        if (updateManagementService.PendingRequiredUpdateInfo is not { } requiredUpdateInfo)
        {
            return;
        }

        await Show(vm => vm.Initialize(requiredUpdateInfo));
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        // Only a status of Disconnected counts as the connection becoming idle; every other status
        // is ignored.
        if (message.Status != VpnConnectionStatus.Disconnected)
        {
            return;
        }

        ShowDeferred();
    }

    public void Receive(UpdateStateChangedMessage message)
    {
        // Reopens only for a required update that is ready to install; null messages and optional
        // updates are ignored.
        if (message is not null &&
            message.IsUpdateRequired &&
            message.Status == UpdateStatus.ReadyToInstall)
        {
            ShowDeferred();
        }
    }

    private void ShowDeferred()
    {
        if (_deferredInitializer is not { } initializer)
        {
            return;
        }

        // Cleared before Show so that a second trigger arriving meanwhile finds nothing to reopen.
        _deferredInitializer = null;

        // Not awaited, because Receive is synchronous; failures are handed to SafeIgnore along
        // with the logger.
        Show(initializer).SafeIgnore(logger);
    }
}
