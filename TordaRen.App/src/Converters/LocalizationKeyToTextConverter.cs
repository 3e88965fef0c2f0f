using System.Globalization;
using System.Windows.Data;
using TordaRen.UI.Shared.Localization;

namespace TordaRen.App.Converters;

/// <summary>
/// Shows a localization key that a view model holds, or an enum value by its TypeName_Value key, as
/// its text in the culture the UI shows.
/// </summary>
public sealed class LocalizationKeyToTextConverter : IValueConverter
{
	private static readonly EnumValueToLocalizationKeyConverter EnumKeys = new();

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> (value is Enum ? EnumKeys.Convert(value, typeof(string), parameter!, culture) : value) is string key ? key.LocalizedKey() : null;

	/// <summary>
	/// One-way converter.
	/// </summary>
	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
