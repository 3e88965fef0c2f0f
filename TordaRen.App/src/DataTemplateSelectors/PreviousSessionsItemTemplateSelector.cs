using System.Windows;
using System.Windows.Controls;

namespace TordaRen.App.DataTemplateSelectors;

/// <summary>
///     Uses the data template for items and the separator template for null placeholders.
/// </summary>
public sealed class PreviousSessionsItemTemplateSelector : DataTemplateSelector
{
    public required DataTemplate DataItemTemplate { get; init; }
    public required DataTemplate SeparatorItemTemplate { get; init; }

    /// <summary>
    /// Any non-null object gets the data template, whatever its type; only null yields the
    /// separator.
    /// </summary>
    public override DataTemplate SelectTemplate(object? item, DependencyObject container)
        => item is not null ? DataItemTemplate : SeparatorItemTemplate;
}
