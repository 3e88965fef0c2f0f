/*
 * Updates the user state asynchronously, and forceRefresh is false when omitted.
 */
namespace TordaRen.Core.Interfaces.State;

public interface IUserStateService
{
    Task UpdateStateAsync(bool forceRefresh = false);
}
