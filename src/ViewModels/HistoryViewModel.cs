/*
 * Backs the record history list: LoadAsync and SearchByDateAsync both fetch one 70-day page from
 * ApiService for the selected class and FilterKind, narrow it in memory with RecordFilter and fill
 * Records through SetRows. _dateMode remembers which of the two ran last, so ReloadAsync repeats
 * it when the filter kind or page size changes. Those reloads are skipped until MarkReady is
 * called. The delete and edit commands check the row's permission flag, ask the user to confirm,
 * call the API and then run LoadAsync, which switches the view back out of date mode.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.Views;

namespace ClassMasterWPF.ViewModels;

public partial class HistoryViewModel : ObservableObject
{
    public ObservableCollection<RecordRow> Records { get; } = new();
    public ObservableCollection<string> ClassFilters { get; } = new();

    [ObservableProperty] string selectedClass = "全部班级";
    [ObservableProperty] DateTime? startDate;
    [ObservableProperty] DateTime? endDate;
    [ObservableProperty] string statusText = "";
    /// <summary>
    /// Each change runs OnFilterKindChanged, including the programmatic fallback to All inside the
    /// load methods.
    /// </summary>
    [ObservableProperty] RecordFilterKind filterKind = RecordFilterKind.Deduction;
    // 这台机器的后端有没有持久化 rule_id（决定「自定义赋分」能不能精确过滤）
    [ObservableProperty] bool canFilterCustom;

    List<Rule> _rules = new();
    /// <summary>
    /// -1 means no page has been loaded yet; SetRows treats a negative total as an older backend
    /// that gives no count.
    /// </summary>
    int _total = -1;
    /// <summary>
    /// Is true after SearchByDateAsync and false after LoadAsync, so ReloadAsync re-runs whichever
    /// query produced the current rows.
    /// </summary>
    bool _dateMode;
    int _pageSize = 50;
    /// <summary>
    /// The two flags act as a radio pair; only the one being set to true changes _pageSize, so
    /// clearing the other flag never triggers a second reload.
    /// </summary>
    [ObservableProperty] bool load50 = true;
    [ObservableProperty] bool load100 = false;

    // 切分类立刻重新拉取（对齐换班逻辑）；还没初始化完（_ready=false）不触发
    partial void OnFilterKindChanged(RecordFilterKind value)
    {
        if (!_ready) return;
        _ = ReloadAsync();
    }

    public string CustomFilterTip => CanFilterCustom
        ? "自定义赋分 = 不是用规则打的，而是老师自己填的分值与理由"
        : "需要先把后端更新到最新版，才能按「自定义赋分」筛选";
    partial void OnCanFilterCustomChanged(bool value) => OnPropertyChanged(nameof(CustomFilterTip));

    public void SetRules(List<Rule> rules) => _rules = rules ?? new List<Rule>();
    MainViewModel? _main;
    public void SetMain(MainViewModel main) => _main = main;

    partial void OnLoad50Changed(bool value)
    {
        if (value) { _pageSize = 50; _ = ReloadIfReady(); }
    }

    partial void OnLoad100Changed(bool value)
    {
        if (value) { _pageSize = 100; _ = ReloadIfReady(); }
    }

    // 切换每页条数时立刻重新拉取
    // 注意：这些方法在构造期被 MainWindow 的赋值触发，还未进入「已初始化」状态（_ready=false）
    // 直接调会拿到空表头，所以未初始化期间跳过；初始化完成后由 MarkReady() 打开
    bool _ready;
    Task ReloadIfReady() => _ready ? ReloadAsync() : Task.CompletedTask;
    public void MarkReady() => _ready = true;

    Task ReloadAsync() => _dateMode ? SearchByDateAsync() : LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            _dateMode = false;
            StatusText = "加载中...";
            var page = await LoadPageAsync();
            if (page == null) return;
            // Only this list mode is capped at _pageSize (50 or 100) records; the date search
            // below keeps every match.
            List<RecordItem> records = RecordFilter.Apply(page.Records, FilterKind)
                .OrderByDescending(r => r.CreatedAt).Take(_pageSize).ToList();
            _total = page.Total;
            // 后端过滤过了，或者这一页里本身就有 ruleId，就说明这台后端支持按 rule 匹配「自定义赋分」
            CanFilterCustom = page.ServerFiltered || page.Records.Any(r => r.HasRuleIdField);
            // Setting FilterKind here calls OnFilterKindChanged, which reloads with All when
            // _ready is true, so returning early avoids drawing this stale result; before
            // MarkReady the rows are simply left unchanged.
            if (!CanFilterCustom && FilterKind == RecordFilterKind.Custom)
            {
                // 后端没支持时把分类掉到「全部」，避免永远显示空
                FilterKind = RecordFilterKind.All;
                return;
            }
            SetRows(records);
        }
        catch (Exception ex) { StatusText = ""; MessageBox.Show(ex.Message, "加载历史记录失败", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    public async Task SearchByDateAsync()
    {
        try
        {
            _dateMode = true;
            StatusText = "加载中...";
            var page = await LoadPageAsync();
            if (page == null) return;
            var all = RecordFilter.Apply(page.Records, FilterKind).AsEnumerable();
            // Date bounds are applied in memory to the fetched 70-day window.
            if (StartDate.HasValue) all = all.Where(r => r.CreatedAt >= StartDate.Value);
            // An end date at midnight is pushed to the next midnight, so records from anywhere on
            // the chosen end day still pass the <= test.
            if (EndDate.HasValue) all = all.Where(r => r.CreatedAt <= EndDate.Value.AddDays(1));
            _total = page.Total;
            CanFilterCustom = page.ServerFiltered || page.Records.Any(r => r.HasRuleIdField);
            if (!CanFilterCustom && FilterKind == RecordFilterKind.Custom)
            {
                FilterKind = RecordFilterKind.All;
                return;
            }
            var rows = all.OrderByDescending(r => r.CreatedAt).ToList();
            SetRows(rows);
        }
        catch (Exception ex) { StatusText = ""; MessageBox.Show(ex.Message, "查询失败", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    Task<ApiService.RecordPage> LoadPageAsync()
    {
        // The all-classes entry is sent as a null id list, so the request has no class
        // restriction.
        var ids = SelectedClass == "全部班级" ? null
            : new List<string> { SelectedClass };
        return ApiService.GetRecentRecordsPageAsync(70, ids, FilterKind);
    }

    void SetRows(List<RecordItem> rows)
    {
        Records.Clear();
        foreach (var r in rows) Records.Add(new RecordRow(r));
        if (FilterKind == RecordFilterKind.All)
            StatusText = $"共 {Records.Count} 条记录";
        else
        {
            var label = RecordFilter.Label(FilterKind);
            // For example, a total of 120 with 50 rows shown gives the "total, showing latest"
            // text, and a total of 30 with 30 rows gives the plain count.
            if (_total >= 0 && _total > Records.Count)
                StatusText = $"{label}：共 {_total} 条，显示最近 {Records.Count} 条";
            else if (_total >= 0)
                StatusText = $"{label}：{Records.Count} 条";
            else
                StatusText = $"{label}：{Records.Count} 条（后端未升级，仅在已加载记录中筛选）";
        }
    }

    [RelayCommand]
    async Task DeleteAsync(RecordRow row)
    {
        if (row == null) return;
        if (!row.CanDelete) { MessageBox.Show("只能删除本人 30 天内的记录", "无权限"); return; }
        if (MessageBox.Show($"确认删除该条记录（{row.Rec.StudentName} {row.ScoreText}）？",
                "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            await ApiService.DeleteRecordAsync(row.Rec.Id);
            // Reloads in list mode even if the user was viewing a date search.
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
    }

    [RelayCommand]
    async Task DeleteSelectedAsync()
    {
        var selected = Records.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0) { MessageBox.Show("请先勾选要删除的记录", "提示"); return; }

        var allowed = selected.Where(r => r.CanDelete).ToList();
        // These are the selected rows without CanDelete; they are only counted in the messages and
        // are never sent to the API.
        var denied = selected.Except(allowed).ToList();
        if (allowed.Count == 0)
        {
            MessageBox.Show($"选中的 {denied.Count} 条记录均无权限删除（仅限本人 30 天内）", "无权限");
            return;
        }

        var msg = $"确认删除选中的 {allowed.Count} 条记录？";
        if (denied.Count > 0) msg += $"\n（另有 {denied.Count} 条无权限删除，将跳过）";
        if (MessageBox.Show(msg, "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        try
        {
            int ok = 0;
            foreach (var r in allowed)
            {
                // A failure on one record is swallowed so the rest still get deleted, and ok
                // counts only the calls that succeeded.
                try { await ApiService.DeleteRecordAsync(r.Rec.Id); ok++; }
                catch { /* skip */ }
            }
            await LoadAsync();
            MessageBox.Show($"已删除 {ok} 条记录", "完成");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
    }

    [RelayCommand]
    void ClearSelection()
    {
        foreach (var r in Records) r.IsSelected = false;
    }

    public void InitFilters(IEnumerable<string> allClassNames, IEnumerable<string> selectedClassNames)
    {
        ClassFilters.Clear();
        ClassFilters.Add("全部班级");
        foreach (var name in allClassNames) ClassFilters.Add(name);
        var s = selectedClassNames.FirstOrDefault();
        // Uses only the first selected class name, and falls back to the all-classes entry when
        // none is given.
        SelectedClass = string.IsNullOrEmpty(s) ? "全部班级" : s;
    }

    /// <summary>改为「按当前规则」重新计算这条记录</summary>
    [RelayCommand]
    private Task EditByRuleAsync(RecordRow row) => EditAsync(row, custom: false);

    /// <summary>改为「自定义赋分」（手动填分值 / 说明）</summary>
    [RelayCommand]
    private Task EditCustomAsync(RecordRow row) => EditAsync(row, custom: true);

    private async Task EditAsync(RecordRow row, bool custom)
    {
        if (row == null) return;
        if (!row.CanEdit) { MessageBox.Show("只能修改本人 30 天内的记录", "无权限"); return; }

        // The dialog is modal; only a true result leads to a refresh, and cancelling leaves both
        // lists untouched.
        var dialog = new EditRecordDialog(row.Rec, _rules, custom) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        // 数据变了，整个历史列表 + 学生积分都要刷新
        try
        {
            await LoadAsync();
            // The edit can change a student's score, so the main view's student list is reloaded
            // too.
            _main?.ReloadStudentsAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "刷新失败"); }
    }
}
