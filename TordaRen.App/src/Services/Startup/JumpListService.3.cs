using System.Windows;
using System.Windows.Shell;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.Services.Startup;

/// <summary>
/// Service that is responsible for populating native app icon Windows jump list. Jump list is an app dropdown menu that shows up on right click.
/// Jump list gets recreated on app shutdown using <see cref="IAppSettings.AllowBackgroundProcesses"/>, because jump list is supposed to work even later.
/// Jump list is then re-configured on login/logout or when <see cref="ServiceRunningStatusMessage"/> message is received. Since these are not async events
/// process may get interrupted by app shut down and jump list may become out of sync with app state.
/// </summary>
public sealed class JumpListService : IBeforeShutdown, IRecipient<ServiceRunningStatusMessage>, IRecipient<UserAuthStateChangedMessage>
{
    private readonly IAppSettings _appSettings;

    private bool _isServiceRunning;
    private bool _isLoggedIn;

    /// <summary>
    /// A new JumpTask is built on every read, so each rebuilt list gets fresh items with the
    /// current resource titles.
    /// </summary>
    private static JumpTask SmartConnectJumpTask => new()
    {
        Title = Properties.Resources.VpnConnection_SmartConnect,
        Arguments = "--SmartConnect",
    };

    private static JumpTask SubscriptionJumpTask => new()
    {
        Title = Properties.Resources.Profile_Overview_Subscription,
        Arguments = "--ShowSubscription",
    };

    private static JumpTask ShowSettingsJumpTask => new()
    {
        Title = Properties.Resources.Settings_Navigation_Title,
        Arguments = "--ShowSettings",
    };

    public JumpListService(IAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    // Rebuild the jump list before shutdown
    public Task OnBeforeShutdown()
    {
        // At shutdown the list reflects whether background processes may keep running, not the
        // last reported status, because the list stays usable after the app exits.
        _isServiceRunning = _appSettings.AllowBackgroundProcesses;
        ConfigureJumpList();
        return Task.CompletedTask;
    }

    // Rebuild the jump list when service running status changes
    public void Receive(ServiceRunningStatusMessage message)
    {
        _isServiceRunning = message.Status is ServiceStatus.Running;
        ConfigureJumpList();
    }

    // Rebuild the jump list when user logs in/out
    public void Receive(UserAuthStateChangedMessage message)
    {
        _isLoggedIn = message.IsLoggedIn;
        ConfigureJumpList();
    }

    private void ConfigureJumpList()
    {
        // Runs on the UI thread because the jump list is attached to the Application object;
        // Invoke blocks the caller until the list is applied.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The list is rebuilt from scratch each time, so items never accumulate or go stale.
            var jumpList = new JumpList();

            // Logged out users only get the subscription entry; smart connect additionally needs
            // the service running.
            if (_isLoggedIn)
            {
                if (_isServiceRunning)
                {
                    jumpList.JumpItems.Add(SmartConnectJumpTask);
                }

                jumpList.JumpItems.Add(ShowSettingsJumpTask);
            }

            jumpList.JumpItems.Add(SubscriptionJumpTask);

            JumpList.SetJumpList(Application.Current, jumpList);
            jumpList.Apply();
        });
    }
}
