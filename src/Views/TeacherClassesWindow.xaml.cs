/*
 * Edits which classes a teacher may manage. On load it fetches all classes and the teacher's
 * current class IDs and turns them into checkable items bound to the list. Save sends the IDs of
 * the checked items and closes the dialog with a true result on success. The collection is bound
 * once in the constructor and refilled in place by LoadAsync.
 */
using System.Collections.ObjectModel;
using System.Windows;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views
{
    /// <summary>
    /// 设置/调整某位教师可管理的班级。
    /// </summary>
    public partial class TeacherClassesWindow : Window
    {
        private readonly Teacher _teacher;
        private readonly ObservableCollection<ClassItemViewModel> _items = new();

        public TeacherClassesWindow(Teacher teacher)
        {
            InitializeComponent();
            _teacher = teacher;
            Title = "设置班级权限 - " + teacher.Username;
            HeaderText.Text = $"教师：{teacher.Username}（角色：{teacher.Role}）";
            ClassList.ItemsSource = _items;
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Save stays disabled until both requests finish, and finally turns it back on only
            // when the classes are listed, so a failed load can't save an empty list.
            SaveBtn.IsEnabled = false;
            try
            {
                var classes = await ApiService.GetClassesAsync();
                // The two requests run one after the other. If either throws, the list keeps its
                // earlier contents, because Clear only runs after both have returned.
                var selected = await ApiService.GetTeacherClassesAsync(_teacher.Id);
                _items.Clear();
                foreach (var c in classes)
                {
                    _items.Add(new ClassItemViewModel
                    {
                        Id = c.Id,
                        Name = c.ClassName,
                        IsSelected = selected.Contains(c.Id)
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "加载班级失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SaveBtn.IsEnabled = _items.Count > 0;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveBtn.IsEnabled = false;
            try
            {
                // The whole checked set is sent, so with every class unchecked an empty list is
                // sent.
                var ids = _items.Where(i => i.IsSelected).Select(i => i.Id).ToList();
                await ApiService.SaveTeacherClassesAsync(_teacher.Id, ids);
                MessageBox.Show($"已保存 {_teacher.Username} 的可管理班级（{ids.Count} 个）。", "成功",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SaveBtn.IsEnabled = true;
            }
        }
    }
}
