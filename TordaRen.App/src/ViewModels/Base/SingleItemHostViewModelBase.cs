using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Base;

public abstract partial class SingleItemHostViewModelBase : LifecycleViewModelBase
{
    [ObservableProperty]
    public partial ObservableObject? Item { get; private set; }

    protected override void OnActivated() => (Item as ILifecycle)?.Activate();

    protected override void OnDeactivated() => (Item as ILifecycle)?.Deactivate();

    protected void SetItem(ObservableObject item)
    {
        if (Item == item)
            return;

        // The new item is activated before the previous one is deactivated, but only while the
        // host's own IsActive is true.
        var previous = Item;
        Item = item;

        if (IsActive)
            (Item as ILifecycle)?.Activate();
        (previous as ILifecycle)?.Deactivate();
    }
}
