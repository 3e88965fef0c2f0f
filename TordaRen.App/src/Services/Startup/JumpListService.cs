/*
 * Keeps the Windows taskbar jump list in line with login and service state. Each auth or
 * service-status message updates one flag and posts ApplyJumpList to the UI thread. ApplyJumpList
 * then rebuilds the whole list from both flags. Before shutdown, the service flag is taken from
 * the background-process setting instead of the last message. The list left behind therefore
 * reflects whether the service is expected to keep running.
 */
using System.Windows;
using System.Windows.Shell;

using TordaRen.App.Properties;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Infrastructure.Constants;
using TordaRen.Lifecycle.Events;

using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.Services.Startup;

public sealed class JumpListService
    : IBeforeShutdown,
        IRecipient<ServiceRunningStatusMessage>,
        IRecipient<UserAuthStateChangedMessage>
{
    private static readonly string UrlScheme = "TordaRen".ToLowerInvariant();

    private readonly IAppSettings _appSettings;

    private bool _isServiceRunning;
    private bool _isLoggedIn;

    public JumpListService(IAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// Each of these properties builds a new JumpTask on every access, so every rebuild adds fresh
    /// instances.
    /// </summary>
    private static JumpTask SmartConnectJumpTask => new()
    {
        Title = Resources.smart_connection,
        Arguments = $"{UrlScheme}://{StartupCommand.Connect}",
    };

    private static JumpTask SubscriptionJumpTask => new()
    {
        Title = Resources.subscription,
        Arguments = $"{UrlScheme}://{StartupCommand.ShowSubscription}",
    };

    private static JumpTask ShowSettingsJumpTask => new()
    {
        Title = Resources.settings,
        Arguments = $"{UrlScheme}://{StartupCommand.ShowSettings}",
    };

    public Task OnBeforeShutdown()
    {
        _isServiceRunning = _appSettings.AllowBackgroundProcesses;
        // Invoke is synchronous, unlike Post, so the list is applied before shutdown continues.
        // The call is skipped when there is no current Application.
        Application.Current?.Dispatcher.Invoke(ApplyJumpList);

        return Task.CompletedTask;
    }

    public void Receive(ServiceRunningStatusMessage message)
    {
        // Only the flag changes here; the list itself is rebuilt later on the UI thread.
        _isServiceRunning = message.IsServiceReady;
        UiThreadDispatcher.Post(ApplyJumpList);
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        _isLoggedIn = message.IsLoggedIn;
        UiThreadDispatcher.Post(ApplyJumpList);
    }

    private void ApplyJumpList()
    {
        if (Application.Current is not { } application)
        {
            return;
        }

        // Logged in with the service running: smart connection, settings, subscription. Logged in
        // without the service: settings, subscription. Logged out: subscription only.
        var jumpList = new JumpList();
        if (_isLoggedIn)
        {
            if (_isServiceRunning)
            {
                jumpList.JumpItems.Add(SmartConnectJumpTask);
            }

            jumpList.JumpItems.Add(ShowSettingsJumpTask);
        }

        jumpList.JumpItems.Add(SubscriptionJumpTask);
        // The list is attached to the application before Apply so that it is the one Windows
        // shows.
        JumpList.SetJumpList(application, jumpList);
        jumpList.Apply();
    }
}
