/*
 * Offers password login through LoginViewModel and QR login side by side. The QR token is
 * requested once the window loads, and a two-second timer polls its status until login succeeds,
 * the code expires or the window closes. Both paths end in OpenMain, which opens the main window
 * and the floating logo.
 */
using System.Windows;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _vm = new();

        public LoginWindow()
        {
            InitializeComponent();
            DataContext = _vm;
            _vm.OnSuccess = OpenMain;
            var (u, p) = LoginViewModel.LoadSaved();
            // The password box is filled by hand because its Password is not bound; this raises
            // PasswordChanged, which writes the same value back to the view model.
            if (u.Length > 0) { _vm.Username = u; _vm.Password = p; PwdBox.Password = p; _vm.RememberPassword = true; }
            Loaded += async (_, _) => await LoadQrAsync();
            Closed += (_, _) => _timer?.Stop();   // 密码登录或关窗后不再轮询扫码状态
        }
        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e) => _vm.Password = PwdBox.Password;
        private void PwdBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) _vm.LoginCommand.Execute(null); }

        private void OpenMain()
        {
            var w = new MainWindow();
            w.Show();
            // The new window becomes Application.MainWindow before this one closes; that is the
            // window the floating logo shows and hides.
            Application.Current.MainWindow = w;
            new FloatingLogoWindow().Show();   // start the floating logo
            Close();
        }

        private string _token = "";
        private System.Windows.Threading.DispatcherTimer? _timer;
        private async Task LoadQrAsync()
        {
            try
            {
                _token = await ApiService.GetQrTokenAsync();
                // An empty token returns before a timer is created, so nothing is polled.
                if (_token.Length == 0) { QrStatus.Text = "服务端未返回二维码"; return; }
                QrImage.Source = QrService.Generate(ApiService.GetQrLoginUrl(_token));
                QrStatus.Text = "请使用手机浏览器扫码"; _timer = new() { Interval = TimeSpan.FromSeconds(2) };
                _timer.Tick += async (_, _) => await PollStatusAsync(); _timer.Start();
            }
            catch (Exception ex) { QrStatus.Text = "二维码获取失败：" + ex.Message; }
        }

        private async Task PollStatusAsync()
        {
            try
            {
                var data = await ApiService.GetQrStatusAsync(_token);
                var st = ApiService.S(data, "status");
                if (st == "scanned" || st == "pending_confirm") { QrStatus.Text = "已扫码，请在手机上确认"; return; }
                // Session is filled from the status response, and an empty role falls back to
                // teacher.
                if (st == "success" || st == "confirmed" || st == "ok") { _timer?.Stop(); Session.TeacherId = ApiService.I(data, "teacher_id"); Session.Username = ApiService.S(data, "username"); var role = ApiService.S(data, "role"); Session.Role = role.Length > 0 ? role : "teacher"; OpenMain(); return; }
                // Any other status leaves the timer running, and a failed request is swallowed so
                // the next tick tries again.
                if (st == "expired") { _timer?.Stop(); QrStatus.Text = "二维码已过期，请重新打开登录"; }
            }
            catch { }
        }
    }
}
