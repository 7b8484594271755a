/*
 * Lists teachers from the API in a grid and opens the dialogs that create a teacher or set a
 * teacher's classes. The list is fetched on load and fetched again only after a create dialog
 * returns success.
 */
using System;
using System.Windows;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views
{
    public partial class TeacherListWindow : Window
    {
        public TeacherListWindow()
        {
            InitializeComponent();
            Loaded += async (_, __) =>
            {
                try
                {
                    var list = await ApiService.GetTeachersAsync();
                    TeacherGrid.ItemsSource = list;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "加载教师列表失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
        }

        private void SetClasses_Click(object sender, RoutedEventArgs e)
        {
            // The row's `Teacher` comes from the clicked element's `Tag`. A click from anything
            // else does nothing.
            if ((sender as System.Windows.FrameworkElement)?.Tag is not Teacher t) return;
            // Admins are turned away here because they can see all classes, so no assignment
            // dialog is shown for them.
            if (t.Role == "admin")
            {
                MessageBox.Show("管理员无需设置班级权限（默认可见全部班级）。", "提示",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var win = new TeacherClassesWindow(t) { Owner = this };
            // The result is ignored: class assignments do not show in this grid, so nothing needs
            // refreshing.
            win.ShowDialog();
        }

        private async void AddTeacher_Click(object sender, RoutedEventArgs e)
        {
            var win = new TeacherCreateWindow { Owner = this };
            var ok = win.ShowDialog() == true;
            // A cancelled create dialog skips the refresh.
            if (!ok) return;

            try
            {
                var list = await ApiService.GetTeachersAsync();
                TeacherGrid.ItemsSource = list;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "刷新教师列表失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
