using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text;
using TordaRen.App.Properties;
using TordaRen.App.Helpers;
using TordaRen.App.ViewModels.Base;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TordaRen.App.Core.Map;
using TordaRen.App.Messages.ContactUs;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Extensions;
using TordaRen.Contract.Request.Enums;
using TordaRen.Contract.Request.Report;
using TordaRen.Contract.Response;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Logger;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.State;
using TordaRen.Contract.Enums;
using StringComparer = System.StringComparer;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

/// <summary>ViewModel for the report form screen. Sends a bug report to the API.</summary>
public sealed partial class ContactUsReportingFormViewModel : ValidatableLifecycleViewModelBase, IRecipient<UserAuthStateChangedMessage>
{
    private readonly IMessenger _messenger;
    private readonly ILogFileService _logFileService;
    private readonly IWebApiService _webApiService;
    private readonly IVolatileStateHolder _volatileStateHolder;
    private readonly ILogger<ContactUsReportingFormViewModel> _logger;
    private readonly IUserFeedbackReporter _userFeedbackReporter;
    /// <summary>
    /// Sent in place of an address when no user email is held, so the report request always carries
    /// a non-empty Email.
    /// </summary>
    private const string AnonymousFeedbackEmailPlaceholder = "anonymous@anonymous.com";
    private const int MinProblemLength = 5;
    private IReadOnlyList<CountryAvailabilityDto> _allCountries = [];

    public ContactUsReportingFormViewModel(IMessenger messenger, ILogFileService logFileService,
        IWebApiService webApiService, IVolatileStateHolder volatileStateHolder,
        ILogger<ContactUsReportingFormViewModel> logger, IUserFeedbackReporter userFeedbackReporter)
    {
        _messenger = messenger;
        _logFileService = logFileService;
        _webApiService = webApiService;
        _volatileStateHolder = volatileStateHolder;
        _logger = logger;
        _userFeedbackReporter = userFeedbackReporter;
    }

    /// <summary>
    /// The search text used to filter countries in the country selector.
    /// Changing this triggers an update of <see cref="FilteredCountries"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredCountries))]
    private string _searchFilter = string.Empty;

    /// <summary>
    /// Gets the countries shown in the CountrySelector, filtered through
    /// <see cref="SearchFilter"/> via <see cref="CountryAbbreviations"/>.
    /// </summary>
    public IReadOnlyList<CountryAvailabilityDto> FilteredCountries
    {
        // Lazily rebuilt: setting the backing field to null (on filter change or after countries
        // load) makes the next read recompute the filtered list once.
        get => field ??= [.. _allCountries.Where(MatchesFilter)];
        private set;
    } = null!;

    /// <summary>
    /// The country selected by the user in the CountrySelector.
    /// Changing this updates <see cref="Location"/> with the country's name.
    /// </summary>
    [ObservableProperty]
    private CountryAvailabilityDto? _selectedCountry;

    /// <summary>The type of problem selected by the user.</summary>
    [ObservableProperty]
    private IssueType _issueType;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [MinLength(MinProblemLength, ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = nameof(Resources.add_more_details))]
    private string _problem = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _error = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string? _location;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _internetProvider = string.Empty;

    [ObservableProperty]
    private bool _sendAppLogs = true;

    /// <summary>Whether all required fields of the report are filled in.</summary>
    private bool CanSubmit =>
        !string.IsNullOrWhiteSpace(Problem) &&
        !string.IsNullOrWhiteSpace(Error) &&
        !string.IsNullOrWhiteSpace(Location) &&
        !string.IsNullOrWhiteSpace(InternetProvider);

    protected override void OnActivated()
    {
        ClearState();
        // Not awaited; activation returns immediately and the list appears when FilteredCountries
        // is raised. Load failures are logged inside, so the task never faults.
        LoadCountriesAsync();
    }

    private async Task LoadCountriesAsync()
    {
        // Countries are loaded once and reused on later activations.
        if (_allCountries.Count > 0)
            return;

        try
        {
            var countriesResponse = await _webApiService.GetAvailableCountries();
            // Only countries with CanRegistration are offered, sorted by name with invariant
            // culture so order does not depend on the user's locale.
            _allCountries = [.. countriesResponse
                .Where(c => c.CanRegistration)
                .OrderBy(c => c.Name, StringComparer.InvariantCulture)];
            // Dropping the cache alone is not enough here because _allCountries is not an
            // observable property; the explicit notification makes the view re-read the list.
            FilteredCountries = null!;
            OnPropertyChanged(nameof(FilteredCountries));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while loading available countries for the reporting form.");
        }
    }

