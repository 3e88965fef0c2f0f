/*
 * Refreshes the current token asynchronously when needed, with optional cancellation.
 */
namespace TordaRen.Core.Interfaces.Token;

public interface ITokenService
{
    Task RefreshCurrentTokenIfNecessaryAsync(CancellationToken cancellationToken = default);
}
