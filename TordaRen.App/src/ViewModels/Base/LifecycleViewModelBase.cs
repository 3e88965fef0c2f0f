/*
 * Tracks whether a view model is active: Activate and Deactivate set IsActive first, then call the
 * matching hook, so overrides see the new value.
 */
namespace TordaRen.App.ViewModels.Base;

public abstract class LifecycleViewModelBase : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, ILifecycle
{
    public bool IsActive { get; private set; }

    protected virtual void OnActivated()
    {
    }

    protected virtual void OnDeactivated()
    {
    }

    public void Activate()
    {
        IsActive = true;
        OnActivated();
    }

    public void Deactivate()
    {
        IsActive = false;
        OnDeactivated();
    }
}
