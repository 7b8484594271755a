/*
 * Edits the background and font color saved for one room in the shared card settings, keyed by
 * room name. On load it fills both text boxes from any saved values. The text-changed handlers
 * preview any text that parses as a color, and preset buttons write their Tag into the background
 * box. Save writes both values back and persists the settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views;

public partial class SeatAppearanceWindow : Window
{
    private readonly string _roomName;

    public SeatAppearanceWindow(string roomName = "")
    {
        InitializeComponent();
        _roomName = roomName;
        Title = $"排座外观设置 - {_roomName}";
        Loaded += (_, _) =>
        {
            // With no room name nothing is loaded, and Save later does nothing.
            if (!string.IsNullOrEmpty(_roomName))
            {
                if (CardSettingsService.Current.RoomColors.TryGetValue(_roomName, out var c))
                {
                    ColorBox.Text = c;
                }
                if (CardSettingsService.Current.RoomFontColors.TryGetValue(_roomName, out var fc))
                {
                    FontColorBox.Text = fc;
                }
            }
        };
    }

    private void ColorBox_TextChanged(object sender, RoutedEventArgs e)
    {
        var text = ColorBox.Text.Trim();
        try
        {
            // Text that does not parse throws, so the last valid preview stays.
            var c = (Color)ColorConverter.ConvertFromString(text);
            ColorPreview.Background = new SolidColorBrush(c);
        }
        catch { }
    }

    private void FontColorBox_TextChanged(object sender, RoutedEventArgs e)
    {
        if (FontColorPreview == null) return;
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(FontColorBox.Text.Trim());
            FontColorSample.Foreground = new SolidColorBrush(c);
        }
        catch { }
    }

    private void PresetColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string color)
        {
            ColorBox.Text = color;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var color = ColorBox.Text.Trim();
        // A window opened without a room returns here, so it stays open with no dialog result.
        if (string.IsNullOrEmpty(_roomName)) return;
        CardSettingsService.Current.RoomColors[_roomName] = color;
        var fontColor = FontColorBox.Text.Trim();
        // An empty font color is not stored, so any font color saved earlier for the room is kept.
        if (!string.IsNullOrEmpty(fontColor))
        {
            CardSettingsService.Current.RoomFontColors[_roomName] = fontColor;
        }
        CardSettingsService.Save();
        DialogResult = true;
    }
}
