/*
 * Scrolls the content back to the top whenever ContentHost's Content changes.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace TordaRen.App.Views;

/// <summary>
/// Interaction logic for WorkspacePanelView.xaml
/// </summary>
public partial class WorkspacePanelView : UserControl
{
    public WorkspacePanelView()
    {
        InitializeComponent();

        DependencyPropertyDescriptor.FromProperty(ContentProperty, typeof(Controls.ViewHost))
            .AddValueChanged(ContentHost, (_, _) => ContentScroll.ScrollToTop());
    }
}
