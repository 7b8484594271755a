/*
 * Main window code-behind that binds a MainViewModel, restores and saves its size through
 * CardSettingsService, and removes the title-bar system menu once the native handle exists. On
 * load it awaits the view model's data load and then starts a silent update check. The avatar
 * handlers keep each student's avatar circle round within its holder, capped by the AvatarSize of
 * the "CardSettings" resource. A left click on a holder opens scoring for the student bound to it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        // The window starts at the stored size; the Closing handler captures this same settings
        // object and writes the final size back into it before saving.
        var settings = CardSettingsService.Current;
        Width = settings.MainWindowWidth;
        Height = settings.MainWindowHeight;

        Closing += (_, _) =>
        {
            // An actual size above 100 is treated as a real laid-out size; otherwise the requested
            // size is kept, e.g. ActualWidth 0 saves Width instead.
            settings.MainWindowWidth = ActualWidth > 100 ? ActualWidth : Width;
            settings.MainWindowHeight = ActualHeight > 100 ? ActualHeight : Height;
            CardSettingsService.Save();
        };

        // LoadAsync is awaited first, so the update check begins only after the data has loaded.
        Loaded += async (_, _) => { await _vm.LoadAsync(); _vm.BeginSilentUpdateCheck(); };
    }

    // 去掉窗口的系统菜单（标题栏按钮）
    private const int GWL_STYLE = -16;
    private const int WS_SYSMENU = 0x80000;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowLong(nint hWnd, int nIndex);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// The HWND exists only from this point, which GetWindowLong/SetWindowLong need; clearing
    /// WS_SYSMENU hides the title-bar buttons, and any exception is swallowed so the window still
    /// opens.
    /// </summary>
    protected override void OnSourceInitialized(System.EventArgs e)
    {
        base.OnSourceInitialized(e);
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_SYSMENU); // 移除系统菜单
        }
        catch { }
    }

    private void AppearanceButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the context menu declared on the button, positioned below it, on an ordinary left
        // click.
        if (sender is Button b && b.ContextMenu is { } cm)
        {
            cm.PlacementTarget = b;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.IsOpen = true;
        }
    }

    // 保持头像正圆：随容器等比缩放（受尺寸设置的 avatar-size 限制上限）
    private void AvatarHolder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Border holder || holder.Child is not Border circle) return;
        // Usable space is the holder's size minus its margins, clamped at 0.
        double w = System.Math.Max(0, holder.ActualWidth - holder.Margin.Left - holder.Margin.Right);
        double h = System.Math.Max(0, holder.ActualHeight - holder.Margin.Top - holder.Margin.Bottom);
        double d = System.Math.Min(w, h);
        // Below 20 nothing changes and the last size stays. Example: holder 120x80 with no margins
        // gives d = 80; AvatarSize 64 gives 64, while AvatarSize 100 is cut to 80.
        if (d < 20) return;
        // 尺寸设置的 avatar-size 只限制上限；容器小于它时按容器缩小以保持圆形
        var s = System.Windows.Application.Current.Resources["CardSettings"] as CardSettings;
        double size = s is { } ? System.Math.Min(s.AvatarSize, d) : d;   // 保持正圆
        if (size < 20) size = 20;
        // Clearing first removes any styled or bound value before the local width and height are
        // set.
        circle.ClearValue(FrameworkElement.WidthProperty);
        circle.ClearValue(FrameworkElement.HeightProperty);
        circle.Width = size; circle.Height = size;
    }

    private void AvatarHolder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b && b.DataContext is StudentViewModel s)
        {
            // The click is marked handled only when the holder carries a StudentViewModel; other
            // clicks keep routing.
            _vm.OpenScore(s);
            e.Handled = true; // 成功打开加减分窗口后才拦截点击
        }
    }

    private void AvatarHolder_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right clicks are always handled here, so they never bubble to parent elements.
        e.Handled = true; // 拦截右键冒泡
    }
}
