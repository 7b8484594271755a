/*
 * Edits seat colors. With a room name, it edits that room's background and font colors plus the
 * global checked-seat color; with an empty name, it saves only the checked color. Pickers are
 * filled on Loaded from CardSettingsService.Current, with a fallback color when a stored value
 * cannot be parsed. Saving writes hex strings back, persists them and closes with DialogResult
 * true.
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
        Title = "排座外观设置 - " + _roomName;
        Loaded += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_roomName))
            {
                // A room with no stored entry keeps the picker's XAML default.
                if (CardSettingsService.Current.RoomColors.TryGetValue(_roomName, out var rc))
                    BgColorPicker.Color = ToColor(rc, Colors.LightGreen);
                if (CardSettingsService.Current.RoomFontColors.TryGetValue(_roomName, out var fc))
                    FontColorPicker.Color = ToColor(fc, Colors.Black);
            }
            CheckedColorPicker.Color = ToColor(CardSettingsService.Current.SeatCheckedColor, Colors.Red);
        };
    }

    private static Color ToColor(string hex, Color fallback)
    {
        // Any conversion failure returns the fallback, including a null string, whose Trim throws
        // inside the try.
        try { return (Color)ColorConverter.ConvertFromString(hex.Trim()); }
        catch { return fallback; }
    }

    /// <summary>
    /// Alpha is dropped, so for example (255, 0, 0) is saved as "#FF0000" and a translucent pick is
    /// stored opaque.
    /// </summary>
    private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private void PresetColor_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their color string in Tag; a button whose Tag is not a string does
        // nothing.
        if (sender is Button btn && btn.Tag is string hex)
            BgColorPicker.Color = ToColor(hex, Colors.LightGreen);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_roomName))
        {
            // 全局设置模式：只保存签到颜色
            CardSettingsService.Current.SeatCheckedColor = ToHex(CheckedColorPicker.Color);
            CardSettingsService.Save();
            DialogResult = true;
            return;
        }
        // The indexer adds or overwrites this room's entry, so saving twice leaves a single entry
        // per room.
        CardSettingsService.Current.RoomColors[_roomName] = ToHex(BgColorPicker.Color);
        CardSettingsService.Current.RoomFontColors[_roomName] = ToHex(FontColorPicker.Color);
        CardSettingsService.Current.SeatCheckedColor = ToHex(CheckedColorPicker.Color);
        CardSettingsService.Save();
        DialogResult = true;
    }
}
