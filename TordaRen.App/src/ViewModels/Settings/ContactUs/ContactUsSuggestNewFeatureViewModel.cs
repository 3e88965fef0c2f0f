/*
 * Collects a feature suggestion, validates it, sends it through the web API, records it with the
 * feedback reporter and then navigates to the thanks screen. IsLoggedIn follows auth state
 * messages; when it is false, or SendAnonymously is set, the API call gets true as its flag and
 * the reporter gets no email. Activation and logout both clear the message and the anonymous
 * choice.
 */
using System.ComponentModel.DataAnnotations;
using TordaRen.App.Properties;
using TordaRen.App.ViewModels.Base;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TordaRen.App.Messages.ContactUs;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Request.Report;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.State;
using TordaRen.Core.Interfaces.Diagnostics;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

/// <summary>ViewModel for the suggest a feature screen. Sends a feature request to the API.</summary>
public sealed partial class ContactUsSuggestNewFeatureViewModel : ValidatableLifecycleViewModelBase, IRecipient<UserAuthStateChangedMessage>
{
    private readonly IMessenger _messenger;
    private readonly IWebApiService _webApiService;
    private readonly IVolatileStateHolder _volatileStateHolder;
    private readonly IUserFeedbackReporter _userFeedbackReporter;
    private readonly ILogger<ContactUsSuggestNewFeatureViewModel> _logger;
    private const int MinMessageLength = 5;
    
    /// <summary>
    /// Text shorter than MinMessageLength (5) fails validation with the add_more_details message,
    /// and every change re-evaluates whether Submit can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [MinLength(MinMessageLength, ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = nameof(Resources.add_more_details))]
    private string _message = string.Empty;
    
    [ObservableProperty]
    public partial bool IsLoggedIn { get; private set; }
    
    [ObservableProperty]
    private bool _sendAnonymously;

    public ContactUsSuggestNewFeatureViewModel(IMessenger messenger, IWebApiService webApiService,
        IVolatileStateHolder volatileStateHolder, IUserFeedbackReporter userFeedbackReporter,
        ILogger<ContactUsSuggestNewFeatureViewModel> logger)
    {
        _messenger = messenger;
        _webApiService = webApiService;
        _volatileStateHolder = volatileStateHolder;
        _userFeedbackReporter = userFeedbackReporter;
        _logger = logger;
    }
    
    /// <summary>
    /// This only rejects blank text, so "abcd" enables Submit, but ValidateAll in Submit then flags
    /// its length and Submit returns early.
    /// </summary>
    private bool CanSubmit => !string.IsNullOrWhiteSpace(Message);

    protected override void OnActivated() => ClearState();
    
    partial void OnMessageChanged(string value) => RevalidateProperty(value, nameof(Message));
    
    public void Receive(UserAuthStateChangedMessage message)
    {
        // IsLoggedIn is set only here, so it stays false until an auth message arrives.
        IsLoggedIn = message.IsLoggedIn;
        if (!message.IsLoggedIn)
            ClearState();
    }
    
    /// <summary>Sends the feature request to the API and navigates to the next contact us screen on success.</summary>
    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task Submit()
    {
        ValidateAll();
        if (HasErrors)
            return;
        
        // The email is taken from state even for anonymous sends; anonymity travels only as the
        // flag passed below.
        var request = new SuggestFeatureRequest
        {
            Email = _volatileStateHolder.Email,
            Message = Message
        };
        
        try
        {
            // The flag is true when logged out or anonymous; logged in with SendAnonymously false
            // gives false, and the reporter then receives the email.
            await _webApiService.SuggestFeature(request, !IsLoggedIn || SendAnonymously);
            _userFeedbackReporter.Capture(
                FeedbackType.FeatureRequest,
                !IsLoggedIn || SendAnonymously ? null : _volatileStateHolder.Email,
                Message);
            // Clearing and navigation run only if SuggestFeature did not throw; on an exception
            // the message is kept so the user can retry.
            ClearState();
            _messenger.SendOnBackgroundThread(new ContactUsNavigationMessage(ContactUsScreen.NewFeatureThanks));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while submitting the feature request.");
        }
    }

    private void ClearState()
    {
        ResetValidation();
        // ResetValidation runs at once, while the field resets are posted to the UI thread;
        // IsLoggedIn is left unchanged.
        UiThreadDispatcher.Post(() =>
        {
            Message = string.Empty;
            SendAnonymously = false;
        });
    }
}
