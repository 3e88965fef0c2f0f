/*
 * Authenticates asynchronously with an exchange token, and logs out.
 */
namespace TordaRen.Core.Interfaces;

public interface IUserAuthenticator
{
    Task AuthenticateAsync(string exchangeToken);

    Task LogOutAsync();
}
