/*
 * WPF window whose constructor loads its XAML-defined content.
 */
using System.Windows;
using TordaRen.UI.Shared.Windows;

namespace TordaRen.UpdateStub;

public partial class MainWindow : AppWindow
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
