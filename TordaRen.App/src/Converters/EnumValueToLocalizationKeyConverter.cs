/*
 * Turns an enum value into a key of the form TypeName_Value, e.g. ApplicationTheme.Dark becomes
 * "ApplicationTheme_Dark", and non-enum input leaves the target unchanged.
 */
using System.Globalization;
using System.Windows.Data;

namespace TordaRen.App.Converters;

public sealed class EnumValueToLocalizationKeyConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is not Enum)
			return Binding.DoNothing;

		return $"{value.GetType().Name}_{value}";
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