    /// <summary>
    /// Whether a country matches the current <see cref="SearchFilter"/>.
    /// Empty filter matches everything; otherwise delegated to
    /// <see cref="CountryAbbreviations.Matches"/> which handles both codes and names,
    /// plus normalized substring matching for the localized and the plain country name.
    /// </summary>
    private bool MatchesFilter(CountryAvailabilityDto country)
    {
        if (string.IsNullOrWhiteSpace(SearchFilter))
            return true;

        // The filter is trimmed, so " de " matches the same as "de"; a whitespace-only filter was
        // already treated as empty above.
        var filter = SearchFilter.AsSpan().Trim();
        return CountryAbbreviations.Matches(country.Name, filter) ||
               SearchText.ContainsNormalized(LocationNames.LocalizedCountry(country.CountryCode), filter) ||
               SearchText.ContainsNormalized(country.Name, filter);
    }

    partial void OnSearchFilterChanged(string value) => FilteredCountries = null!;

    /// <summary>
    /// Clearing the selection also clears Location, which in turn disables Submit through
    /// CanSubmit.
    /// </summary>
    partial void OnSelectedCountryChanged(CountryAvailabilityDto? value) => Location = value?.Name;

    /// <summary>
    /// Each field revalidates on change so its error clears or appears while typing, not only on
    /// submit.
    /// </summary>
    partial void OnProblemChanged(string value) => RevalidateProperty(value, nameof(Problem));
    partial void OnErrorChanged(string value) => RevalidateProperty(value, nameof(Error));
    partial void OnLocationChanged(string? value) => RevalidateProperty(value, nameof(Location));
    partial void OnInternetProviderChanged(string value) => RevalidateProperty(value, nameof(InternetProvider));

    public void Receive(UserAuthStateChangedMessage message)
    {
        // Logging out wipes the form so a half-written report is not kept for the next user.
        if (!message.IsLoggedIn)
            ClearState();
    }

    /// <summary>Sends the bug report to the API and navigates back to contact us home on success.</summary>
    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task Submit()
    {
        ValidateAll();
        // Captured before awaiting so the request uses the value that passed validation even if
        // Location changes meanwhile.
        var location = Location;
        if (HasErrors || location == null)
            return;

        try
        {
            var logFileCopy = SendAppLogs
                ? await _logFileService.GetTodayLogsCopy()
                : null;

            // A null copy is fine in a using statement; when present, the copy is disposed only
            // after the request has been sent.
            using (logFileCopy)
            {
                var request = new BugReportRequest
                {
                    Email = string.IsNullOrEmpty(_volatileStateHolder.Email) 
                        ? AnonymousFeedbackEmailPlaceholder 
                        : _volatileStateHolder.Email,
                    Type = IssueType.GetProblemTypeString(),
                    Message = Problem,
                    ErrorMessage = Error,
                    Country = location,
                    InternetProvider = InternetProvider,
                    LogFile = logFileCopy != null
                        ? new AttachedTextFileInfo("logFile", "logFile.txt", logFileCopy)
                        : null
                };

                await _webApiService.SendBugReport(request);
            }

            // Only reached after the API call succeeds, so a failed send is neither reported to
            // Sentry nor clears the form. The raw email (possibly empty) is passed here, not the
            // placeholder.
            _userFeedbackReporter.Capture(
                FeedbackType.BugReport,
                _volatileStateHolder.Email,
                BuildSentryBugReportMessage());

            // Cleared before navigating so returning to this screen shows an empty form;
            // OnActivated clears it again anyway.
            ClearState();

            _messenger.SendOnBackgroundThread(new ContactUsNavigationMessage(ContactUsScreen.BugReportThanks));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while submitting the reporting form.");
        }
    }

    private string BuildSentryBugReportMessage()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Type: {IssueType}");
        sb.AppendLine($"Problem: {Problem}");
        AppendIfSet(sb, "Error", Error);
        AppendIfSet(sb, "Location", Location);
        AppendIfSet(sb, "ISP", InternetProvider);
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Appends a labeled line to the report message. Blank (null/whitespace) values are skipped.
    /// </summary>
    internal static void AppendIfSet(StringBuilder sb, string tag, string? line)
    {
        if (!string.IsNullOrWhiteSpace(line))
            sb.AppendLine($"{tag}: {line}");
    }

    private void ClearState()
    {
        ResetValidation();
        // Field resets are posted to the UI thread because ClearState is also reached from message
        // handlers and after awaits, which may run off it. Validation is reset first,
        // synchronously, so errors do not linger until the post runs.
        UiThreadDispatcher.Post(() =>
        {
            Problem = string.Empty;
            Error = string.Empty;
            Location = null;
            SelectedCountry = null;
            SearchFilter = string.Empty;
            InternetProvider = string.Empty;
            SendAppLogs = true;
            // The first issue type is the default after every clear.
            IssueType = IssueType.CanNotConnect;
            // Runs after the fields are emptied, since emptying Problem triggers revalidation that
            // would otherwise leave a MinLength error on the blank form.
            ClearErrors();
        });
    }
}
