using System.Windows;
using System.Windows.Controls;
using TordaRen.App.Views;

namespace TordaRen.App.Controls;

/// <summary>
/// Shows the view of the view model bound to Item: ViewLocator finds the view by name, and its
/// content changes whenever Item does. Each host has its own locator, so a view model shown in two
/// places (the status bar in the window and in the tray popup) gets a view in each.
/// </summary>
public class ViewHost : ContentControl
{
    private readonly ViewLocator _locator = ViewLocator.Create();

    public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
        nameof(Item), typeof(object), typeof(ViewHost), new PropertyMetadata(null, OnItemChanged));

    public object? Item
    {
        get => GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (ViewHost)d;
        host.Content = e.NewValue is null ? null : host._locator.GetView(e.NewValue);
    }
}
