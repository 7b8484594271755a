/*
 * A dialog that sets which classes a teacher may manage. On load it fetches every class and the
 * teacher's currently assigned class ids, and turns them into a checklist with the assigned
 * classes pre-checked. Saving sends the ids of all checked classes to the API as the teacher's
 * complete assignment, then closes with a positive dialog result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views
{
    public partial class TeacherClassesWindow : Window
    {
        private readonly Teacher _teacher;
        private readonly ObservableCollection<ClassItemViewModel> _items = new ObservableCollection<ClassItemViewModel>();

        public TeacherClassesWindow(Teacher teacher)
        {
            InitializeComponent();
            _teacher = teacher;
            Title = "设置班级权限 - " + teacher.Username;
            HeaderText.Text = $"教师：{teacher.Username}（角色：{teacher.Role}）";
            ClassList.ItemsSource = _items;
            // The lambda awaits `LoadAsync`, so load errors surface in its own catch.
            Loaded += async (_, __) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            // Save stays disabled while loading, so a half-built list cannot be saved.
            SaveBtn.IsEnabled = false;
            try
            {
                var classes = await ApiService.GetClassesAsync();
                var assigned = await ApiService.GetTeacherClassesAsync(_teacher.Id);
                _items.Clear();
                foreach (var c in classes)
                {
                    _items.Add(new ClassItemViewModel
                    {
                        Id = c.Id,
                        Name = c.ClassName,
                        IsSelected = assigned.Contains(c.Id)
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "加载班级失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Save is enabled only when at least one class was loaded, so it stays off when
                // loading fails or when there are no classes.
                SaveBtn.IsEnabled = _items.Count > 0;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveBtn.IsEnabled = false;
            try
            {
                // Unchecking everything sends an empty list.
                var ids = _items.Where(i => i.IsSelected).Select(i => i.Id).ToList();
                await ApiService.SaveTeacherClassesAsync(_teacher.Id, ids);
                MessageBox.Show($"已保存 {_teacher.Username} 的可管理班级（{ids.Count} 个）。",
                                "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The button is re-enabled even after success, when the dialog is already closing.
                SaveBtn.IsEnabled = true;
            }
        }
    }
}
