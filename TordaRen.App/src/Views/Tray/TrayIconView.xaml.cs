/*
 * Tray icon that closes its popup whenever a ShowShellMessage is sent through the default
 * weak-reference messenger.
 */
using System.Windows.Controls.Primitives;
using TordaRen.Contract.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Hardcodet.Wpf.TaskbarNotification;

namespace TordaRen.App.Views.Tray;

public partial class TrayIconView : TaskbarIcon
{
    public TrayIconView()
    {
        InitializeComponent();

        WeakReferenceMessenger.Default.Register<ShowShellMessage>(this, (_, _) =>
        {
            // The close is queued on this icon's dispatcher so the popup's IsOpen is set on the UI
            // thread.
            Dispatcher.BeginInvoke(() => TrayPopupResolved?.IsOpen = false);
        });
    }
}
