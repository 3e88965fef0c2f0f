using TordaRen.Contract.Entities.Authentication;

namespace TordaRen.Core.Interfaces.Authentication;

// Inside the namespace, so the entity wins over the sibling namespace TordaRen.Core.Interfaces.Token.
using Token = TordaRen.Contract.Entities.Authentication.Token;

/// <summary>
/// Stores the signed-in user's token; only setting it is asynchronous.
/// </summary>
public interface IUserAuthInfoStorage
{
    Token GetAuthToken();
    Task SetAuthTokenAsync(Token token);
    void DropAuthToken();
}
