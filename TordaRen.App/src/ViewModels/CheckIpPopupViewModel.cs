/*
 * Backs a popup that shows the country and data center of the current connection and lets the user
 * open IP check pages. Initialize stores these two values once, before the popup is used. The
 * primary action saves the "do not show" checkbox back into the settings as its inverse and then
 * closes the popup. Each of the two commands opens a provider page and sends a report about the
 * current IP and data center at the same time. A failure in either one is logged and not passed on
 * to the caller.
 */
using TordaRen.App.ViewModels.Base;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Request.Report;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.Network;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace TordaRen.App.ViewModels;

public sealed partial class CheckIpPopupViewModel : ModalWindowViewModelBase
{
    private readonly INavigableUrls _navigabaleUrls;
    private readonly IAppSettings _appSettings;
    private readonly IWebApiService _webApiService;
    private readonly IClientIpService _clientIpService;
    private readonly ILogger<CheckIpPopupViewModel> _logger;

    [ObservableProperty]
    public partial bool DoNotShowConnectionPopup { get; set; }

    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial ConnectionCountry CountryConnected { get; private set; }

    private string? _dataCenter;

    public CheckIpPopupViewModel(
        INavigableUrls navigabaleUrls,
        IAppSettings appSettings,
        IWebApiService webApiService,
        IClientIpService clientIpService,
        ILogger<CheckIpPopupViewModel> logger)
    {
        _navigabaleUrls = navigabaleUrls;
        _appSettings = appSettings;
        _webApiService = webApiService;
        _clientIpService = clientIpService;
        _logger = logger;
        // The checkbox holds the inverse of the setting: ShowConnectionPopup true starts the box
        // unchecked.
        DoNotShowConnectionPopup = !_appSettings.ShowConnectionPopup;
    }

    public static string IpLocationLogo { get; } = "pack://application:,,,/Resources/Images/CheckIp/IpLocationLogo.png";

    protected override Task OnPrimaryAction()
    {
        // Writes the inverse back, so a checked box saves ShowConnectionPopup as false.
        _appSettings.ShowConnectionPopup = !DoNotShowConnectionPopup;

        Close();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Meant to be called once per popup instance, with the connection details it will display.
    /// </summary>
    public void Initialize(ConnectionCountry country, string dataCenter)
    {
        // If either field is already set, the call is refused, so a second Initialize throws and
        // does not overwrite the first values.
        if (CountryConnected is not null || _dataCenter is not null)
            throw new InvalidOperationException("Can't set values. Already initialized");

        CountryConnected = country;
        _dataCenter = dataCenter;
    }

    [RelayCommand]
    private async Task OpenIpLocation()
        => await OpenBrowserWithCheckIpUrl(_webApiService.SendIpLocationReport, _navigabaleUrls.IpLocation);

    [RelayCommand]
    private async Task OpenCloudflareRadar()
        => await OpenBrowserWithCheckIpUrl(_webApiService.SendCloudflareReport, _navigabaleUrls.CloudflareRadar);

    private async Task OpenBrowserWithCheckIpUrl(Func<CheckIpRequest, CancellationToken, Task> endpoint, INavigatableUrl providerUrl)
    {
        // A missing IP becomes an empty string, so the request and the log line never get null.
        var ip = _clientIpService.CurrentIp ?? string.Empty;

        try
        {
            var request = new CheckIpRequest
            {
                CurrentGateway = _dataCenter ?? string.Empty,
                CurrentIp = ip
            };

            // Task.Run starts opening the page on the thread pool, so it runs while the report
            // request is still in flight. A null providerUrl makes this a no-op.
            var openPageTask = Task.Run(() => providerUrl?.Open());
            var reportTask = endpoint(request, CancellationToken.None);

            // Waits for both tasks. If either one faults, the await rethrows, the catch below logs
            // it and the command still completes normally.
            await Task.WhenAll(openPageTask, reportTask);
        }
        catch (Exception ex)
        {
            // Exceptions stop here, so a failed report or browser launch never reaches the command
            // or the UI.
            _logger.LogError(ex, "Failed to check ip or report event to endpoint. Ip: {IP}, DC: {DC}, provider: {Provider}", ip, _dataCenter, providerUrl);
        }
    }
}
