using System.Windows;
using TordaRen.App.ViewModels.Base;

namespace TordaRen.App.Controls.Windows;

/// <summary>
/// A window that IModalService shows for a ModalWindowViewModelBase: styled by the resource its
/// subclass names (a plain modal window's by default), closed when its view model asks, and telling the view model once it has closed.
/// </summary>
public abstract class ModalWindowBase : Window
{
    protected ModalWindowBase()
    {
        SetResourceReference(StyleProperty, StyleResourceKey);
        DataContextChanged += OnDataContextChanged;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// The key of the window's style in the application resources.
    /// </summary>
    protected virtual string StyleResourceKey => "ModalWindowStyle";

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ModalWindowViewModelBase oldViewModel)
            oldViewModel.CloseRequested -= OnCloseRequested;
        if (e.NewValue is ModalWindowViewModelBase newViewModel)
            newViewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Dispatcher.Invoke(Close);

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (DataContext is ModalWindowViewModelBase viewModel)
        {
            viewModel.CloseRequested -= OnCloseRequested;
            viewModel.ModalClosedCommand.Execute(null);
        }
    }
}
