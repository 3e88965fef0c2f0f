/*
 * Activation contract, with IsActive reporting the current state.
 */
namespace TordaRen.App.ViewModels.Base;

public interface ILifecycle
{
    void Activate();

    void Deactivate();

    bool IsActive { get; }
}
