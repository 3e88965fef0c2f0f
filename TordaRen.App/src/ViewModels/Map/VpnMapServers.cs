using System.Windows;
using TordaRen.App.Core.Map.Parsing;
using TordaRen.Contract.Entities.Server;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Map;

public static class VpnMapServers
{
    public static VpnMapServerViewModel ToMapServerViewModel(VpnServer server, IMessenger messenger)
        => new(server, ToMapOffset(server.Coordinates), messenger);

    /// <summary>
    /// The point on the map for a latitude and longitude: the map is an equirectangular projection
    /// of the whole world, longitude -180..180 left to right and latitude 90..-90 top to bottom.
    /// </summary>
    public static Point ToMapOffset(Coordinates coordinates)
        => new((coordinates.Lon + 180) / 360 * SvgMapResource.MapSize.Width,
            (90 - coordinates.Lat) / 180 * SvgMapResource.MapSize.Height);
}
