// Stand-in for MaterialDesignThemes' ColorPicker (the package is not served here): a colour swatch
// and R/G/B sliders under the same XAML namespace, so SeatAppearanceWindow.xaml stays as written.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

public class ColorPicker : UserControl
{
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Color), typeof(ColorPicker),
        new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((ColorPicker)d).Redraw()));

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    private readonly Border _swatch = new() { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0) };
    private readonly Slider[] _sliders = new Slider[3];
    private bool _redrawing;

    public ColorPicker()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(_swatch);
        var rows = new UniformGrid { Columns = 1 };
        Grid.SetColumn(rows, 1);
        grid.Children.Add(rows);
        // Three R, G and B sliders running from 0 to 255 replace the package's picker, which
        // offers a hue slider and a saturation and brightness area instead.
        for (int i = 0; i < 3; i++)
        {
            var s = new Slider { Minimum = 0, Maximum = 255, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
            s.ValueChanged += (_, _) => { if (!_redrawing) Color = Color.FromRgb((byte)_sliders[0].Value, (byte)_sliders[1].Value, (byte)_sliders[2].Value); };
            var row = new DockPanel();
            var label = new TextBlock { Text = "RGB"[i].ToString(), Width = 16, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            row.Children.Add(s);
            rows.Children.Add(row);
            _sliders[i] = s;
        }
        Content = grid;
        Redraw();
    }

    private void Redraw()
    {
        _redrawing = true;
        var c = Color;
        _sliders[0].Value = c.R; _sliders[1].Value = c.G; _sliders[2].Value = c.B;
        _swatch.Background = new SolidColorBrush(c);
        _redrawing = false;
    }
}
