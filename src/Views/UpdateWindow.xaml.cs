/*
 * Checks for and installs an application update. CheckAsync runs on load and ends in one of three
 * states: latest version, retry after an error, or a new version shown with its notes. From the
 * new-version state, Update_Click downloads the package with progress, applies it and shuts the
 * application down. The _busy flag, the stored UpdateInfo and the progress panel's visibility
 * together decide what the single action button does and whether the window may close.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views
{
    /// <summary>
    /// 软件更新窗口。打开后立即检查更新：有新版本就显示详情和"立即更新"按钮，
    /// 点击后下载进度实时显示，下载完成后替换文件并退出本程序。
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Null until a check finds a newer version. Update_Click uses it to choose between
        /// checking again and downloading.
        /// </summary>
        private UpdateInfo? _info;
        /// <summary>
        /// True while a check or a download runs. It blocks re-entry into Update_Click and,
        /// together with a visible progress panel, blocks closing.
        /// </summary>
        private bool _busy;
        private CancellationTokenSource? _cts;

        public UpdateWindow()
        {
            InitializeComponent();

            CurrentVerText.Text = "当前版本 v" + UpdateService.CurrentVersionText;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await CheckAsync();
        }

        private async Task CheckAsync()
        {
            // Hides everything left from an earlier result, so a retry starts from the same blank
            // state as the first load.
            _busy = true;
            UpdateBtn.Visibility = Visibility.Collapsed;
            UpdateBtn.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Collapsed;
            NotesBox.Visibility = Visibility.Collapsed;
            ArrowIcon.Visibility = Visibility.Collapsed;
            NewVerText.Visibility = Visibility.Collapsed;
            TipText.Visibility = Visibility.Visible;
            SubInfoText.Text = "正在检查更新…";

            try
            {
                // A null result means there is no newer version; if the call throws, _info keeps
                // its earlier value.
                _info = await UpdateService.CheckAsync();
            }
            catch (UpdateException ex)
            {
                ShowRetry(ex.Message);
                return;
            }
            catch (Exception ex)
            {
                ShowRetry("检查更新失败：" + ex.Message);
                return;
            }

            if (_info == null)
            {
                SubInfoText.Text = "当前已是最新版本，无需更新。";
                TipText.Visibility = Visibility.Collapsed;
                CloseBtn.Content = "关闭";
                _busy = false;
                return;
            }

            // 发现新版本
            ArrowIcon.Visibility = Visibility.Visible;
            NewVerText.Text = "v" + _info.Version;
            NewVerText.Visibility = Visibility.Visible;
            var releaseText = string.IsNullOrWhiteSpace(_info.ReleaseDate) ? "" : "　发布于 " + _info.ReleaseDate;
            SubInfoText.Text = $"发现新版本！{releaseText}\n更新包：{_info.PackageName}，约 {_info.SizeText}";

            if (!string.IsNullOrWhiteSpace(_info.Notes))
            {
                NotesText.Text = _info.Notes;
                NotesBox.Visibility = Visibility.Visible;
            }

            UpdateBtn.Content = "立即更新并重启";
            UpdateBtn.Visibility = Visibility.Visible;
            UpdateBtn.IsEnabled = true;
            CloseBtn.Content = "稍后";
            _busy = false;
        }

        /// <summary>
        /// Turns the action button into "retry". A failed first check leaves _info null, so
        /// clicking it runs CheckAsync again.
        /// </summary>
        private void ShowRetry(string message)
        {
            SubInfoText.Text = message;
            TipText.Visibility = Visibility.Collapsed;
            UpdateBtn.Content = "重试";
            UpdateBtn.Visibility = Visibility.Visible;
            UpdateBtn.IsEnabled = true;
            CloseBtn.Content = "关闭";
            _busy = false;
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;

            if (_info == null)
            {
                await CheckAsync();
                return;
            }

            // Running from a build output folder needs confirmation, since the update would
            // replace those files. Cancelling returns with _busy still false and the window
            // unchanged.
            if (UpdateService.IsDevDirectory())
            {
                var choice = MessageBox.Show(this,
                    "检测到程序正在 Visual Studio 的编译输出目录（bin\\Debug 或 bin\\Release）中运行。\n\n" +
                    "继续更新会把该目录里的调试版文件替换成发行版，之后需要重新生成项目才能恢复调试。\n" +
                    "如果要完整测试更新流程，建议先把下载站的完整包解压到独立文件夹（如 D:\\ClassMasterWPF）再运行。\n\n" +
                    "确定要继续吗？",
                    "开发目录提醒", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (choice != MessageBoxResult.OK)
                    return;
            }

            _busy = true;
            UpdateBtn.IsEnabled = false;
            CloseBtn.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Visible;
            Bar.Value = 0;
            ProgressText.Text = "正在下载…";
            _cts = new CancellationTokenSource();

            // Progress<int> posts each report back to the UI thread that created it, so the
            // handler can touch controls. A report of 42 sets the bar to 42 and the text to 42%. A
            // negative report shows plain download text and leaves the bar where it was.
            var progress = new Progress<int>(p =>
            {
                if (p < 0)
                {
                    ProgressText.Text = "正在下载…";
                }
                else
                {
                    Bar.Value = p;
                    ProgressText.Text = $"正在下载 {p}%";
                }
            });

            try
            {
                // Only UpdateException is handled here and around Apply; both go through
                // FailAndUnlock.
                await UpdateService.DownloadAsync(_info, progress, _cts.Token);
            }
            catch (UpdateException ex)
            {
                FailAndUnlock(ex.Message);
                return;
            }

            ProgressText.Text = "下载完成，正在准备替换…";
            Bar.Value = 100;

            try
            {
                UpdateService.Apply();
            }
            catch (UpdateException ex)
            {
                FailAndUnlock(ex.Message);
                return;
            }

            // 稍等片刻后退出本程序
            await Task.Delay(800);
            // Shutdown is reached only after Apply returns without an UpdateException.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Restores the buttons after a failed download or apply. _info is still set, so pressing
        /// "retry" goes straight to downloading again instead of rechecking.
        /// </summary>
        private void FailAndUnlock(string message)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            MessageBox.Show(this, message, "更新失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            UpdateBtn.Content = "重试";
            UpdateBtn.Visibility = Visibility.Visible;
            UpdateBtn.IsEnabled = true;
            CloseBtn.IsEnabled = true;
            _busy = false;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is refused only while work runs with the progress panel showing. During a
            // plain check the panel is collapsed, so the window can still be closed.
            if (_busy && ProgressPanel.Visibility == Visibility.Visible)
            {
                e.Cancel = true; // 下载过程中不允许直接关闭窗口
                return;
            }
            base.OnClosing(e);
        }
    }
}
