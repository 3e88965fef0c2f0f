/*
 * Tray popup content that clips its grid to rounded corners and closes the owning tray icon's
 * popup when the quit row is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Hardcodet.Wpf.TaskbarNotification;

namespace TordaRen.App.Views.Tray;

public partial class TrayPopupView : UserControl
{
    /// <summary>
    /// Radius applied to both X and Y of the clip.
    /// </summary>
    private const int CornerRadius = 12;

    public TrayPopupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The clip is a fixed rectangle, so it must be rebuilt whenever the grid's actual size
    /// changes; for a 300 by 200 grid it covers 0,0 to 300,200 with 12-unit corners.
    /// </summary>
    private void UpdateClip()
    {
        ContentGrid.Clip = new RectangleGeometry(new Rect(0, 0, ContentGrid.ActualWidth, ContentGrid.ActualHeight), CornerRadius, CornerRadius);
    }

    private void ContentGrid_Loaded(object sender, RoutedEventArgs e) => UpdateClip();

    private void ContentGrid_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateClip();

    private void QuitRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Returns null when this control is not hosted by a tray icon, in which case nothing is
        // closed.
        var trayIcon = TaskbarIcon.GetParentTaskbarIcon(this);
        if (trayIcon?.TrayPopupResolved is not null)
            trayIcon.TrayPopupResolved.IsOpen = false;
    }
}
