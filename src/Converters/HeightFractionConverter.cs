/*
 * Scales a height by a fraction for a one-way binding. The fraction is read from an
 * invariant-culture numeric parameter and defaults to 0.42, so a height of 1000 with no parameter
 * gives 420.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace HeroscapeCardManager.Converters;

public class HeightFractionConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double fraction = 0.42;
        if (parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            fraction = parsed;
        if (value is double height && height > 0)
            return height * fraction;
        // A missing, non-double or non-positive height falls back to a fixed 380.
        return 380.0;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
