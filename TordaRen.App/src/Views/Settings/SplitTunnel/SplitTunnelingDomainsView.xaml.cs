/*
 * Adds code-behind for the domain list. It focuses and selects the text of an inline edit box when
 * it becomes visible. It also plays a highlight animation on an entry whenever the bound view
 * model reports a duplicate.
 */
using System.Windows;
using System.Windows.Controls;
using TordaRen.App.ViewModels.Settings.SplitTunnel;

namespace TordaRen.App.Views.Settings.SplitTunnel;

public partial class SplitTunnelingDomainsView
{
    public SplitTunnelingDomainsView() => InitializeComponent();

    private void OnInlineEditTextBoxVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Reacts only when the box turns visible, so hiding it leaves focus alone.
        if (sender is TextBox { } textBox && e.NewValue is true)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The handler moves with the DataContext, so only the current view model can trigger
        // flashes.
        if (e.OldValue is SplitTunnelingDomainsViewModel oldViewModel)
            oldViewModel.DuplicateEntryFlashRequested -= FlashDuplicateEntry;
        if (e.NewValue is SplitTunnelingDomainsViewModel newViewModel)
            newViewModel.DuplicateEntryFlashRequested += FlashDuplicateEntry;
    }

    private void FlashDuplicateEntry(IpAddressViewModel item)
    {
        // A missing container, for example an item not currently generated, makes the flash
        // silently do nothing.
        if (DomainsList.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter container)
            return;

        container.BringIntoView();

        // The border and the storyboard are looked up by name, and if either is missing no
        // animation runs.
        if (container.ContentTemplate?.FindName("HighlightBorder", container) is Border border &&
            Resources["HighlightFlashStoryboard"] is System.Windows.Media.Animation.Storyboard storyboard)
        {
            storyboard.Begin(border);
        }
    }
}
