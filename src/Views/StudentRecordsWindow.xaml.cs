/*
 * Shows one student's point records in a grid and lets the user filter them by date, edit them and
 * delete them one at a time or in bulk. On load it fetches the student's records from the API and
 * shows only the newest 20. Any date filter switches to an unbounded, date-filtered list. The view
 * model gets the delete and edit methods as callbacks, and each of them re-fetches the list after
 * it runs. Window size and column widths are read from the shared card settings when the window
 * opens and written back when it closes.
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

public partial class StudentRecordsWindow : Window
{
    private readonly StudentViewModel _student;
    private readonly MainViewModel _main;
    private readonly StudentRecordsVm _vm;

    /// <summary>
    /// `main` can be null at the call site, but it is stored without a check; the edit path reads
    /// `_main.Rules` directly.
    /// </summary>
    public StudentRecordsWindow(StudentViewModel student, MainViewModel? main)
    {
        InitializeComponent();

        _student = student;
        _main = main!;
        Header.Text = $"{student.Name}（{student.ClassName}）的积分记录";

        // The four delegates let the view model's commands call back into this window, which owns
        // the API calls and the message boxes.
        _vm = new StudentRecordsVm(DeleteRecordAsync, DeleteSelectedAsync, EditByRuleAsync, EditCustomAsync);
        DataContext = _vm;
        var cs = CardSettingsService.Current;
        Width = cs.StudentRecordsWindowWidth;
        Height = cs.StudentRecordsWindowHeight;
        // Both handlers run on `Loaded`. The async one gives control back at its first await, so
        // the column widths may be restored before the records arrive.
        Loaded += async (_, _) => await LoadDefaultAsync();
        Loaded += (_, _) => RestoreColumnWidths();
        Closing += (_, _) => SaveLayout();
    }

    private void RestoreColumnWidths()
    {
        var widths = CardSettingsService.Current.StudentRecordsColumnWidths;
        // With no saved widths, the XAML column widths stay in effect.
        if (widths.Count == 0) return;
        foreach (var col in RecordsGrid.Columns)
        {
            var h = col.Header as string;
            // Widths are keyed by header text, so a column whose header is not a string is never
            // restored. Saved widths under 20 are ignored so that a collapsed column does not come
            // back invisible.
            if (h != null && widths.TryGetValue(h, out var w) && w >= 20)
                col.Width = new DataGridLength(w);
        }
    }

    private void SaveLayout()
    {
        var cs = CardSettingsService.Current;
        var widths = cs.StudentRecordsColumnWidths;
        // The saved map is cleared and rebuilt, so a column removed from the grid drops out of the
        // settings.
        widths.Clear();
        foreach (var col in RecordsGrid.Columns)
        {
            var h = col.Header as string;
            if (h != null && col.ActualWidth >= 20)
                widths[h] = col.ActualWidth;
        }
        // A size is only stored above 400×300, so a window closed while tiny does not reopen tiny.
        if (ActualWidth > 400) cs.StudentRecordsWindowWidth = ActualWidth;
        if (ActualHeight > 300) cs.StudentRecordsWindowHeight = ActualHeight;
        CardSettingsService.Save();
    }

    private async Task LoadDefaultAsync()
    {
        try
        {
            _vm.StatusText = "加载中...";
            var recs = await ApiService.GetStudentRecordsAsync(_student.Model.Id);
            // The default view takes the 20 newest records, sorted by `CreatedAt` descending.
            var items = recs.OrderByDescending(r => r.CreatedAt).Take(20).ToList();
            _vm.SetRecords(items);
            _vm.StatusText = $"最近 {_vm.Records.Count} 条记录";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "加载失败"); }
    }

    private async Task ReloadAsync()
    {
        // With no date bounds, reloading falls back to the 20-record default view instead of
        // listing everything.
        if (_vm.StartDate == null && _vm.EndDate == null)
        {
            await LoadDefaultAsync();
            return;
        }
        try
        {
            _vm.StatusText = "加载中...";
            var recs = await ApiService.GetStudentRecordsAsync(_student.Model.Id);
            if (_vm.StartDate != null) recs = recs.Where(r => r.CreatedAt >= _vm.StartDate.Value).ToList();
            // Adding one day makes the end date inclusive: an end date of day D keeps records
            // stamped up to the start of day D+1.
            if (_vm.EndDate != null) recs = recs.Where(r => r.CreatedAt <= _vm.EndDate.Value.AddDays(1)).ToList();
            recs = recs.OrderByDescending(r => r.CreatedAt).ToList();
            _vm.SetRecords(recs);
            _vm.StatusText = $"共 {_vm.Records.Count} 条记录";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "刷新失败"); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>
    /// This does the same as the filtered branch of `ReloadAsync` but has no fallback. With both
    /// dates empty it lists every record, not just the newest 20.
    /// </summary>
    private async void SearchByDate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _vm.StatusText = "加载中...";
            var recs = await ApiService.GetStudentRecordsAsync(_student.Model.Id);
            if (_vm.StartDate != null) recs = recs.Where(r => r.CreatedAt >= _vm.StartDate.Value).ToList();
            if (_vm.EndDate != null) recs = recs.Where(r => r.CreatedAt <= _vm.EndDate.Value.AddDays(1)).ToList();
            recs = recs.OrderByDescending(r => r.CreatedAt).ToList();
            _vm.SetRecords(recs);
            _vm.StatusText = $"共 {_vm.Records.Count} 条记录";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "查询失败"); }
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        _vm.StartDate = null;
        _vm.EndDate = null;
        // Resetting also clears the record-kind filter, then returns to the 20-record default
        // view.
        _vm.RecordsFilter = RecordFilterKind.All;
        await LoadDefaultAsync();
    }

    private async Task DeleteRecordAsync(RecordRow row)
    {
        if (MessageBox.Show($"确认删除该条记录（{row.Rec.StudentName} {row.ScoreText}）？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // After a delete, the reload keeps whatever date range is currently set.
        try { await ApiService.DeleteRecordAsync(row.Rec.Id); await ReloadAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
    }

    private async Task EditByRuleAsync(RecordRow row) => await EditAsync(row, false);

    private async Task EditCustomAsync(RecordRow row) => await EditAsync(row, true);

    private async Task EditAsync(RecordRow? row, bool custom)
    {
        if (row == null) return;
        // Permission is checked before the dialog opens. The message box tells the user why
        // nothing happened.
        if (!row.CanEdit) { MessageBox.Show("只能修改本人 30 天内的记录", "无权限"); return; }
        var rules = _main.Rules.ToList();
        var dlg = new EditRecordDialog(row.Rec, rules, custom) { Owner = this };
        // The dialog does the saving itself. This method only refreshes when the dialog reports
        // success.
        if (dlg.ShowDialog() == true)
        {
            try
            {
                await ReloadAsync();
                // The student list refresh is started and not awaited, so this method does not
                // wait for it to finish.
                _main?.ReloadStudentsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "刷新失败");
            }
        }
    }

    private async Task DeleteSelectedAsync()
    {
        var selected = _vm.Records.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0) { MessageBox.Show("请先勾选要删除的记录", "提示"); return; }
        // Rows without delete permission are left out rather than failing the whole batch. For
        // example, 5 selected with 3 deletable gives 3 to delete and 2 skipped, and the
        // confirmation mentions both counts.
        var deletable = selected.Where(r => r.CanDelete).ToList();
        var skipped = selected.Except(deletable).ToList();
        if (deletable.Count == 0) { MessageBox.Show($"选中的 {skipped.Count} 条记录均无权限删除（仅限本人 30 天内）", "无权限"); return; }
        var confirmMsg = $"确认删除选中的 {deletable.Count} 条记录？";
        if (skipped.Count > 0) confirmMsg += $"\n（另有 {skipped.Count} 条无权限删除，将跳过）";
        if (MessageBox.Show(confirmMsg, "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            int ok = 0;
            foreach (var r in deletable)
            {
                // A failed delete is swallowed so the rest of the batch still runs. `ok` counts
                // only successes, so if one of 3 fails the final message reports 2.
                try { await ApiService.DeleteRecordAsync(r.Rec.Id); ok++; }
                catch { }
            }
            // The list is reloaded once, after the whole batch, not after each delete.
            await ReloadAsync();
            MessageBox.Show($"已删除 {ok} 条记录", "完成");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
    }
}
