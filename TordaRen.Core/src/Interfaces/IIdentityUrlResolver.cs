/*
 * Login and registration resolve synchronously, while two-factor authentication and pricing
 * resolve asynchronously with optional cancellation.
 */
namespace TordaRen.Core.Interfaces;

public interface IIdentityUrlResolver
{
    void ResolveLogin();
    void ResolveRegister();
    Task ResolveTwoFactorAuthentication(CancellationToken cancellationToken = default);
    Task ResolvePricing(CancellationToken cancellationToken = default);
}
