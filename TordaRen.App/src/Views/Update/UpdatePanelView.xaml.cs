/*
 * Update panel that replays the UpdateStatusBadgePopIn storyboard on UpdateStatusBadge each time
 * its view model reports an UpdateStatus change, following the current data context.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TordaRen.App.Views.Update;

public partial class UpdatePanelView : UserControl
{
    /// <summary>
    /// Data context this view currently listens to; null when the context does not implement
    /// INotifyPropertyChanged.
    /// </summary>
    private INotifyPropertyChanged? _viewModel;

    public UpdatePanelView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Unsubscribing the previous view model first keeps it from still triggering animations on
    /// this view after the context changes.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        _viewModel = e.NewValue as INotifyPropertyChanged;
        if (_viewModel is not null)
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the UpdateStatus property restarts the animation; all other changes are ignored.
        if (e.PropertyName != "UpdateStatus")
            return;

        // Queued on the dispatcher so the storyboard starts on the UI thread even if the event is
        // raised on another thread.
        Dispatcher.BeginInvoke(() =>
        {
            var sb = (Storyboard)FindResource("UpdateStatusBadgePopIn");
            sb.Begin(UpdateStatusBadge);
        });
    }
}
