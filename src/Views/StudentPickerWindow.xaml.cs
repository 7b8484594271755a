/*
 * Lets the user pick one student from a list that narrows by name or class name, ignoring case, as
 * the search text changes. The full list stays in _all, and Filtered is rebuilt from it each time.
 * Both confirm paths set SelectedStudent before DialogResult, which closes a window opened with
 * ShowDialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

/// <summary>学生候选选择窗：按姓名或班级搜索，双击或按「选择」确认。</summary>
public partial class StudentPickerWindow : Window
{
    private readonly List<StudentViewModel> _all;
    public ObservableCollection<StudentViewModel> Filtered { get; } = new();
    public StudentViewModel? SelectedStudent { get; private set; }

    public StudentPickerWindow(List<StudentViewModel> students)
    {
        InitializeComponent();
        // A null list gives an empty picker instead of failing later in ApplyFilter.
        _all = students ?? new();
        DataContext = this;
        ApplyFilter("");
    }

    private void ApplyFilter(string q)
    {
        Filtered.Clear();
        // Whitespace-only input trims to empty and shows every student. A null ClassName counts as
        // empty, so only the name can match.
        var kw = (q ?? "").Trim();
        foreach (var s in _all)
        {
            if (kw == "" || s.Name.Contains(kw, System.StringComparison.OrdinalIgnoreCase)
                        || (s.ClassName ?? "").Contains(kw, System.StringComparison.OrdinalIgnoreCase))
                Filtered.Add(s);
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter(SearchBox.Text);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var vm = StudentList.SelectedItem as StudentViewModel;
        if (vm == null)
        {
            MessageBox.Show("请先在列表中选择一名学生。", "未选择");
            return;
        }
        SelectedStudent = vm;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// With no student selected, the double click is ignored silently, while Ok shows a message.
    /// </summary>
    private void StudentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (StudentList.SelectedItem is StudentViewModel vm)
        {
            SelectedStudent = vm;
            DialogResult = true;
        }
    }
}
