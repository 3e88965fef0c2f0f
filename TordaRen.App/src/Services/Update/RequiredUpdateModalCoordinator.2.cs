/*
 * Shows the required-update dialog and shows it again later if the user defers it. Show hooks the
 * view model's Deferred event so a deferral stores the initializer in deferredInitializer. A later
 * VPN disconnect, or a required update reaching ReadyToInstall, replays that initializer once
 * through ShowDeferred. After startup the dialog opens at once if the update service already holds
 * pending required-update info.
 */
using System;
using System.Threading.Tasks;
using TordaRen.App.Interfaces;
using TordaRen.App.ViewModels.Update;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Messages;
using TordaRen.Infrastructure.Services.Update;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Update;

public sealed class RequiredUpdateModalCoordinator :
    IAfterStartup,
    IRecipient<VpnConnectionChangedMessage>,
    IRecipient<UpdateStateChangedMessage>
{
    private readonly IModalService modalService;
    private readonly IUpdateManagementService updateManagementService;
    private readonly ILogger<RequiredUpdateModalCoordinator> logger;

    /// <summary>
    /// Non-null only between a deferral and the next Show or replay; IsDeferralPending reports
    /// exactly this.
    /// </summary>
    private Action<AppUpdateDialogViewModel>? deferredInitializer;

    public RequiredUpdateModalCoordinator(
        IModalService modalService,
        IUpdateManagementService updateManagementService,
        ILogger<RequiredUpdateModalCoordinator> logger)
    {
        this.modalService = modalService;
        this.updateManagementService = updateManagementService;
        this.logger = logger;
    }

    public bool IsDeferralPending => deferredInitializer != null;

    public Task Show(Action<AppUpdateDialogViewModel> initializer)
    {
        // Cleared first, so any call to Show cancels an earlier deferral until the new dialog is
        // deferred again.
        deferredInitializer = null;
        return modalService.ShowModalWindow<AppUpdateDialogViewModel>(vm =>
        {
            initializer(vm);
            // Stores the same initializer, so the replayed dialog is set up identically, for
            // example with the same requiredUpdateInfo.
            vm.Deferred += () => deferredInitializer = initializer;
        });
    }

    public async Task OnAfterStartup()
    {
        if (updateManagementService.PendingRequiredUpdateInfo is not { } requiredUpdateInfo)
            return;

        await Show(vm => vm.Initialize(requiredUpdateInfo));
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        // Only a Disconnected status triggers a replay; every other status is ignored.
        if (message.Status is not VpnConnectionStatus.Disconnected)
            return;

        ShowDeferred();
    }

    public void Receive(UpdateStateChangedMessage message)
    {
        if (message is { IsUpdateRequired: true, Status: UpdateStatus.ReadyToInstall })
            ShowDeferred();
    }

    private void ShowDeferred()
    {
        if (deferredInitializer is not { } initializer)
            return;

        // Cleared before replaying, so one deferral produces at most one new dialog.
        deferredInitializer = null;
        // Receive returns void, so the task is passed to SafeIgnore with the logger instead of
        // being awaited.
        Show(initializer).SafeIgnore(logger);
    }
}
