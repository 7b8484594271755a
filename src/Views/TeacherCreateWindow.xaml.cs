/*
 * Creates a teacher account. On load it lists every class unchecked. Save checks the username and
 * password, sends them in one request with the chosen role and the checked class IDs, shows the
 * returned message or a default text, and closes with a true result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views
{
    /// <summary>
    /// 新建教师的弹窗窗口。
    /// 可在弹窗内直接勾选要授权的班级，新教师默认不授予任何班级权限。
    /// </summary>
    public partial class TeacherCreateWindow : Window
    {
        private readonly ObservableCollection<ClassItemViewModel> _items = new();

        public TeacherCreateWindow()
        {
            InitializeComponent();
            // Selecting the first role item up front gives the role box a value before the user
            // touches it.
            RoleBox.SelectedIndex = 0;
            ClassList.ItemsSource = _items;
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            SaveBtn.IsEnabled = false;
            try
            {
                var classes = await ApiService.GetClassesAsync();
                _items.Clear();
                foreach (var c in classes)
                {
                    _items.Add(new ClassItemViewModel
                    {
                        Id = c.Id,
                        Name = c.ClassName,
                        IsSelected = false
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "加载班级失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Save is turned back on even when loading fails, so the form can still be
                // submitted with no classes listed.
                SaveBtn.IsEnabled = true;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Only the username is trimmed; the password is used as typed, so a password made only
            // of spaces passes the empty check.
            var username = UsernameBox.Text?.Trim() ?? "";
            var password = PasswordBox.Password;
            // The role comes from the selected item's Tag; no selection or a non-string Tag falls
            // back to "teacher".
            var role = (RoleBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "teacher";
            if (username.Length == 0)
            {
                MessageBox.Show("请输入用户名", "提示");
                return;
            }
            if (password.Length == 0)
            {
                MessageBox.Show("请输入密码", "提示");
                return;
            }

            var appliedClassIds = _items.Where(i => i.IsSelected).Select(i => i.Id).ToList();
            SaveBtn.IsEnabled = false;
            try
            {
                var result = await ApiService.CreateTeacherAsync(username, password, role, appliedClassIds);
                // When the value read for "message" is empty, a fixed success text is shown
                // instead.
                var msg = ApiService.S(result, "message");
                MessageBox.Show(string.IsNullOrEmpty(msg) ? "教师创建成功" : msg, "成功",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "创建失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SaveBtn.IsEnabled = true;
            }
        }
    }
}
