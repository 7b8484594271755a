/*
 * Maps any string to one of eight fixed colors by hashing its characters and returns a new
 * SolidColorBrush, so equal names get equal colors; null or non-string input hashes as empty and
 * gets the first color.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ClassMasterWPF.Converters;

/// <summary>
/// Converts a name to a stable SolidColorBrush derived from a
/// hash of the name.
/// </summary>
public class NameToBrushConverter : IValueConverter
{
    private static readonly Color[] Palette =
    {
        Color.FromRgb(126, 87, 194),
        Color.FromRgb(0, 137, 123),
        Color.FromRgb(92, 107, 192),
        Color.FromRgb(239, 108, 0),
        Color.FromRgb(0, 131, 143),
        Color.FromRgb(142, 36, 170),
        Color.FromRgb(67, 160, 71),
        Color.FromRgb(244, 81, 30),
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var s = value as string ?? "";
        // Rolling hash over the characters, multiplying by 31 before each add; "Ab" gives 65*31+98
        // = 2113.
        int hash = 0;
        foreach (var c in s)
            hash = hash * 31 + c;
        // The absolute value is reduced modulo the palette size; 2113 % 8 = 1 picks the second
        // color.
        var color = Palette[Math.Abs(hash) % Palette.Length];
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Conversion is one-way, so bindings must not write a brush back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
