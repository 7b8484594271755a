/*
 * Backs a history screen of score records. The load and search commands fetch recent records from
 * ApiService for the chosen class, sort them newest first and rebuild the bound Records collection
 * as RecordRow wrappers; the search command also narrows the records by date first. The delete
 * commands check each row's CanDelete, ask for confirmation, call the API and then refresh through
 * LoadAsync. SelectedClass starts as the 全部班级 sentinel, which the loads treat as no class filter,
 * and StatusText reports progress and the final count.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

/// <summary>
/// 历史记录 ViewModel：按班级筛选 + 日期范围查询 + 删除操作
/// </summary>
public partial class HistoryViewModel : ObservableObject
{
    /// <summary>
    /// Caps how many rows LoadAsync shows after sorting; SearchByDateAsync does not apply this cap.
    /// </summary>
    private const int DefaultLimit = 100;

    public ObservableCollection<RecordRow> Records { get; } = new();
    public ObservableCollection<string> ClassFilters { get; } = new();

    /// <summary>
    /// 全部班级 is a sentinel: both load commands send a null name list for it instead of a one-class
    /// list.
    /// </summary>
    [ObservableProperty] private string selectedClass = "全部班级";
    [ObservableProperty] private DateTime? startDate;
    [ObservableProperty] private DateTime? endDate;
    [ObservableProperty] private string statusText = "";

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            StatusText = "加载中...";
            // The API receives 70 as its first argument and either null or a one-element list
            // holding the selected class.
            var names = SelectedClass == "全部班级" ? null : new List<string> { SelectedClass };
            var data = await ApiService.GetRecentRecordsAsync(70, names);

            // 本地再按最新时间排序 + 截取上限保险
            var sorted = data.OrderByDescending(r => r.CreatedAt).Take(DefaultLimit).ToList();

            // Records is refilled in place because it is a get-only collection, so any view bound
            // to it keeps the same instance.
            Records.Clear();
            foreach (var r in sorted) Records.Add(new RecordRow(r));
            StatusText = $"共 {Records.Count} 条记录";
        }
        catch (Exception ex)
        {
            // On failure Records keeps its previous contents, because it is only cleared after the
            // fetch succeeds.
            StatusText = "";
            MessageBox.Show(ex.Message, "加载历史记录失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    public async Task SearchByDateAsync()
    {
        try
        {
            StatusText = "加载中...";
            var names = SelectedClass == "全部班级" ? null : new List<string> { SelectedClass };
            var data = await ApiService.GetRecentRecordsAsync(70, names);

            // The dates filter the fetched set locally, so a record the API did not return is
            // never shown, even if it falls inside the range.
            if (StartDate.HasValue)
                data = data.Where(r => r.CreatedAt >= StartDate.Value).ToList();
            // Adding one day lets records from later in the end day pass: with an end date at
            // midnight, anything up to midnight of the next day is kept.
            if (EndDate.HasValue)
                data = data.Where(r => r.CreatedAt <= EndDate.Value.AddDays(1)).ToList();

            data = data.OrderByDescending(r => r.CreatedAt).ToList();
            Records.Clear();
            foreach (var r in data) Records.Add(new RecordRow(r));
            StatusText = $"共 {Records.Count} 条记录";
        }
        catch (Exception ex)
        {
            StatusText = "";
            MessageBox.Show(ex.Message, "查询失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(RecordRow? row)
    {
        if (row == null) return;
        // Permission comes from RecordRow.CanDelete; the message states the rule as own records
        // within 30 days.
        if (!row.CanDelete)
        {
            MessageBox.Show("只能删除本人 30 天内的记录", "无权限");
            return;
        }
        var r = MessageBox.Show($"确认删除该条记录（{row.Rec.StudentName} {row.ScoreText}）？", "确认",
            MessageBoxButton.YesNo);
        if (r != MessageBoxResult.Yes) return;
        try
        {
            await ApiService.DeleteRecordAsync(row.Rec.Id);
            // Reloading through LoadAsync drops any date filter applied by SearchByDateAsync, so
            // afterwards the list shows the unfiltered recent records.
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var selected = Records.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("请先勾选要删除的记录", "提示");
            return;
        }
        // Example: 5 ticked rows, 2 of them without permission, give 3 deletable and 2 skipped;
        // the prompt asks about 3 and mentions the 2 that will be skipped.
        var deletable = selected.Where(r => r.CanDelete).ToList();
        var skipped = selected.Except(deletable).ToList();
        if (deletable.Count == 0)
        {
            MessageBox.Show($"选中的 {skipped.Count} 条记录均无权限删除（仅限本人 30 天内）", "无权限");
            return;
        }
        var msg = $"确认删除选中的 {deletable.Count} 条记录？";
        if (skipped.Count > 0) msg += $"\n（另有 {skipped.Count} 条无权限删除，将跳过）";
        var r = MessageBox.Show(msg, "确认", MessageBoxButton.YesNo);
        if (r != MessageBoxResult.Yes) return;
        try
        {
            int ok = 0;
            foreach (var row in deletable)
            {
                // A failed delete is swallowed and not counted, so ok can be lower than
                // deletable.Count while the loop goes on with the remaining rows.
                try { await ApiService.DeleteRecordAsync(row.Rec.Id); ok++; } catch { }
            }
            await LoadAsync();
            MessageBox.Show($"已删除 {ok} 条记录", "完成");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
    }

    /// <summary>
    /// The sentinel always goes first. Only the first selected name is used, and an empty sequence
    /// or an empty first name falls back to the sentinel. That name is not checked against
    /// allClassNames.
    /// </summary>
    public void InitFilters(IEnumerable<string> allClassNames, IEnumerable<string> selectedClassNames)
    {
        ClassFilters.Clear();
        ClassFilters.Add("全部班级");
        foreach (var n in allClassNames) ClassFilters.Add(n);
        var first = selectedClassNames.FirstOrDefault();
        SelectedClass = string.IsNullOrEmpty(first) ? "全部班级" : first;
    }
}
