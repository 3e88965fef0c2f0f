using System.Windows;
using System.Windows.Controls;
using TordaRen.App.Views;

namespace TordaRen.App.Controls;

/// <summary>
/// Shows the view of the view model bound to Item: ViewLocator finds the view by name, and its
/// content changes whenever Item does.
/// </summary>
public class ViewHost : ContentControl
{
    public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
        nameof(Item), typeof(object), typeof(ViewHost), new PropertyMetadata(null, OnItemChanged));

    public object? Item
    {
        get => GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ViewHost)d).Content = e.NewValue is null ? null : ViewLocator.GetSharedLocator().GetView(e.NewValue);
    }
}
