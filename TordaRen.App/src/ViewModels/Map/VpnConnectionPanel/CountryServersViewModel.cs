using System.ComponentModel;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel;

/// <summary>
/// A country and its cities in a server list. Its status is that of the city the connection is
/// for, so the country row shows it too; it follows its cities until disposed.
/// </summary>
public sealed class CountryServersViewModel : ObservableObject, IDisposable
{
    public required string Country { get; init; }

    public required string CountryCode { get; init; }

    public required IReadOnlyList<VpnServerViewModel> Servers
    {
        get;
        init
        {
            field = value;
            foreach (var server in field)
                server.PropertyChanged += OnServerPropertyChanged;
        }
    }

    public VpnConnectionStatus ConnectionStatus =>
        Servers.Select(s => s.ConnectionStatus).FirstOrDefault(s => s != VpnConnectionStatus.Disconnected);

    public bool IsPaused => ConnectionStatus is VpnConnectionStatus.Paused or VpnConnectionStatus.VpnPaused;

    private void OnServerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VpnServerViewModel.ConnectionStatus))
            return;

        OnPropertyChanged(nameof(ConnectionStatus));
        OnPropertyChanged(nameof(IsPaused));
    }

    public void Dispose()
    {
        foreach (var server in Servers)
            server.PropertyChanged -= OnServerPropertyChanged;
    }
}
