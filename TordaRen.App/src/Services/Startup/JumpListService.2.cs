/*
 * Rebuilds the application's Windows jump list whenever the VPN service status or login state
 * changes, and once more before shutdown. Each entry point updates one cached flag and then calls
 * ConfigureJumpList, which builds a fresh list from both flags on the UI dispatcher and applies
 * it. Each task's argument string is one of the three that StartupCommandHandler.ParseCommand
 * recognises.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;
using TordaRen.App.Properties;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.Services.Startup;

public sealed class JumpListService : IBeforeShutdown,
    IRecipient<ServiceRunningStatusMessage>,
    IRecipient<UserAuthStateChangedMessage>
{
    private readonly IAppSettings appSettings;

    private bool isServiceRunning;
    private bool isLoggedIn;

    public JumpListService(IAppSettings appSettings)
    {
        this.appSettings = appSettings;
    }

    /// <summary>
    /// Expression-bodied getters, so each access creates a new JumpTask and every rebuilt list gets
    /// its own instances.
    /// </summary>
    private static JumpTask SmartConnectJumpTask => new()
    {
        Title = Resources.smart_connection,
        Arguments = "--SmartConnect"
    };

    private static JumpTask SubscriptionJumpTask => new()
    {
        Title = Resources.subscription,
        Arguments = "--ShowSubscription"
    };

    private static JumpTask ShowSettingsJumpTask => new()
    {
        Title = Resources.settings,
        Arguments = "--ShowSettings"
    };

    public Task OnBeforeShutdown()
    {
        // At shutdown the live service status is replaced by the background-processes setting, so
        // the list left behind offers Smart Connect only if that setting allows it.
        isServiceRunning = appSettings.AllowBackgroundProcesses;
        ConfigureJumpList();
        return Task.CompletedTask;
    }

    public void Receive(ServiceRunningStatusMessage message)
    {
        isServiceRunning = message.IsServiceReady;
        ConfigureJumpList();
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        isLoggedIn = message.IsLoggedIn;
        ConfigureJumpList();
    }

    private void ConfigureJumpList()
    {
        // Returns without touching the jump list when there is no current WPF Application.
        if (Application.Current is not { } app)
            return;

        // Invoke blocks the calling thread, which may be a messaging thread, until the list has
        // been built and applied on the UI thread.
        app.Dispatcher.Invoke(() =>
        {
            var jumpList = new JumpList();

            // Logged in with the service running gives Smart Connect, Settings, Subscription;
            // logged out gives only Subscription.
            if (isLoggedIn)
            {
                if (isServiceRunning)
                    jumpList.JumpItems.Add(SmartConnectJumpTask);

                jumpList.JumpItems.Add(ShowSettingsJumpTask);
            }

            jumpList.JumpItems.Add(SubscriptionJumpTask);

            JumpList.SetJumpList(app, jumpList);
            jumpList.Apply();
        });
    }
}
