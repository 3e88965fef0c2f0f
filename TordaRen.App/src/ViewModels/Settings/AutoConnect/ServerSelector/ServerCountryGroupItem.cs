/*
 * Groups the connection locations of one country for the server picker. It exposes the country's
 * name and code, shortcuts for the single-city case, and a pluralised city count that is refreshed
 * whenever the localization dictionary reports a change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TordaRen.Contract.Entities.Server;
using TordaRen.UI.Shared.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using WPFLocalizeExtension.Engine;

namespace TordaRen.App.ViewModels.Settings.AutoConnect.ServerSelector;

public sealed class ServerCountryGroupItem : ObservableObject
{
	public IReadOnlyList<ConnectionCountry> Cities { get; }

	public string CountryName { get; }
	public string CountryCode { get; }

	/// <summary>
	/// Both single-city shortcuts read the first entry, so Cities must hold at least one location.
	/// </summary>
	public string SingleCityName => this.Cities[0].City;
	public string SingleCityCode => this.Cities[0].CityCode;
	public bool   HasMultipleCities => this.Cities.Count > 1;

	/// <summary>
	/// The plural form is picked from Cities.Count. It is re-announced from the constructor's
	/// handler so that bound text follows a language switch.
	/// </summary>
	public string CitiesCountText =>
		TordaRen.App.Properties.Resources.cities.LocalizedPlural((object)this.Cities.Count,
			"Resources.cities");

	public ServerCountryGroupItem(string countryName, string countryCode, IReadOnlyList<ConnectionCountry> cities)
	{
		this.Cities = cities;
		this.CountryName = countryName;
		this.CountryCode = countryCode;

		// The handler is held weakly, so items do not stay reachable from the localization
		// singleton once the server list is rebuilt.
		PropertyChangedEventManager.AddHandler(LocalizeDictionary.Instance, (_, _) =>
			this.OnPropertyChanged(nameof(CitiesCountText)), string.Empty);
	}
}
