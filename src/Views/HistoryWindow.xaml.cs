/*
 * Shows every recorded score change, filtered by class. The constructor gives a HistoryViewModel
 * the names of all classes, the names of the classes currently selected, the main view model and a
 * copy of its rules, and the first load waits for the Loaded event. Column widths are read from
 * and written back to CardSettingsService, keyed by column header text. Double-clicking a student
 * name opens that student's records window, and the list reloads when that window closes.
 */
using System.Windows;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

/// <summary>查看全部历史加减分记录——按班级筛选，双击姓名可看该生的成绩记录</summary>
public partial class HistoryWindow : Window
{
    private readonly HistoryViewModel _vm = new();
    private readonly MainViewModel? _main;

    public HistoryWindow(MainViewModel main)
    {
        InitializeComponent();
        _main = main;
        // 只列"当前在桌面卡片上被选中"的班，与卡片顶部下拉保持一致
        var selected = main.Classes.Where(c => c.IsSelected).Select(c => c.Name);
        _vm.InitFilters(main.Classes.Select(c => c.Name), selected);
        _vm.SetMain(main);
        // ToList copies the rule list, so rules added to main after this window opens are not seen
        // here.
        _vm.SetRules(main.Rules.ToList());
        DataContext = _vm;
        // MarkReady runs before the first LoadAsync. Until Loaded fires, ClassFilter_Changed does
        // nothing, so selection changes raised while the filters are being set up do not start
        // early loads.
        Loaded += async (_, _) => { _vm.MarkReady(); await _vm.LoadAsync(); };
        Loaded += (_, _) => RestoreColumnWidths();
        Closing += (_, _) => SaveColumnWidths();
    }

    // 点击顶部的"查看申诉"
    private void Appeals_Click(object sender, RoutedEventArgs e)
    {
        new AppealWindow { Owner = this }.Show();
    }

    // 班级筛选变了就重拉一次
    private void ClassFilter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The load is started and not awaited, so the handler returns at once.
        if (IsLoaded) _ = _vm.LoadAsync();
    }

    /// <summary>打开窗口时把上次记住的列宽贴上去</summary>
    private void RestoreColumnWidths()
    {
        var w = Services.CardSettingsService.Current.HistoryColumnWidths;
        // An empty map means nothing has been saved yet, so the columns keep their XAML widths.
        if (w.Count == 0) return;
        foreach (var col in RecordGrid.Columns)
        {
            // Only columns with string headers can match. A saved width under 20 is ignored, so a
            // column that was nearly collapsed is not restored at that size.
            if (col.Header is string h && w.TryGetValue(h, out var width) && width >= 20)
                col.Width = new System.Windows.Controls.DataGridLength(width);
        }
    }

    /// <summary>关窗时把每一列手动调好的宽度记下来，下次打开直接复用</summary>
    private void SaveColumnWidths()
    {
        var w = Services.CardSettingsService.Current.HistoryColumnWidths;
        // The map is cleared first so that headers no longer present do not leave old entries
        // behind.
        w.Clear();
        foreach (var col in RecordGrid.Columns)
        {
            if (col.Header is string h && col.ActualWidth >= 20) w[h] = col.ActualWidth;
        }
        Services.CardSettingsService.Save();
    }

    /// <summary>双击学生姓名 → 打开该生的成绩记录窗口</summary>
    private void StudentName_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        // Only elements whose DataContext is a RecordRow open a window.
        if (sender is not System.Windows.FrameworkElement fe || fe.DataContext is not RecordRow row) return;
        OpenStudentRecords(row.Rec);
    }

    /// <summary>打开这行对应学生的成绩记录窗口</summary>
    private void OpenStudentRecords(Models.RecordItem rec)
    {
        if (rec == null || string.IsNullOrEmpty(rec.StudentId)) return;
        // If the student is not in main's list, a minimal StudentViewModel is built from the
        // record's id, name and class.
        var stu = _main?.Students.FirstOrDefault(s => s.Model.Id == rec.StudentId)
                  ?? new StudentViewModel(new Models.Student
                  {
                      Id = rec.StudentId, Name = rec.StudentName, ClassName = rec.ClassName
                  });
        var win = new StudentRecordsWindow(stu, _main) { Owner = this };
        // 关掉时（可能在里面补充了备注）刷新一下列表
        win.Closed += async (_, _) => { try { await _vm.LoadAsync(); } catch { } };
        win.Show();
    }

}
