/*
 * Formats a non-negative long byte count as a culture-aware size string for read-only bindings,
 * dividing by 1024 until the value fits a unit.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace FileSync.Client.Converters;

public sealed class BytesToSizeConverter : IValueConverter
{
    public static readonly BytesToSizeConverter Instance = new();

    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Values that are not boxed longs, such as null or an int, and negative counts all render
        // as an empty string.
        if (value is not long bytes || bytes < 0)
        {
            return string.Empty;
        }

        return Format(bytes, culture);
    }

    internal static string Format(long bytes, CultureInfo culture)
    {
        if (bytes < 1024)
        {
            return string.Create(culture, $"{bytes} {Units[0]}");
        }

        var value = (double)bytes;
        var index = 0;

        // The loop stops at PB, so larger counts stay above 1024 there; e.g. 1536 bytes divides
        // once to 1.5, giving "1.5 KB".
        while (value >= 1024 && index < Units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value.ToString("0.#", culture)} {Units[index]}";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException("The grids are read-only.");
    }
}
