/*
 * Host that shows or hides a given overlay view model instance.
 */
using TordaRen.App.ViewModels.Base;

namespace TordaRen.App.ViewModels;

public interface IOverlayHost
{
    void ShowOverlay(OverlayViewModelBase overlay);

    void HideOverlay(OverlayViewModelBase overlay);
}
