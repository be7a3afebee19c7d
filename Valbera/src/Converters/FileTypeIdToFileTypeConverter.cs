/*
 * Turns a file type id string into that type's display name by looking it up in FileTypes.List. A
 * null or empty value gives "not set", and an id with no entry gives "Unknown".
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Valbera.Converters
{
    public class FileTypeIdToFileTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value == null || value as string == "")
                return "not set";
 
            var key = value as string;

            Valbera.Integration.Meta.FileTypes.List.Value.TryGetValue(key, out var fileType);

            // If the id has no entry, TryGetValue leaves fileType at its default of null, so the
            // lookup falls through to here.
            if (fileType == null)
                return "Unknown";

            return fileType.Name;
        }
 
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotImplementedException();
        }
    }
}
