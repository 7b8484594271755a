/*
 * Four stateless WPF binding converters. One hashes a name to one of eight fixed palette brushes.
 * One shows a label only when a flag is true and its text is non-empty. One matches an enum to a
 * RadioButton by name through ConverterParameter. One maps a bool to a 0/1 slider.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ClassMasterWPF.Converters;

/// <summary>按名字生成稳定的颜色圆点</summary>
public class NameToBrushConverter : IValueConverter
{
    private static readonly Color[] Palette =
    {
        Color.FromRgb(126, 87, 194),  Color.FromRgb(0, 137, 123),
        Color.FromRgb(92, 107, 192),  Color.FromRgb(239, 108, 0),
        Color.FromRgb(0, 131, 143),   Color.FromRgb(142, 36, 170),
        Color.FromRgb(67, 160, 71),   Color.FromRgb(244, 81, 30),
    };
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // A null or non-string value becomes an empty string, whose hash of 0 picks the first
        // colour.
        var s = value as string ?? "";
        // For example, "ab" gives 97*31+98 = 3105, and 3105 % 8 = 1 selects the second palette
        // entry.
        int h = 0; foreach (var ch in s) h = h * 31 + ch;
        return new SolidColorBrush(Palette[Math.Abs(h) % Palette.Length]);
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>职务/组长标签显示条件：开启 且 内容非空</summary>
public class DutyVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type t, object p, CultureInfo c)
    {
        // A missing or non-bool first value counts as false, so the label stays collapsed.
        bool enabled = values?.Length > 0 && values[0] is bool b && b;
        string? text = values?.Length > 1 ? values[1] as string : null;
        return enabled && !string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
    }
    public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>VM 枚举 &lt;-&gt; RadioButton（ConverterParameter=枚举名）</summary>
public class EnumToBoolConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value != null && p != null && string.Equals(value.ToString(), p.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
    {
        if (value is true && p != null)
        {
            var type = t; // 目标属性类型（枚举）
            // Checking IsDefined first makes an unknown parameter name return DoNothing instead of
            // throwing.
            if (type != null && type.IsEnum && Enum.IsDefined(type, p.ToString()!))
                return Enum.Parse(type, p.ToString()!);
        }
        // An unchecked button leaves the source untouched, so only the newly checked button writes
        // the value.
        return Binding.DoNothing;
    }
}

/// <summary>bool &lt;-&gt; Slider 0/1（≥0.5 视为 true）</summary>
public class BoolToSliderConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is true ? 1d : 0d;
    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => value is double d && d >= 0.5;
}
