using TordaRen.Contract.Entities.Authentication;

namespace TordaRen.Core.Interfaces.Authentication;

/// <summary>
/// Stores the signed-in user's token; only setting it is asynchronous.
/// </summary>
public interface IUserAuthInfoStorage
{
    Token GetAuthToken();
    Task SetAuthTokenAsync(Token token);
    void DropAuthToken();
}
