/*
 * Represents a target that can be opened through one parameterless call.
 */
namespace TordaRen.Core.Interfaces;

public interface INavigatableUrl
{
    void Open();
}
