/*
 * Declares a conditional token refresh and events for refresh-token update and expiry.
 */
namespace TordaRen.Core.Interfaces;

public interface ITokenService
{
    event EventHandler RefreshTokenExpired;
    event EventHandler RefreshTokenUpdated;

    Task RefreshCurrentTokenIfNecessaryAsync(CancellationToken cancellationToken = default);
}
