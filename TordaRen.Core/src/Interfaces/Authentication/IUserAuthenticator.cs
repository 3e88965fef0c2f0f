/*
 * Authenticates with an exchange token, logs out, and reports the authenticated state.
 */
namespace TordaRen.Core.Interfaces.Authentication;

public interface IUserAuthenticator
{
    bool IsAuthenticated { get; }
    Task AuthenticateAsync(string exchangeToken);
    Task LogOutAsync();
}
