/*
 * A dialog that creates a teacher account with a username, password, role and optional starting
 * classes. On load it fills a checklist with all classes, none checked. Saving checks that a
 * username and password were entered, takes the role from the selected item's `Tag`, and sends
 * everything in one create call. On success it shows the server's message, or a default text if
 * there is none, and closes with a positive result.
 */
using System;
using System.Linq;
using System.Windows;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;
using System.Collections.ObjectModel;

namespace ClassMasterWPF.Views
{
    public partial class TeacherCreateWindow : Window
    {
        private readonly ObservableCollection<ClassItemViewModel> _items = new ObservableCollection<ClassItemViewModel>();

        public TeacherCreateWindow()
        {
            InitializeComponent();
            // Selecting the first role up front makes sure `SelectedItem` is normally set when
            // saving.
            RoleBox.SelectedIndex = 0;
            ClassList.ItemsSource = _items;
            Loaded += async (_, __) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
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
                // Unlike the class-permission dialog, Save is re-enabled even if loading the
                // classes failed, so a teacher can still be created with no classes.
                SaveBtn.IsEnabled = true;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // The username is trimmed, so a username of only spaces counts as empty. The password
            // is used exactly as typed.
            var username = UsernameBox.Text?.Trim() ?? "";
            var password = PasswordBox.Password;
            // If there is no selection, or the item's `Tag` is not a string, the role falls back
            // to "teacher".
            var role = (RoleBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "teacher";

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

            var classIds = _items.Where(i => i.IsSelected).Select(i => i.Id).ToList();

            SaveBtn.IsEnabled = false;
            try
            {
                var result = await ApiService.CreateTeacherAsync(username, password, role, classIds);
                // This reads the response's "message" field. If it is empty, a fixed success text
                // is shown instead.
                var msg = ApiService.S(result, "message");
                MessageBox.Show(string.IsNullOrEmpty(msg) ? "教师创建成功" : msg,
                                "成功", MessageBoxButton.OK, MessageBoxImage.Information);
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
