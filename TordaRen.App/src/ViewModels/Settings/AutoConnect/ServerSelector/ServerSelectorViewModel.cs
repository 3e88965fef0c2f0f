/*
 * Builds the auto-connect server picker. It groups public servers by country, offers country and
 * city lists filtered by a search term, and writes the chosen target (fastest server, a country or
 * a city) to app settings. Servers load after startup and again on each VpnServersChangedMessage.
 * Each load rebuilds the groups, invalidates the cached filtered lists and restores the selection
 * saved in settings. The filtered lists are built lazily and cached until the filter or the server
 * list changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using TordaRen.App.Core.Map;
using TordaRen.App.Helpers;
using TordaRen.Common.Enums;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Settings.AutoConnect.ServerSelector;

public sealed partial class ServerSelectorViewModel : ObservableObject, IAfterStartup, IRecipient<VpnServersChangedMessage>
{
	private readonly IVpnServerProvider _vpnServerProvider;
	private readonly IAppSettings _appSettings;

	/// <summary>
	/// A null cache means stale. The matching getter rebuilds it from AllServers on its next read.
	/// </summary>
	private IReadOnlyList<ServerCountryGroupItem>? _filteredCountries;
	private IReadOnlyList<ServerCountryGroupItem>? _filteredCities;

	public ServerSelectorViewModel(IVpnServerProvider vpnServerProvider, IAppSettings appSettings)
	{
		_vpnServerProvider = vpnServerProvider;
		_appSettings = appSettings;
		AllServers = [];
		_searchFilter = string.Empty;
	}

	public IReadOnlyList<ServerCountryGroupItem> AllServers { get; private set; }

	/// <summary>
	/// The generated OnSearchFilterChanged clears both caches, so readers reacting to these
	/// notifications get lists built from the new term.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(FilteredCountries))]
	[NotifyPropertyChangedFor(nameof(FilteredCities))]
	private string _searchFilter;

	public IReadOnlyList<ServerCountryGroupItem> FilteredCountries
	{
		get => _filteredCountries ??= [..AllServers.Where(FilterCountry)];
		[param: AllowNull]
		private set => _filteredCountries = value;
	}

	public IReadOnlyList<ServerCountryGroupItem> FilteredCities
	{
		// Each matching city is wrapped in its own one-city group, and the country name is not
		// consulted. For example, a country with three cities, two of which match, yields two
		// items, each with Cities.Count equal to 1.
		get => _filteredCities ??=
		[
			..AllServers.SelectMany(s => s.Cities
			                              .Where(FilterCity)
			                              .Select(c => new ServerCountryGroupItem(c.Country, c.CountryCode, [c])))
		];
		[param: AllowNull]
		private set => _filteredCities = value;
	}

	[ObservablePropertyAttribute]
	public partial ServerCountryGroupItem? SelectedGroup { get; set; }

	[ObservablePropertyAttribute]
	public partial ConnectionCountry? SelectedCity { get; set; }

	public Task OnAfterStartup()
	{
		LoadServers();

		return Task.CompletedTask;
	}

	public void Receive(VpnServersChangedMessage message)
	{
		LoadServers();
	}

	private void LoadServers()
	{
		// GroupBy keeps the order in which keys first appear, so groups follow the provider's
		// location sort. The key pairs name with code, so one code under two names gives two
		// groups.
		var withCountry = _vpnServerProvider.SortedByLocationPublicServers;

		AllServers =
		[
			..withCountry
			  .GroupBy(s => new
			  {
				  s.ConnectionCountry.Country,
				  s.ConnectionCountry.CountryCode
			  })
			  .Select(g => new ServerCountryGroupItem(g.Key.Country, g.Key.CountryCode, [
				..g.Select(s => s.ConnectionCountry)
			  ])),
		];

		// AllServers has a plain private setter, so its change is raised by hand. The caches are
		// nulled before notifying so that the view re-reads fresh filtered lists.
		this.OnPropertyChanged(nameof(AllServers));
		this.FilteredCountries = null!;
		this.OnPropertyChanged(nameof(FilteredCountries));
		this.FilteredCities = null!;
		this.OnPropertyChanged(nameof(FilteredCities));

		// Each load creates new group instances, so the saved identifier is mapped again onto the
		// rebuilt list.
		RestoreSelection();
	}

	[RelayCommand]
	private void SelectFastestServer()
	{
		// The stored identifier is left in settings, but RestoreSelection ignores it while the
		// type is ToFastestServer.
		SelectedGroup = null;
		SelectedCity = null;
		_appSettings.AutoConnectConnectionType = AutoConnectConnectionType.ToFastestServer;
	}

	[RelayCommand]
	private void SelectCountry(ServerCountryGroupItem group)
	{
		SelectedGroup = group;
		// A country pick highlights its first city but saves only the country code.
		SelectedCity = group.Cities[0];
		_appSettings.AutoConnectConnectionType = AutoConnectConnectionType.ToCountry;
		_appSettings.CustomAutoConnectIdentifier = group.CountryCode;
	}

	[RelayCommand]
	private void SelectCity(ConnectionCountry city)
	{
		// This is null when no loaded group has the city's country code.
		SelectedGroup = AllServers.FirstOrDefault(g =>
			g.CountryCode == city.CountryCode);
		SelectedCity = city;
		_appSettings.AutoConnectConnectionType = AutoConnectConnectionType.ToCity;
		_appSettings.CustomAutoConnectIdentifier = city.CityCode;
	}

	partial void OnSearchFilterChanged(string value)
	{
		this.FilteredCountries = null!;
		this.FilteredCities = null!;
	}

	private bool FilterCountry(ServerCountryGroupItem group)
	{
		// An empty or whitespace-only filter matches everything.
		if (string.IsNullOrWhiteSpace(SearchFilter))
		{
			return true;
		}

		var term = this.SearchFilter.AsSpan().Trim();

		// A country matches by abbreviation, by its localized name or by the server-supplied name.
		return CountryAbbreviations.Matches(group.CountryName, term) ||
		       SearchText.ContainsNormalized(LocationNames.LocalizedCountry(group.CountryCode).AsSpan(), term) ||
		       SearchText.ContainsNormalized(group.CountryName.AsSpan(), term);
	}

	private bool FilterCity(ConnectionCountry city)
	{
		if (string.IsNullOrWhiteSpace(SearchFilter))
		{
			return true;
		}

		var term = this.SearchFilter.AsSpan().Trim();
		var translatedCity = LocationNames.LocalizedCity(city.CityCode);
		// A city matches by its localized name or by the server-supplied name.
		return SearchText.ContainsNormalized(translatedCity.AsSpan(), term) ||
		       SearchText.ContainsNormalized(city.City.AsSpan(), term);
	}

	/// <summary>
	/// Restore saved selection from the stored country code or city code.
	/// </summary>
	private void RestoreSelection()
	{
		var identifier = _appSettings.CustomAutoConnectIdentifier;

		// The selection properties are left untouched here, as they are for any type other than
		// the two cases below.
		if (_appSettings.AutoConnectConnectionType == AutoConnectConnectionType.ToFastestServer ||
		    string.IsNullOrEmpty(identifier))
		{
			return;
		}

		switch (_appSettings.AutoConnectConnectionType)
		{
			case AutoConnectConnectionType.ToCountry:
				// If no group has the code, SelectedGroup becomes null while SelectedCity keeps
				// its earlier value.
				SelectedGroup = AllServers.FirstOrDefault(g =>
					g.CountryCode == identifier);
				if (SelectedGroup is not null)
				{
					SelectedCity = SelectedGroup.Cities[0];
				}

				break;

			case AutoConnectConnectionType.ToCity:
				// Groups are scanned in list order and the first city with the code wins. If none
				// match, both selections stay as they were.
				foreach (var group in AllServers)
				{
					var city = group.Cities.FirstOrDefault(c =>
						c.CityCode == identifier);
					if (city is not null)
					{
						SelectedGroup = group;
						SelectedCity = city;
						break;
					}
				}

				break;
		}
	}
}
