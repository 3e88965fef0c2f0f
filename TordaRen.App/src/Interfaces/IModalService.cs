/*
 * Contract for showing an error box, a modal window or an overlay. The generic methods take an
 * optional initializer action typed to the requested view model.
 */
using TordaRen.App.ViewModels.Base;

namespace TordaRen.App.Interfaces
{
    public interface IModalService
    {
        Task ShowErrorBox(string text, string? title = null);
        Task ShowModalWindow<TPopupViewModel>(Action<TPopupViewModel>? initializer = null) where TPopupViewModel : ModalWindowViewModelBase;
        Task ShowOverlay<TViewModel>(Action<TViewModel>? initializer = null) where TViewModel : OverlayViewModelBase;
    }
}
