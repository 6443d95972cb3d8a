/*
 * Shows a DateTime as local time in the culture's short date and time pattern, treating every
 * incoming value as UTC.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace FileSync.Client.Converters;

public sealed class UtcToLocalConverter : IValueConverter
{
    public static readonly UtcToLocalConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DateTime dateTime)
        {
            return string.Empty;
        }

        // SpecifyKind relabels without converting, so a value marked Local or Unspecified is still
        // shifted as if it were UTC.
        return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
            .ToLocalTime()
            .ToString("g", culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException("The grids are read-only.");
    }
}
