using TordaRen.Common.Concurrency;
using TordaRen.Contract.Entities.User;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.State;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Subscription;

/// <summary>
/// The alert above the server list: the subscription has expired, or ends within a few days and
/// won't renew itself. An expiring alert can be skipped for the rest of the day.
/// </summary>
public sealed partial class SubscriptionNotificationAlertViewModel(
    IAppSettings appSettings,
    IVolatileStateHolder volatileStateHolder,
    IIdentityUrlResolver identityUrlResolver)
    : ObservableObject, IRecipient<SubscriptionStatusChangedMessage>
{
    private static readonly TimeSpan ExpiringWithin = TimeSpan.FromDays(3);

    [ObservableProperty]
    public partial bool IsExpired { get; private set; }

    [ObservableProperty]
    public partial bool IsExpiring { get; private set; }

    public DateTime ExpiresAt => volatileStateHolder.SubscriptionExpiredTime;

    private static int Today => DateOnly.FromDateTime(DateTime.Today).DayNumber;

    public void Receive(SubscriptionStatusChangedMessage message) => UiThreadDispatcher.Post(() =>
    {
        IsExpired = message.Status == SubscriptionStatus.Expired;
        IsExpiring = message.HasSubscription
                     && !message.IsRecurring
                     && volatileStateHolder.SubscriptionExpiredTime - DateTime.Now <= ExpiringWithin
                     && appSettings.SubscriptionExpiringAlertSkippedForDay != Today;
        OnPropertyChanged(nameof(ExpiresAt));
    });

    [RelayCommand]
    private Task Renew() => identityUrlResolver.ResolvePricing();

    [RelayCommand]
    private void SkipForToday()
    {
        appSettings.SubscriptionExpiringAlertSkippedForDay = Today;
        IsExpiring = false;
    }
}
