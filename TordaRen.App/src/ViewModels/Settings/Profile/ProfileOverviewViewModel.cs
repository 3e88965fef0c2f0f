/*
 * Backs the profile overview in settings by exposing login state, email, subscription, trial, MFA
 * and weekly session time as bindable properties that messenger messages and the volatile state
 * holder keep current. When the view activates while logged in, or a login message arrives while
 * it is active, it refreshes user state and then reloads the weekly session statistic. While
 * logged in it also listens for Windows locale changes and reloads that statistic. Commands open
 * the pricing, help center and MFA pages, logging any failure, or navigate to the contact-us
 * screen with a chosen sub-screen.
 */
using System;
using System.Threading.Tasks;
using TordaRen.App.Messages.ContactUs;
using TordaRen.App.Services;
using TordaRen.App.Services.Statistic;
using TordaRen.App.ViewModels.Base;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Entities.User;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.State;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TordaRen.App.ViewModels.Settings.Profile;

public sealed partial class ProfileOverviewViewModel : LifecycleViewModelBase, IRecipient<UserAuthStateChangedMessage>,
                                                       IRecipient<SubscriptionStatusChangedMessage>,
                                                       IRecipient<MfaStatusChangedMessage>,
                                                       IRecipient<LanguageChangedMessage>
{
    private readonly IMessenger _messenger;
    private readonly INavigationService _navigationService;
    private readonly IIdentityUrlResolver _identityUrlResolver;
    private readonly INavigableUrls _navigableUrls;
    private readonly IUserStateService _userStateService;
    private readonly IVolatileStateHolder _volatileStateHolder;
    private readonly IUserStatisticService _userStatisticService;
    private readonly ILogger<ProfileOverviewViewModel> _logger;

    [ObservableProperty]
    public partial bool IsLoggedIn { get; private set; }

    [ObservableProperty]
    public partial string UserEmail { get; private set; }

    [ObservableProperty]
    public partial bool HasActiveSubscription { get; private set; }

    /// <summary>
    /// Read live from the state holder rather than stored, so bindings only see a new value when a
    /// handler raises change notification for it explicitly.
    /// </summary>
    public DateTime SubscriptionExpiredTime => _volatileStateHolder.SubscriptionExpiredTime;

    /// <summary>
    /// DateTime.MinValue means no expiry date and yields empty text; any other value uses the
    /// localization culture with an abbreviated month, an unpadded day and a four-digit year.
    /// </summary>
    public string SubscriptionExpiredTimeText => SubscriptionExpiredTime != DateTime.MinValue
                                                ? SubscriptionExpiredTime.ToString("MMM d, yyyy",
                                                                                   WPFLocalizeExtension.Engine.LocalizeDictionary.CurrentCulture)
                                                : string.Empty;

    [ObservableProperty]
    public partial bool IsTrialPeriod { get; private set; }

    [ObservableProperty]
    public partial TimeSpan? LastWeekSessionTime { get; private set; }

    [ObservableProperty]
    public partial bool IsMFAEnabled { get; private set; }

    public ProfileOverviewViewModel(IMessenger messenger, INavigationService navigationService,
                                    IIdentityUrlResolver identityUrlResolver, INavigableUrls navigableUrls,
                                    IUserStateService userStateService, IVolatileStateHolder volatileStateHolder,
                                    IUserStatisticService userStatisticService, ILogger<ProfileOverviewViewModel> logger)
    {
        _messenger = messenger;
        _navigationService = navigationService;
        _identityUrlResolver = identityUrlResolver;
        _navigableUrls = navigableUrls;
        _userStateService = userStateService;
        _volatileStateHolder = volatileStateHolder;
        _userStatisticService = userStatisticService;
        _logger = logger;

        // Starts empty so bindings never see null before the first state holder read.
        UserEmail = string.Empty;
    }

    protected override void OnActivated()
    {
        SetEmailFromStateHolder();

        // IsLoggedIn starts false and is only set by auth messages, so activating before any login
        // message skips the refresh and locale subscription.
        if (IsLoggedIn)
        {
            // Started without awaiting so activation returns at once.
            RefreshStateAsync().SafeIgnore(_logger);
            SubscribeToLocaleChanges();
        }
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        SetEmailFromStateHolder();
        IsLoggedIn = message.IsLoggedIn;

        if (IsLoggedIn)
        {
            // An inactive view skips the refresh here, because OnActivated performs it when the
            // view is shown again.
            if (IsActive)
            {
                RefreshStateAsync().SafeIgnore(_logger);
            }

            // Subscribes even when inactive; the helper detaches first, so repeated login messages
            // never attach the handler twice.
            SubscribeToLocaleChanges();
        }
        else
        {
            UnsubscribeFromLocaleChanges();
        }
    }

    private void SetEmailFromStateHolder() => UserEmail = _volatileStateHolder.Email;

    private async Task RefreshStateAsync()
    {
        // Runs strictly before the statistic load, and an exception here stops that load from
        // running.
        await _userStateService.UpdateStateAsync(true);
        await InitializeCurrentWeekSession();
    }


    public void Receive(MfaStatusChangedMessage message) => IsMFAEnabled = message.IsEnabled;

    /// <summary>
    /// Raising change for these two makes bindings reformat the date text and session time in the
    /// new language without new data.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        OnPropertyChanged(nameof(SubscriptionExpiredTimeText));
        OnPropertyChanged(nameof(LastWeekSessionTime));
    }

    public void Receive(SubscriptionStatusChangedMessage message)
    {
        HasActiveSubscription = message.HasSubscription;
        // Trial is true only for the Trial status, independent of HasSubscription.
        IsTrialPeriod         = message.Status == SubscriptionStatus.Trial;

        // Both the raw date and its text are re-notified because the state holder may now hold a
        // different expiry.
        OnPropertyChanged(nameof(SubscriptionExpiredTime));
        OnPropertyChanged(nameof(SubscriptionExpiredTimeText));
    }

    [RelayCommand]
    private async Task OpenPricingUrl()
    {
        try
        {
            await _identityUrlResolver.ResolvePricing();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve pricing URL");
        }
    }

    [RelayCommand]
    private void OpenHelpCenterUrl()
    {
        try
        {
            // A null HelpCenter makes this a silent no-op.
            _navigableUrls.HelpCenter?.Open();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open help center URL");
        }
    }

    [RelayCommand]
    private async Task OpenMfaUrl()
    {
        try
        {
            await _identityUrlResolver.ResolveTwoFactorAuthentication();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve TFA URL");
        }
    }

    [RelayCommand]
    private void NavigateToContactUs()
    {
        // Both contact-us commands go to the same screen and differ only in the sub-screen carried
        // by the message, which also asks for history to be reset.
        _navigationService.NavigateTo(GeneralScreens.ContactUs);
        _messenger.Send(new ContactUsNavigationMessage(ContactUsScreen.ReportProblem, resetHistory: true));
    }

    [RelayCommand]
    private void NavigateToDeleteAccount()
    {
        _navigationService.NavigateTo(GeneralScreens.ContactUs);
        _messenger.Send(new ContactUsNavigationMessage(ContactUsScreen.AccountDeletion, resetHistory: true));
    }

    private async Task InitializeCurrentWeekSession()
    {
        try
        {
            // Any failure, including from the statistic service, is swallowed, leaving
            // LastWeekSessionTime at its previous value, initially null.
            var userStatistic = await _userStatisticService.GetUserStatistic();
            LastWeekSessionTime = userStatistic.LastWeekSessionTime;
        }
        catch
        {
        }
    }

    private void SubscribeToLocaleChanges()
    {
        UnsubscribeFromLocaleChanges();
        // SystemEvents is static, so this subscription keeps the view model referenced until the
        // logout branch detaches it.
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    /// <summary>
    /// Removing a handler that was never attached does nothing, which lets this run
    /// unconditionally.
    /// </summary>
    private void UnsubscribeFromLocaleChanges() => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Other preference categories are ignored; only a locale change can alter how the session
        // statistic is reported.
        if (e.Category == UserPreferenceCategory.Locale)
        {
            InitializeCurrentWeekSession().SafeIgnore(_logger);
        }
    }
}
