/*
 * Lists students as checkboxes, ticks them from PhoneBagStore under the given label, and writes
 * the whole ticked set back on every tick change. The _loading flag suppresses those writes while
 * the code sets boxes itself, both during construction and in Clear.
 */
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Models;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

/// <summary>手机收纳：今天该班（或合并的几个班）谁已交手机，勾选即记下，按班级标识 + 日期存本地。</summary>
public partial class PhoneBagWindow : Window
{
    private readonly string _label;
    private readonly List<CheckBox> _boxes = new();
    private bool _loading;

    public PhoneBagWindow(List<StudentViewModel> students, string title, MainViewModel main)
    {
        InitializeComponent();
        _label = title;
        Title = $"手机收纳 - {title}";
        HeaderText.Text = $"{title}　{DateTime.Today:yyyy-MM-dd} 手机上交";

        var handed = PhoneBagStore.Load(_label);
        _loading = true;
        foreach (var s in students)
        {
            // IsChecked is set here, before the Checked and Unchecked handlers are attached, so
            // the initial ticks do not trigger a save.
            var cb = new CheckBox
            {
                Content = string.IsNullOrEmpty(s.StatusLabel) ? s.Name : $"{s.Name}（{s.StatusLabel}）",
                Tag = s.Model.Id,
                IsChecked = handed.Contains(s.Model.Id),
                Width = 120,
                Margin = new Thickness(0, 0, 8, 8)
            };
            cb.Checked += (_, _) => SaveTicks();
            cb.Unchecked += (_, _) => SaveTicks();
            _boxes.Add(cb);
            StudentPanel.Children.Add(cb);
        }
        _loading = false;
        UpdateCount();
    }

    private void SaveTicks()
    {
        if (_loading) return;
        // Tag holds the student id, so ids are stored, not display names.
        PhoneBagStore.Save(_label, _boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag));
        UpdateCount();
    }

    private void UpdateCount() =>
        CountText.Text = $"已交 {_boxes.Count(b => b.IsChecked == true)} / {_boxes.Count}";

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Without the flag, each unticked box would save a shrinking set; instead the store is
        // cleared once.
        _loading = true;
        foreach (var b in _boxes) b.IsChecked = false;
        _loading = false;
        PhoneBagStore.Clear(_label);
        UpdateCount();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
