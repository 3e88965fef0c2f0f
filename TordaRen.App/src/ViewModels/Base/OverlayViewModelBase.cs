/*
 * Shows a view model as an overlay: Show waits until Close sets a result, then hides the overlay
 * and calls OnClosed, even when the wait throws.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Base;

public abstract class OverlayViewModelBase(IOverlayHost overlayHost) : ObservableObject, IQueueableViewModel
{
    private TaskCompletionSource<bool>? _closeSource;

    public async Task Show()
    {
        _closeSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnOpening();
        overlayHost.ShowOverlay(this);

        try
        {
            await _closeSource.Task;
        }
        finally
        {
            overlayHost.HideOverlay(this);
            OnClosed();
        }
    }

    /// <summary>
    /// Does nothing before Show has been called, and later calls after the first are ignored.
    /// </summary>
    protected void Close(bool result = true) => _closeSource?.TrySetResult(result);

    protected virtual void OnOpening() { }

    protected virtual void OnClosed() { }
}
