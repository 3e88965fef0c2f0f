/*
 * Contract for a host that shows and hides a given overlay view model instance.
 */
using TordaRen.App.ViewModels.Base;

namespace TordaRen.App.Interfaces
{
    public interface IOverlayHost
    {
        void ShowOverlay(OverlayViewModelBase overlay);
        void HideOverlay(OverlayViewModelBase overlay);
    }
}
