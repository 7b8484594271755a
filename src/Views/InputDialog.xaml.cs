/*
 * A modal one-line text prompt. Show builds the dialog, sets its owner to the given window or one
 * found by GetActiveWindow, and returns the typed text after OK, or null otherwise.
 */
using System.Windows;

namespace ClassMasterWPF.Views;

/// <summary>输入对话框</summary>
public partial class InputDialog : Window
{
    private InputDialog(string title, string prompt, string defaultValue)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultValue;
        // Focusing and selecting all on Loaded lets typing replace the default value at once.
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
    }

    /// <summary>
    /// Setting DialogResult to true closes the dialog and makes ShowDialog return true.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>显示输入对话框；取消返回 null</summary>
    public static string? Show(string title, string prompt, string defaultValue = "",
        Window? owner = null)
    {
        var dlg = new InputDialog(title, prompt, defaultValue);
        dlg.Owner = owner ?? GetActiveWindow();
        // Closing or cancelling leaves DialogResult unset or false, so the method returns null.
        return dlg.ShowDialog() == true ? dlg.InputBox.Text : null;
    }

    // 优先取当前激活的窗口。如果卡片 window 刚隐藏（没激活），退而求其次取第一个可见窗口，
    // 最后才 fallback 到 MainWindow。
    private static Window? GetActiveWindow()
    {
        var app = Application.Current;
        if (app == null) return null;
        // If no window qualifies and MainWindow is null, the dialog opens with no owner.
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
            ?? app.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible)
            ?? app.MainWindow;
    }
}
