/*
 * Picks the country row template by server count: exactly one server gets the single-server
 * template, and any other count, zero included, gets the multiple-server one.
 */
using TordaRen.App.ViewModels.Map.VpnConnectionPanel;
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.App.DataTemplateSelectors;

public sealed class VpnConnectionCountryTemplateSelector : DataTemplateSelector
{
    public required DataTemplate SingleServerCountry { get; init; }
    public required DataTemplate MultipleServerCountry { get; init; }

    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
    {
        // Items of any other type get no template.
        if (item is not CountryServersViewModel countryServers)
        {
            return null;
        }

        return countryServers.Servers.Count == 1 ? SingleServerCountry : MultipleServerCountry;
    }
}
