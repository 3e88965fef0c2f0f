using TordaRen.App.ViewModels.Base;

namespace TordaRen.App.Services.Modals;

/// <summary>
/// Shows error boxes, modal windows and overlays asynchronously.
/// </summary>
public interface IModalService
{
    /// <summary>
    /// A null title leaves the choice of caption to the implementation.
    /// </summary>
    Task ShowErrorBox(string text, string? title = null);

    /// <summary>
    ///     Displays a modal window associated with the specified view model type.
    /// </summary>
    /// <typeparam name="TPopupViewModel">The type of the view model for the popup being shown. Must derive from <see cref="ModalWindowViewModelBase"/>.</typeparam>
    /// <param name="initializer">An optional delegate used to configure the view model instance before presenting the window.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    Task ShowModalWindow<TPopupViewModel>
        (Action<TPopupViewModel>? initializer = null) where TPopupViewModel : ModalWindowViewModelBase;

    /// <summary>
    ///     Displays an overlay for the specified view model type.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model. Must be derived from <see cref="OverlayViewModelBase"/>.</typeparam>
    /// <param name="initializer">An optional delegate used to configure the view model before the overlay is displayed.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    Task ShowOverlay<TViewModel>(Action<TViewModel>? initializer = null) where TViewModel : OverlayViewModelBase;
}
