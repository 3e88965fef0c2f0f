/*
 * Base for modal window view models, with generated commands for the primary, secondary and
 * modal-closed actions; Close raises CloseRequested so a listener can close the window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Base;

public abstract partial class ModalWindowViewModelBase : ObservableObject, IQueueableViewModel
{
    public event EventHandler? CloseRequested;

    protected void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    protected abstract Task OnPrimaryAction();

    [RelayCommand]
    protected virtual Task OnSecondaryAction() => Task.CompletedTask;

    [RelayCommand]
    protected virtual Task OnModalClosed() => Task.CompletedTask;
}
