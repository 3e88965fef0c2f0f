/*
 * Declares a single asynchronous check for auto-connecting.
 */
namespace TordaRen.Core.Interfaces;

public interface IAutoConnect
{
    Task CheckForAutoConnect();
}
