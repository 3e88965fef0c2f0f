/*
 * Adds code-behind behaviour to the issue-reporting form. It collapses the issue type list after a
 * pick and writes a clicked country into the form's view model. It also keeps the location popup
 * right-aligned with its picker and clears the search text when the popup closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TordaRen.App.ViewModels.Settings.ContactUs;

namespace TordaRen.App.Views.Settings.ContactUs;

public partial class ContactUsReportingFormView
{
    /// <summary>
    /// The two offsets cancel out while both are 16, so changing either one shifts the popup.
    /// </summary>
    private const double ShadowMargin = 16d;
    private const double RightInset = 16d;

    public ContactUsReportingFormView() => InitializeComponent();

    private void IssueList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => IssueTypeExpander.IsExpanded = false;

    private void CountryItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Does nothing unless the clicked element holds a country item and the view is bound to
        // the reporting form view model.
        if (sender is FrameworkElement { DataContext: TordaRen.Contract.Response.CountryAvailabilityDto item } &&
            DataContext as ContactUsReportingFormViewModel is { } vm)
        {
            vm.SelectedCountry = item;
            LocationToggle.IsChecked = false;
        }
    }

    /// <summary>
    /// The body is queued on the dispatcher, so it runs after this handler returns and the popup's
    /// content can be measured.
    /// </summary>
    private void LocationPopup_Opened(object sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (sender is Popup popup && popup.Child is { } child)
            {
                child.UpdateLayout();
                // Example: picker 300 wide and child 200 wide gives 300 - 200 + 16 - 16 = 100,
                // which lines up both right edges.
                popup.HorizontalOffset = LocationPickerBorder.ActualWidth - child.RenderSize.Width + ShadowMargin - RightInset;
            }
            LocationSearchBox.Focus();
        });

    private void LocationPopup_Closed(object sender, EventArgs e)
    {
        LocationToggle.IsChecked = false;
        // Clearing the filter means the list is unfiltered the next time it opens.
        if (DataContext is ContactUsReportingFormViewModel { } vm)
            vm.SearchFilter = string.Empty;
    }
}
