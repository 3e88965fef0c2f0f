/*
 * Sets up localization lookups for the app selection view and closes the view when its bound modal
 * view model raises a close request.
 */
using System.Windows;
using TordaRen.App.ViewModels.Base;
using TordaRen.UI.Shared.Windows;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Providers;
using static System.Reflection.Assembly;

namespace TordaRen.App.Views.Settings.SplitTunnel;

public partial class AppSelectionView
{
    public AppSelectionView()
    {
        // Both defaults are set before InitializeComponent so the localized markup it loads
        // resolves against this assembly's Resources dictionary.
        ResxLocalizationProvider.SetDefaultAssembly(this, GetExecutingAssembly().GetName().Name);
        ResxLocalizationProvider.SetDefaultDictionary(this, "Resources");
        InitializeComponent();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old model stops a replaced view model from still closing this view.
        if (e.OldValue is ModalWindowViewModelBase old)
            old.CloseRequested -= HandleCloseRequest;
        if (e.NewValue is ModalWindowViewModelBase current)
            current.CloseRequested += HandleCloseRequest;
    }

    /// <summary>
    /// Invoke runs Close on the view's dispatcher thread, whichever thread raised the request.
    /// </summary>
    private void HandleCloseRequest(object? sender, EventArgs eventArgs) => Dispatcher.Invoke(Close);
}
