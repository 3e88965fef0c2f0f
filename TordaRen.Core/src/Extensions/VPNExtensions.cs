using TordaRen.Contract.Entities.Server;

namespace TordaRen.Core.Extensions;

public static class VPNExtensions
{
    /// <summary>
    /// Builds the connection name from the server's country and city code, for example Country "DE"
    /// and CityCode "BER" give "TordaRenVPN_DE_BER". A null server gives "TordaRenVPN__", because
    /// both interpolated parts become empty.
    /// </summary>
    public static string CreateVPNName(this VpnServer vpnServerDto)
    {
        return $"TordaRenVPN_{vpnServerDto?.ConnectionCountry.Country}_{vpnServerDto?.ConnectionCountry.CityCode}";
    }
}
