/*
 * Immutable message pairing a server's city code with its new favorite flag for subscribers.
 */
namespace TordaRen.Contract.Messages;

public sealed class VpnServerFavoriteStatusChangedMessage
{
    public VpnServerFavoriteStatusChangedMessage(string cityCode, bool isFavorite)
    {
        CityCode = cityCode;
        IsFavorite = isFavorite;
    }

    public string CityCode { get; }
    public bool IsFavorite { get; }
}
