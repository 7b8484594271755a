/*
 * Lists teachers in a grid and opens per-teacher dialogs from it. Double-clicking a row opens the
 * activity log, and a row's button opens class permissions. Adding a teacher reloads the grid only
 * when the create dialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views
{
    /// <summary>
    /// 管理教师的弹窗窗口。
    /// 双击某一行可查看该教师最近的操作记录（只读）。
    /// </summary>
    public partial class TeacherListWindow : Window
    {
        public TeacherListWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => LoadTeachers();
        }

        private async Task LoadTeachers()
        {
            try
            {
                TeacherGrid.ItemsSource = await ApiService.GetTeachersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "加载教师列表失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadTeachers();
        }

        /// <summary>
        /// 双击某一行：查看该教师最近的操作记录（只读）。
        /// 如果双击落在"设置班级权限"按钮上则忽略，避免弹出两个窗口。
        /// </summary>
        private void TeacherGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element. Any Button among the ancestors
            // ends the handler, so double-clicks on buttons inside a row open nothing.
            DependencyObject? de = e.OriginalSource as DependencyObject;
            while (de != null)
            {
                if (de is Button)
                    return;
                de = VisualTreeHelper.GetParent(de);
            }
            if (TeacherGrid.SelectedItem is not Teacher selected)
                return;

            var w = new TeacherActivityWindow(selected) { Owner = this };
            w.ShowDialog();
        }

        private void SetClasses_Click(object sender, RoutedEventArgs e)
        {
            // The teacher comes from the button's Tag rather than the grid selection, so the
            // button acts on its own row even when another row is selected.
            if (sender is not FrameworkElement fe || fe.Tag is not Teacher t)
                return;

            // Teachers whose role is exactly "admin" stop here with a notice, and no permission
            // window opens.
            if (t.Role == "admin")
            {
                MessageBox.Show("管理员无需设置班级权限（默认可见全部班级）。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var w = new TeacherClassesWindow(t) { Owner = this };
            w.ShowDialog();
        }

        private async void AddTeacher_Click(object sender, RoutedEventArgs e)
        {
            var w = new TeacherCreateWindow { Owner = this };
            if (w.ShowDialog() == true)
                await LoadTeachers();
        }
    }
}
