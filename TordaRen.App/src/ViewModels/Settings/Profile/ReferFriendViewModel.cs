/*
 * Shows the user's referral link and lets them copy it or open the referral program page.
 * ReferralLink is filled from ReferralLinkUpdatedMessage. CopyLink puts the link on the WPF
 * clipboard and sets ReferLinkCopied, and a one-shot timer clears the flag two seconds later.
 * While IsActive is true, a logged-out UserAuthStateChangedMessage navigates to the map screen.
 */
using TordaRen.App.Services;
using TordaRen.App.ViewModels.Base;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Lifecycle.Attributes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using WpfClipboard = System.Windows.Clipboard;

namespace TordaRen.App.ViewModels.Settings.Profile;

[LifecycleScope]
public sealed partial class ReferFriendViewModel : LifecycleViewModelBase,
    IRecipient<ReferralLinkUpdatedMessage>,
    IRecipient<UserAuthStateChangedMessage>
{
    private readonly INavigationService _navigationService;
    private readonly INavigableUrls _navigableUrls;
    private readonly ILogger<ReferFriendViewModel> _logger;

    [ObservableProperty]
    public partial string ReferralLink { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial bool ReferLinkCopied { get; private set; }

    /// <summary>
    /// This is a 2000 ms timer with AutoReset false, so Elapsed fires once per Start and clears the
    /// copied flag a single time.
    /// </summary>
    private readonly System.Timers.Timer _copyFeedbackTimer = new(2000) { AutoReset = false };

    public ReferFriendViewModel(
        INavigationService navigationService,
        INavigableUrls navigableUrls,
        ILogger<ReferFriendViewModel> logger)
    {
        _navigationService = navigationService;
        _navigableUrls = navigableUrls;
        _logger = logger;
        // System.Timers.Timer raises Elapsed on a thread-pool thread, so this setter runs off the
        // UI thread.
        _copyFeedbackTimer.Elapsed += (_, _) => ReferLinkCopied = false;
    }

    public void Receive(ReferralLinkUpdatedMessage message)
    {
        ReferralLink = message.Link;
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        if (IsActive && !message.IsLoggedIn)
        {
            _navigationService.NavigateTo(GeneralScreens.Map);
        }
    }

    [RelayCommand]
    private void CopyLink()
    {
        try
        {
            WpfClipboard.SetText(ReferralLink);
            // The flag is set only after SetText returns, so a throwing clipboard leaves both the
            // flag and the timer unchanged.
            ReferLinkCopied = true;
            // Stop followed by Start restarts the countdown. Copying twice within two seconds
            // keeps the flag true until two seconds after the last copy.
            _copyFeedbackTimer.Stop();
            _copyFeedbackTimer.Start();
        }
        catch
        {
            // Clipboard may be locked, don't crash the UI.
        }
    }

    [RelayCommand]
    private void NavigateToReferProgram()
    {
        try
        {
            // When ReferProgram is null, nothing opens and nothing is logged.
            _navigableUrls.ReferProgram?.Open();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open refer program URL");
        }
    }
}
