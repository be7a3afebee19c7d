/*
 * Formats a count with StringUtils.PluralizeFormat, using the converter parameter as the format
 * string. It returns null when the parameter is not a non-empty string, when the value is not an
 * int, or when the count is zero.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Valbera.Core;

namespace Valbera.Converters
{
    public class PluralizeFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is string format) || format == "")
                return null;

            if (value is int count)
            {
                // A count of 0 gets the same null result as a non-int value. Negative counts are
                // still passed on to be formatted.
                if (count != 0)
                {
                    return Valbera.Integration.Utils.StringUtils.PluralizeFormat(format, count);
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotImplementedException();
        }
    }
}
