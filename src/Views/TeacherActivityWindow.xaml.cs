/*
 * Shows a read-only list of a teacher's recent actions. The constructor sets a provisional title
 * from the passed Teacher and runs LoadAsync on Loaded, and the refresh button reruns the same
 * load.
 */
using System.Windows;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views
{
    /// <summary>
    /// 查看某位教师最近的操作记录窗口。只读取服务器上已保留的日志，
    /// 不会改动任何数据。
    /// </summary>
    public partial class TeacherActivityWindow : Window
    {
        private readonly Teacher _teacher;

        public TeacherActivityWindow(Teacher teacher)
        {
            _teacher = teacher;
            InitializeComponent();
            TitleText.Text = $"{teacher.Username}（ID {teacher.Id}）的最近操作记录";
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                StatusText.Text = "正在读取，请稍候…";
                // Asks for at most 100 entries. A non-empty returned username replaces the name
                // from the passed Teacher in the title, while the ID always comes from that
                // Teacher.
                var (username, items) = await ApiService.GetTeacherActivityAsync(_teacher.Id, 100);
                if (!string.IsNullOrEmpty(username))
                    TitleText.Text = $"{username}（ID {_teacher.Id}）的最近操作记录";
                ActivityGrid.ItemsSource = items;
                StatusText.Text = items.Count == 0 ? "暂无操作记录。" : $"共 {items.Count} 条记录（最多显示最近 100 条），按时间倒序排列。";
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever it showed before, and the error goes to both
                // the status line and a dialog.
                StatusText.Text = "读取失败：" + ex.Message;
                MessageBox.Show(ex.Message, "读取操作记录失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    }
}
