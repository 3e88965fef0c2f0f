/*
 * Declares an asynchronous callback to run after a token refresh.
 */
namespace TordaRen.Core.Interfaces;

public interface ITokenUpdatedAware
{
    Task OnTokeRefreshedAsync();
}
