using System.Collections.ObjectModel;
using TordaRen.App.Core.Map;
using TordaRen.App.ViewModels.Map.VpnConnectionPanel.Favorites;
using TordaRen.App.ViewModels.Map.VpnConnectionPanel.Recents;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel;

/// <summary>
/// The server list beside the map: every public city grouped by country in geographic order,
/// filtered by the search text, with the favourites and the recent connections. A country, a city
/// or the best server (smart connect) is connected through IVpnConnectionManager.
/// </summary>
public sealed partial class VpnConnectionPanelViewModel(
    IVpnServerProvider vpnServerProvider,
    IVpnConnectionManager vpnConnectionManager,
    IFavoriteServersService favoriteServersService,
    FavoritesViewModel favorites,
    RecentsViewModel recents)
    : ObservableObject, IAfterInit,
        IRecipient<VpnServersChangedMessage>,
        IRecipient<VpnConnectionChangedMessage>,
        IRecipient<VpnServerFavoriteStatusChangedMessage>
{
    private List<CountryServersViewModel> _countries = [];
    private string? _currentCityCode;
    private VpnConnectionStatus _currentStatus;

    public FavoritesViewModel Favorites { get; } = favorites;

    public RecentsViewModel Recents { get; } = recents;

    public ObservableCollection<CountryServersViewModel> Countries { get; } = [];

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    public Task OnAfterInit()
    {
        UiThreadDispatcher.Post(LoadServers);
        return Task.CompletedTask;
    }

    public void Receive(VpnServersChangedMessage message) => UiThreadDispatcher.Post(LoadServers);

    public void Receive(VpnConnectionChangedMessage message)
    {
        UiThreadDispatcher.Post(() =>
        {
            _currentCityCode = message.ConnectionCountry?.CityCode;
            _currentStatus = message.Status;
            foreach (var server in _countries.SelectMany(c => c.Servers))
                server.ConnectionStatus = StatusOf(server);
        });
    }

    public void Receive(VpnServerFavoriteStatusChangedMessage message)
    {
        UiThreadDispatcher.Post(() =>
        {
            foreach (var server in _countries.SelectMany(c => c.Servers).Where(s => s.IsSameCity(message.CityCode)))
                server.IsFavorite = message.IsFavorite;
        });
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    [RelayCommand]
    private Task SmartConnect() => vpnConnectionManager.Connect(new ConnectParameters.Smart());

    [RelayCommand]
    private Task ConnectCountry(CountryServersViewModel country) =>
        vpnConnectionManager.Connect(new ConnectParameters.Country(country.CountryCode));

    [RelayCommand]
    private Task ConnectCity(VpnServerViewModel server) =>
        vpnConnectionManager.Connect(new ConnectParameters.City(server.Server.CityCode));

    [RelayCommand]
    private void ToggleFavorite(VpnServerViewModel server) =>
        favoriteServersService.ToggleServerFavoriteStatus(server.Server.CityCode);

    private void LoadServers()
    {
        foreach (var country in _countries)
            country.Dispose();

        // Cities keep the provider's geographic order, and countries the order of their first city.
        _countries = vpnServerProvider.SortedByLocationPublicServers
            .GroupBy(s => s.ConnectionCountry.CountryCode)
            .Select(group => new CountryServersViewModel
            {
                Country = group.First().ConnectionCountry.Country,
                CountryCode = group.Key,
                Servers = group.Select(server =>
                {
                    var viewModel = new VpnServerViewModel(server) { IsFavorite = favoriteServersService.IsServerFavorite(server.CityCode) };
                    viewModel.ConnectionStatus = StatusOf(viewModel);
                    return viewModel;
                }).ToList(),
            })
            .ToList();

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        Countries.Clear();
        foreach (var country in _countries.Where(Matches))
            Countries.Add(country);
    }

    /// <summary>
    /// A country matches by its name, code or localized name, or when one of its cities does.
    /// </summary>
    private bool Matches(CountryServersViewModel country)
    {
        var filter = SearchText.Trim();
        return Helpers.SearchText.ContainsNormalized(country.Country, filter)
               || Helpers.SearchText.ContainsNormalized(country.CountryCode, filter)
               || Helpers.SearchText.ContainsNormalized(LocationNames.LocalizedCountry(country.CountryCode), filter)
               || country.Servers.Any(s => Helpers.SearchText.ContainsNormalized(s.ConnectionCountry.City, filter)
                                           || Helpers.SearchText.ContainsNormalized(LocationNames.LocalizedCity(s.Server.CityCode), filter));
    }

    private VpnConnectionStatus StatusOf(VpnServerViewModel server) =>
        server.IsSameCity(_currentCityCode) ? _currentStatus : VpnConnectionStatus.Disconnected;
}
