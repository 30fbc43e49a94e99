/*
 * Turns an int into invariant-culture text and back again; any value that is not an int shows as
 * an empty string.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace HeroscapeCardManager.Converters;

public class IntStringConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int i ? i.ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Text that does not parse as an integer, including empty or null input, converts back to 0.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
