/*
 * Converts an int to true when it is even; ConvertBack always throws, so bindings must be one-way.
 */
using System;
using System.Windows.Data;

namespace Toolkit.DeviceManager
{
	public class IntToParityBoolConverter : IValueConverter
	{
		#region IValueConverter 成员

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The value must be a boxed int; C# remainder keeps the sign, so -3 gives false.
			return (int)value % 2 == 0;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
