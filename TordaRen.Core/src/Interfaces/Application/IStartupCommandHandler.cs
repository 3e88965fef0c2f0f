/*
 * Handles a single string argument asynchronously, returning a Task.
 */
namespace TordaRen.Core.Interfaces.Application;

public interface IStartupCommandHandler
{
    Task HandleAsync(string argument);
}
