/*
 * Main window view model: it loads the user's classes, preferences and rules through ApiService
 * and rebuilds the student list from the ticked classes. It then exposes a filtered, sorted view
 * of those students, along with commands for scoring, undo, status changes, avatars, updates and
 * the other windows. Ticking a class calls ReloadStudentsAsync, which fills _all, ranks it, and
 * hands off to ApplyFilterSort. ApplyFilterSort copies a subset into Students and rewrites Letters
 * and StatusText. The _bulk flag and _reloadGate merge bursts of reload requests into at most one
 * running load plus one follow-up. LoadAsync is the entry point and also starts the minute timer;
 * UndoAsync relies on the record ids kept by the last scoring dialog.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.Views;

namespace ClassMasterWPF.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Computed from Session on every read; nothing in this class raises a change notification for
    /// it.
    /// </summary>
    public bool IsAdmin => ClassMasterWPF.Services.Session.IsAdmin;

    // 辅导员无高级移动功能
    public bool CanMoveClass => ClassMasterWPF.Services.Session.Role != "counselor";
    /// <summary>
    /// Only ticked entries decide which students ReloadStudentsCoreAsync fetches.
    /// </summary>
    public ObservableCollection<ClassItemViewModel> Classes { get; } = new();
    /// <summary>
    /// Derived list, cleared and refilled by ApplyFilterSort, so direct edits are lost at the next
    /// filter, sort or reload.
    /// </summary>
    public ObservableCollection<StudentViewModel> Students { get; } = new();
    public ObservableCollection<Rule> Rules { get; } = new();
    /// <summary>
    /// Built from all loaded students, not only the visible ones, so letter buttons stay while a
    /// letter filter is active.
    /// </summary>
    public ObservableCollection<string> Letters { get; } = new();

    /// <summary>
    /// Empty means no filter; only the first character is compared against each student's
    /// FirstLetter.
    /// </summary>
    [ObservableProperty] private string filterLetter = "";
    /// <summary>
    /// Any value other than 1 or 2 falls through to the default class, letter, name order.
    /// </summary>
    [ObservableProperty] private int sortIndex;   // 0 学号(班级/首字母/姓名) 1 姓名拼音 2 总分
    [ObservableProperty] private string statusText = "就绪";

    /// <summary>检测到新版本时后台自动检查可点亮的顶栏提示</summary>
    [ObservableProperty] private bool hasUpdate;
    [ObservableProperty] private string updateTip = "检查是否有新版本，可一键更新并自动重启";

    /// <summary>
    /// Ids of the records created by the last scoring action; each new scoring replaces the list
    /// rather than appending, and UndoAsync deletes exactly these.
    /// </summary>
    public List<string> LastRecordIds { get; } = new();
    /// <summary>
    /// Names of the students behind LastRecordIds, kept only for the undo notice.
    /// </summary>
    private readonly List<string> _lastOpNames = new();
    private bool _avatarsRefreshed;   // 每次登录限制手动刷新头像一次（防 OSS 流量费）
    private string _classSummary = "";
    private List<string>? _missingAfterSignin;   // 点名结束后未签到学生；非 null 时附加显示
    /// <summary>
    /// Every student from the ticked classes, one entry per student Id; Students is always a subset
    /// of this.
    /// </summary>
    private List<StudentViewModel> _all = new();

    // 点名（签到）期间：有二维码的学生默认灰色，签到成功变色
    internal bool _bulk;   // 批量改选时挂起 ReloadStudentsAsync，避免连发请求
    /// <summary>
    /// Capacity one: at most one reload runs at a time, and WaitAsync(0) never waits, so a busy
    /// gate is detected at once.
    /// </summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    private bool _reloadPending;

    /// <summary>
    /// ScaninSignals may raise these events off the UI thread, which is why each handler marshals
    /// onto the dispatcher.
    /// </summary>
    public MainViewModel()
    {
        ScaninSignals.SigninStarted += OnSigninStarted;
        ScaninSignals.StudentSigned += OnStudentSigned;
        ScaninSignals.SigninStopped += OnSigninStopped;
    }

    /// <summary>
    /// Generated partial hook: changing SortIndex or FilterLetter re-applies the view immediately.
    /// </summary>
    partial void OnSortIndexChanged(int value) => ApplyFilterSort();

    partial void OnFilterLetterChanged(string value) => ApplyFilterSort();

    // 点名开始：所有带二维码（有 OSS 图片）的学生暗灰
    private void OnSigninStarted()
    {
        // Cleared first so the missing list from an earlier round disappears from the status bar.
        _missingAfterSignin = null;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Only the currently visible Students are dimmed; students hidden by the letter filter
            // are not.
            foreach (var s in Students) s.SigninDimmed = true;
            ApplyFilterSort();
        });
    }

    // 学生扫码成功：按学号/姓名匹配取消灰色
    private bool OnStudentSigned(string studentNo, string studentName) =>
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Matches by student number first (trimmed, case-insensitive), then by exact trimmed
            // name. Only cards still dimmed are checked, so a repeated scan returns false. Every
            // dimmed card with the same name is undimmed. With no Application the result is false.
            bool any = false;
            foreach (var s in Students)
            {
                if (!s.SigninDimmed) continue;
                bool match = !string.IsNullOrWhiteSpace(studentNo) &&
                             string.Equals(s.Model.StudentNumber?.Trim(), studentNo.Trim(), StringComparison.OrdinalIgnoreCase);
                if (!match && !string.IsNullOrWhiteSpace(studentName))
                    match = string.Equals(s.Name?.Trim(), studentName.Trim(), StringComparison.Ordinal);
                if (match) { s.SigninDimmed = false; any = true; }
            }
            return any;
        }) ?? false;

    // 点名停止：灰色清除；保存未签到名单（附加到状态栏，供教师排查）
    private void OnSigninStopped(IReadOnlyList<string> missingNames)
    {
        // A null list becomes empty, which ApplyFilterSort shows as "未签到：无" instead of hiding the
        // tip.
        _missingAfterSignin = missingNames != null ? missingNames.ToList() : new List<string>();
        Application.Current?.Dispatcher.Invoke(() =>
        {
            foreach (var s in Students) s.SigninDimmed = false;
            ApplyFilterSort();
        });
    }

    // —— 状态机：每分钟检查「请假」到时自动恢复（定时器，只用一份、不额外打后端）——
    private System.Windows.Threading.DispatcherTimer? _statusTimer;

    /// <summary>
    /// Idempotent: repeated LoadAsync calls keep the single timer already created.
    /// </summary>
    private void StartStatusTimer()
    {
        if (_statusTimer != null) return;
        _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _statusTimer.Tick += (_, _) =>
        {
            if (_all.Count == 0) return;
            // Only a leave whose until time has passed causes a server reload. Otherwise only the
            // local RefreshStatus pass runs, so an idle minute costs no request.
            bool hasExpired = _all.Any(s => s.Status == "leave" && s.Model.StatusUntilTime is DateTime u && u <= DateTime.Now);
            foreach (var s in _all) s.RefreshStatus();
            if (hasExpired) _ = ReloadStudentsAsync();   // 有学生恢复在读才重载
        };
        _statusTimer.Start();
    }

    /// <summary>
    /// Sent to the server on every status change, used for the local until time, and quoted in the
    /// confirmation text.
    /// </summary>
    private const int LeaveHours = 2;

    [RelayCommand]
    private void FilterByLetter(string letter)
    {
        // A null command parameter becomes empty, which clears the filter.
        FilterLetter = letter ?? "";
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        StatusText = "正在加载数据...";
        try
        {
            var classes = await ApiService.GetClassesAsync();
            var prefs = await ApiService.GetPreferencesAsync();

            // Captured before Classes.Clear so that a reload after closing the rules or
            // personal-center window keeps the user's ticks.
            var ticked = Classes.Where(c => c.IsSelected).Select(c => c.Id).ToHashSet();
            // While true, each IsSelected change below fires OnChanged, but ReloadStudentsAsync
            // returns immediately.
            _bulk = true;   // 先静音各班级的 OnChanged 重载，批量加载完只载一次
            Classes.Clear();
            foreach (var c in classes)
            {
                // 仅显示用户配置选中的班级；未配置选择（首次登录）则显示全部
                if (prefs.classIds != null && !prefs.classIds.Contains(c.Id)) continue;
                Classes.Add(new ClassItemViewModel
                {
                    Id = c.Id,
                    Name = c.ClassName,
                    IsSelected = false,            // 先全部不选，持久化恢复后再统一选中
                    OnChanged = () => _ = ReloadStudentsAsync()
                });
            }
            // 偏好班级：标记并默认选中
            foreach (var c in Classes.Where(c => c.Id == prefs.preferredClassId)) { c.IsPreferred = true; c.IsSelected = true; }
            // 重载前已勾选的班级恢复勾选（关闭规则/个人中心窗口后的重载）
            foreach (var c in Classes.Where(c => ticked.Contains(c.Id))) c.IsSelected = true;
            // Must be reset before the explicit reload below, otherwise that reload would be
            // skipped too.
            _bulk = false;

            Rules.Clear();
            foreach (var r in await ApiService.GetRulesAsync()) Rules.Add(r);

            await ReloadStudentsAsync();                 // 只载一次
            LoadAvatars();
            StartStatusTimer();
        }
        catch (Exception ex)
        {
            // The loading text is cleared so a failed load does not look like it is still running.
            StatusText = "";
            MessageBox.Show(ex.Message, "加载失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public async Task ReloadStudentsAsync()
    {
        // Example: SelectAllClasses ticks five classes under _bulk; the five OnChanged calls
        // return here, and its single explicit call afterwards does the load.
        if (_bulk) return;                              // 批量操作期间统一重载
        // Example: load A is running; clicks B and C both only set _reloadPending. When A ends,
        // the loop runs one more round, which covers both clicks.
        if (!await _reloadGate.WaitAsync(0))            // 正在加载中 → 排队，结束后补一次
        {
            _reloadPending = true;
            return;
        }
        try
        {
            do
            {
                // Reset at the start of each round, so only requests arriving during this round
                // trigger another.
                _reloadPending = false;
                await ReloadStudentsCoreAsync();
            } while (_reloadPending);                   // 期间被点击过 → 再来一轮
        }
        finally { _reloadGate.Release(); }
    }

    private async Task ReloadStudentsCoreAsync()
    {
        try
        {
            // The ticked classes are read afresh each round, so the follow-up round sees the
            // latest ticks.
            var selected = Classes.Where(c => c.IsSelected).ToList();

            // 保留已加载过的头像，避免每次换班级都重新请求、提速加载
            var oldAvatars = _all.GroupBy(s => s.Model.Id)
                                 .ToDictionary(g => g.Key, g => g.First().AvatarImage);

            _all.Clear();
            var seen = new HashSet<string>();
            foreach (var c in selected)
            {
                // One request per ticked class, awaited in turn, keyed by class name rather than
                // Id.
                var list = await ApiService.GetStudentsAsync(c.Name);
                foreach (var s in list)
                {
                    // A student listed in several ticked classes keeps the entry from the first
                    // class in Classes order.
                    if (!seen.Add(s.Id)) continue;   // 跨班去重：跨班授课的学生只保留一份
                    var vm = new StudentViewModel(s);
                    if (oldAvatars.TryGetValue(s.Id, out var img) && img != null) vm.AvatarImage = img;
                    _all.Add(vm);
                }
            }

            ComputeRanks();
            // Example: ticking 一班 and 二班 with 60 students gives "一班、二班 共 60 名学生".
            _classSummary = selected.Count > 0 ? $"{string.Join("、", selected.Select(c => c.Name))} 共 {_all.Count} 名学生" : "未选择班级";
            ApplyFilterSort();
            LoadAvatars();   // 新增的学生加载头像，已有的不变
        }
        catch (Exception ex)
        {
            // Caught here, so the do-while in ReloadStudentsAsync still finishes and releases the
            // gate.
            MessageBox.Show(ex.Message, "刷新学生失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Competition ranking over all loaded students. Example: scores 90, 85, 85, 70 give ranks 1,
    /// 2, 2, 4. Because lastScore starts at int.MinValue, the first student opens rank 1.
    /// </summary>
    private void ComputeRanks()
    {
        var sorted = _all.OrderByDescending(s => s.TotalScore).ToList();
        int lastScore = int.MinValue, lastRank = 0, idx = 0;
        foreach (var s in sorted)
        {
            idx++;
            if (s.TotalScore != lastScore) { lastRank = idx; lastScore = s.TotalScore; }
            s.Rank = lastRank;
        }
    }

    private void ApplyFilterSort()
    {
        IEnumerable<StudentViewModel> q = _all;
        // FirstLetter is a char, compared with the filter string's first character.
        if (!string.IsNullOrEmpty(FilterLetter)) q = q.Where(s => s.FirstLetter == FilterLetter[0]);

        // LINQ ordering is stable, so ties keep _all order; for mode 2, equal totals stay in
        // class-fetch order.
        q = SortIndex switch
        {
            // 0：班级 / 首字母 / 姓名
            1 => q.OrderBy(s => s.FirstLetter).ThenBy(s => s.Name),
            2 => q.OrderByDescending(s => s.TotalScore),
            _ => q.OrderBy(s => s.ClassName).ThenBy(s => s.FirstLetter).ThenBy(s => s.Name)
        };

        // Clear raises a reset and each Add an add notification, so the whole list is redrawn on
        // every call.
        Students.Clear();
        foreach (var s in q) Students.Add(s);

        Letters.Clear();
        foreach (var l in _all.Select(s => s.FirstLetter.ToString()).Distinct().OrderBy(l => l)) Letters.Add(l);

        var summary = string.IsNullOrEmpty(_classSummary) ? $"共 {_all.Count} 名学生" : _classSummary;

        // 点名结束后未签到名单附加在状态栏后面
        string missingTip = "";
        // Example: 7 missing students show the first five names followed by " 等7人".
        if (_missingAfterSignin != null)
            missingTip = _missingAfterSignin.Count == 0 ? "\u3000未签到：无"
                : $"\u3000未签到：{string.Join("、", _missingAfterSignin.Take(5))}" + (_missingAfterSignin.Count > 5 ? $" 等{_missingAfterSignin.Count}人" : "");

        StatusText = $"{summary}，欢迎 {Session.Username}（{Session.Role}）\u3000当前显示 {Students.Count} 名{missingTip}";
    }

    /// <summary>
    /// Starts one background fetch per student without an image, without awaiting any of them. A
    /// result is applied on the UI thread, and a null result leaves the card without an avatar.
    /// </summary>
    private void LoadAvatars()
    {
        foreach (var s in _all)
        {
            if (s.AvatarImage != null) continue;
            var vm = s;
            _ = Task.Run(async () =>
            {
                var img = await AvatarService.GetAvatarAsync(vm.Model, false);
                if (img != null)
                    await Application.Current.Dispatcher.InvokeAsync(() => vm.AvatarImage = img);
            });
        }
    }

    [RelayCommand]
    private async Task RefreshAvatarsAsync()
    {
        // 每次登录限制手动刷新一次，防 OSS 流量费用
        if (_avatarsRefreshed)
        {
            System.Windows.MessageBox.Show("每次登录只能强制刷新一次头像（防止过度消耗 OSS 流量费用），如需再次刷新请重新登录。", "提示");
            return;
        }
        // Set before the work, so a refresh that fails part-way still uses up the one allowed per
        // session.
        _avatarsRefreshed = true;
        CacheService.ClearAvatars();
        // Nulling first means the reload's old-avatar map carries nothing over, so every avatar is
        // fetched again.
        foreach (var s in _all) s.AvatarImage = null;
        await ReloadStudentsAsync();
        LoadAvatars();
        StatusText = "头像缓存已清空并重新加载";
    }

    /// <summary>只刷新学生的加减分/积分统计，不清空选班、班级列表和头像。</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        StatusText = "正在刷新数据...";
        try
        {
            // Unlike LoadAsync, this leaves the class list and ticks alone and only re-reads rules
            // and students.
            Rules.Clear();
            foreach (var r in await ApiService.GetRulesAsync()) Rules.Add(r);
            // Student reload errors are shown by ReloadStudentsCoreAsync itself. If a reload is
            // already running, this call only marks it pending and returns, so "数据已刷新" can appear
            // before the new data does.
            await ReloadStudentsAsync();
            StatusText = "数据已刷新";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "刷新失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only students in normal status get ticked; the rest are unticked. Hidden students are not
    /// touched.
    /// </summary>
    [RelayCommand] private void SelectAll() { foreach (var s in Students) s.IsSelected = s.IsNormal; }
    [RelayCommand] private void SelectNone() { foreach (var s in Students) s.IsSelected = false; }
    /// <summary>
    /// Students not in normal status always end up unticked, whatever their previous tick.
    /// </summary>
    [RelayCommand] private void Invert() { foreach (var s in Students) s.IsSelected = s.IsNormal && !s.IsSelected; }

    [RelayCommand]
    private void SelectAllClasses()
    {
        // Same suppression pattern as LoadAsync: many tick changes, then one reload.
        _bulk = true;
        foreach (var c in Classes) c.IsSelected = true;
        _bulk = false;
        _ = ReloadStudentsAsync();
    }

    [RelayCommand]
    private void ClearAllClasses()
    {
        _bulk = true;
        foreach (var c in Classes) c.IsSelected = false;
        _bulk = false;
        _ = ReloadStudentsAsync();
    }

    [RelayCommand]
    private async Task RandomPickAsync()
    {
        if (Session.Role == "counselor")
        {
            MessageBox.Show("辅导员不能进行随机抽选及后续加减分操作", "权限不足");
            return;
        }

        // The pool is the visible list, so an active letter filter narrows the draw.
        var list = Students.Where(s => s.IsNormal).ToList();
        if (list.Count == 0)
        {
            MessageBox.Show("当前没有可抽选的学生（请假 / 休学 / 入伍的学生不参与抽选）", "提示");
            return;
        }

        var settings = CardSettingsService.Current;
        // The saved set from the previous draw lets the dialog avoid repeats when
        // AvoidLastRandomPick is on.
        var lastSet = LastPickStore.Load("randompick");
        var dlg = new RandomPickWindow(list, settings.AvoidLastRandomPick, lastSet) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() == true && dlg.Picked is { Count: > 0 })
        {
            // 把实际抽到的学生同步为选中状态
            var pickedIds = dlg.Picked.Select(p => p.Model.Id).ToHashSet();
            // Ticks are replaced across the visible list, because BatchScoreAsync scores whatever
            // is ticked.
            foreach (var s in Students)
                s.IsSelected = pickedIds.Contains(s.Model.Id);
            StatusText = $"随机抽中 {dlg.Picked.Count} 名学生";

            // 记住最近一批抽中（不重复抽的状态）
            LastPickStore.Save("randompick", dlg.Drawn.Select(s => s.Model.Id));

            await BatchScoreAsync();
        }
    }

    [RelayCommand]
    public void OpenScore(StudentViewModel s)
    {
        if (s == null) return;
        try
        {
            var dlg = new ScoreDialog(s, Rules.ToList()) { Owner = Application.Current.MainWindow };
            dlg.ShowDialog();
            if (dlg.Changed)
            {
                if (!string.IsNullOrEmpty(dlg.CreatedId))
                {
                    LastRecordIds.Clear();
                    LastRecordIds.Add(dlg.CreatedId);
                    _lastOpNames.Clear();
                    _lastOpNames.Add(s.Name);
                    StatusText = "打分完成，可撤销";
                }
                _ = ReloadStudentsAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "打开打分窗口失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task BatchScoreAsync()
    {
        // Duplicate view models for one Id would otherwise be scored twice.
        var all = Students.Where(s => s.IsSelected).DistinctBy(s => s.Model.Id).ToList();
        if (all.Count == 0) { MessageBox.Show("请先勾选学生", "提示"); return; }

        var selected = all.Where(s => s.IsNormal).ToList();
        // Example: 5 ticked with 2 on leave gives skipped = 2, and the dialog opens for 3.
        int skipped = all.Count - selected.Count;
        if (skipped > 0)
            StatusText = $"已跳过 {skipped} 名请假 / 休学 / 入伍的学生";
        if (selected.Count == 0)
        {
            MessageBox.Show("勾选的学生都是请假 / 休学 / 入伍状态，不参与全体加减分。\n如需单独加减分，请左键点击该学生头像打开加减分窗口。", "提示");
            return;
        }

        var dlg = new BatchScoreDialog(selected, Rules.ToList()) { Owner = Application.Current.MainWindow };
        // Cancelling or creating nothing leaves the previous undo lists intact.
        if (dlg.ShowDialog() == true && dlg.CreatedIds is { Count: > 0 })
        {
            LastRecordIds.Clear();
            LastRecordIds.AddRange(dlg.CreatedIds);
            _lastOpNames.Clear();
            _lastOpNames.AddRange(selected.Select(s => s.Name));
            // 关闭窗口后在屏幕中心短暂显示「XXX 被加减 XX 分，理由为 XXX」
            ScoreNoticeWindow.ShowNotice(selected.Select(s => (s.Name, dlg.AppliedScore, dlg.AppliedReason)).ToList());
            await ReloadStudentsAsync();
            StatusText = $"批量打分完成（{selected.Count} 人），可撤销";
        }
    }

    [RelayCommand]
    private async Task UndoAsync()
    {
        if (LastRecordIds.Count == 0) { MessageBox.Show("没有可撤销的操作", "提示"); return; }
        if (MessageBox.Show($"确认撤销上一步操作（{LastRecordIds.Count} 条记录）？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        int fail = 0;
        var undoNames = _lastOpNames.ToList();
        int undoCount = LastRecordIds.Count;
        // Deletes run one at a time over a copy; a failure is counted and the rest still run.
        foreach (var id in LastRecordIds.ToList())
        {
            try { await ApiService.DeleteRecordAsync(id); }
            catch { fail++; }
        }
        // Cleared even when some deletions failed, so those records cannot be retried through
        // undo.
        LastRecordIds.Clear();
        _lastOpNames.Clear();
        await ReloadStudentsAsync();
        StatusText = fail == 0 ? "已撤销上一步操作" : $"撤销完成，{fail} 条删除失败";
        // 撤销提示强化为醒目样式（红色图标 + 对勾「撤销成功」）
        if (fail == 0 && undoNames.Count > 0)
            ScoreNoticeWindow.ShowUndo(undoNames, undoCount);
    }

    [RelayCommand]
    private void EditStudent(StudentViewModel s)
    {
        // The class choices are only the classes shown in the left list.
        var dlg = new EditStudentWindow(s, Classes.Select(c => c.Name).ToList()) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() == true) _ = ReloadStudentsAsync();
    }

    /// <summary>新增学生：只向「左侧已选勾选的班级」添加</summary>
    [RelayCommand]
    private async Task AddStudentAsync()
    {
        // Non-admins get no message; the command just does nothing.
        if (ClassMasterWPF.Services.Session.Role != "admin") return;   // 仅管理员
        var selected = Classes.Where(c => c.IsSelected).Select(c => c.Name).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("请先在左侧班级列表勾选要添加到的班级", "提示");
            return;
        }
        var dlg = new AddStudentWindow(selected) { Owner = Application.Current.MainWindow };
        // Fires on each save while the dialog stays open, so several additions reload several
        // times.
        dlg.StudentAdded += () => _ = ReloadStudentsAsync();   // 保存成功立即刷新主界面学生列表
        dlg.ShowDialog();
    }

    [RelayCommand]
    private async Task UploadAvatarAsync(StudentViewModel s)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择头像图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp"
        };
        if (dlg.ShowDialog() != true) return;

        var fi = new FileInfo(dlg.FileName);
        // Limit is 102,400 bytes; example: a 120,000-byte file is reported as "117.2 KB".
        if (fi.Length > 100 * 1024)
        {
            MessageBox.Show($"头像文件不能超过 100KB（当前 {fi.Length / 1024.0:F1} KB）", "文件过大");
            return;
        }

        try
        {
            StatusText = $"正在上传 {s.Name} 的头像...";
            bool ok = await AvatarService.UploadAvatarAsync(s.Model, dlg.FileName);
            // A false result and a thrown exception are reported separately; both leave the old
            // avatar in place.
            if (!ok) { MessageBox.Show("OSS 上传失败，请检查网络", "错误"); return; }
            // Shows the local file right away instead of downloading the uploaded copy.
            s.AvatarImage = AvatarService.LoadFile(dlg.FileName);
            StatusText = $"已更新 {s.Name} 的头像";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "上传失败", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // —— 状态机：请假/休学/入伍=不参与抽选、排座、全体加减分；请假自动于2小时后恢复
    [RelayCommand] private Task MarkStudentLeaveAsync(StudentViewModel s) => ChangeStudentStatusAsync(s, "leave");
    [RelayCommand] private Task MarkStudentSuspendAsync(StudentViewModel s) => ChangeStudentStatusAsync(s, "suspend");
    [RelayCommand] private Task MarkStudentEnlistedAsync(StudentViewModel s) => ChangeStudentStatusAsync(s, "enlisted");
    [RelayCommand] private Task RestoreStudentStatusAsync(StudentViewModel s) => ChangeStudentStatusAsync(s, "normal");

    private static string StatusLabelOf(string status) => status switch
    {
        "leave" => "请假",
        "suspend" => "休学",
        "enlisted" => "入伍",
        _ => "在读"
    };

    private async Task ChangeStudentStatusAsync(StudentViewModel s, string status)
    {
        // Setting the status a student already has is a no-op, with no dialog or request.
        if (s == null || s.Status == status) return;

        // 置为非「在读」需二次确认（请假额外提示 2 小时后自动恢复）
        if (status != "normal")
        {
            string extra = status == "leave"
                ? $"设置后 {LeaveHours} 小时后会自动恢复为「在读」，也可以随时右键选择「恢复在读」立即解除。"
                : "需要时右键卡片选择「恢复在读」即可解除。";
            var confirm = MessageBox.Show(
                $"确认将 {s.Name} 设置为「{StatusLabelOf(status)}」状态？\n\n" +
                $"设置后该生不参与排座、全体加减分和随机抽选，卡片上会显示状态标记。\n{extra}",
                "确认状态变更", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK) return;
        }

        try
        {
            StatusText = $"正在更新 {s.Name} 的状态...";
            // LeaveHours is passed for every status, not only leave.
            await ApiService.SetStudentStatusAsync(s.Model.Id, status, LeaveHours);
            // Updated locally instead of reloading. Example: leave set at 14:00 stores until
            // 16:00, and the first timer tick after 16:00 triggers a reload; other statuses clear
            // the until value.
            s.Model.Status = status;
            s.Model.StatusUntil = status == "leave" ? DateTime.Now.AddHours(LeaveHours).ToString("yyyy-MM-ddTHH:mm:ss") : "";
            s.RefreshStatus();
            StatusText = status == "normal"
                ? $"{s.Name} 已恢复为「在读」"
                : $"{s.Name} 已设置为「{StatusLabelOf(status)}」（不参与排座 / 全体加减分 / 随机抽选）";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "设置状态失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>更换班级：将该生转到另一个（可跨学校的）班级</summary>
    [RelayCommand]
    private async Task ChangeStudentClassAsync(StudentViewModel s)
    {
        if (s == null) return;
        // 候选班级：登录用户全部可管理班级，排除当前所在班级
        List<string> candidates;
        try
        {
            // Prefers every class the server offers, sorted by name; if that request fails, it
            // falls back to the local list, which is unsorted and may omit classes hidden by
            // preferences.
            var all = await ApiService.GetClassesAsync();
            candidates = all.Select(c => c.ClassName).Where(n => !string.IsNullOrEmpty(n) && n != s.ClassName)
                            .OrderBy(n => n).ToList();
        }
        catch
        {
            candidates = Classes.Select(c => c.Name).Where(n => n != s.ClassName).ToList();
        }
        if (candidates.Count == 0) { MessageBox.Show("没有可转入的其他班级", "提示"); return; }

        var dlg = new ChangeClassWindow(s.Name, s.ClassName, candidates) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;
        try
        {
            StatusText = $"正在将 {s.Name} 转到 {dlg.SelectedClass}...";
            await ApiService.MoveStudentAsync(s.Model.Id, dlg.SelectedClass);
            StatusText = $"{s.Name} 已转到 {dlg.SelectedClass}";
            // Reload so the moved student drops out of, or into, the ticked classes.
            await ReloadStudentsAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "更换班级失败", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private void OpenScanin()
    {
        var classes = Classes.Where(c => c.IsSelected).Select(c => c.Name).ToList();
        // The window receives the _all list object and the ticked class names, not the filtered
        // view.
        new ScaninWindow(classes, _all) { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand]
    private void OpenHistory()
    {
        new HistoryWindow(this) { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand]
    private void OpenRules()
    {
        // ShowDialog blocks, so LoadAsync runs only after the rule window closes.
        new RuleManagerWindow { Owner = Application.Current.MainWindow }.ShowDialog();
        // LoadAsync rebuilds the class list and ticks again the classes ticked before, and the
        // preferred class.
        _ = LoadAsync();   // 关闭后刷新规则列表（增删改名称后立即同步）
    }

    [RelayCommand]
    private void OpenSeats()
    {
        var selected = Classes.Where(c => c.IsSelected).Select(c => c.Name).ToList();
        // Seat arrangement gets all loaded students plus the ticked class names, regardless of
        // filter.
        new SeatArrangementWindow(_all, Rules.ToList(), selected) { Owner = Application.Current.MainWindow }.Show();
    }

    /// <summary>手机报数册：把左侧勾选的多个班合并成一份笔记打开。</summary>
    [RelayCommand]
    private void OpenPhoneBag()
    {
        var picked = Classes.Where(c => c.IsSelected).Select(c => c.Name).ToList();
        if (picked.Count == 0)
        {
            System.Windows.MessageBox.Show("请先在左侧勾选班级", "提示");
            return;
        }
        // Filtered by each student's own class name; a student kept once by cross-class dedup
        // appears under that class only.
        var students = _all.Where(s => picked.Contains(s.Model.ClassName)).ToList();
        if (students.Count == 0)
        {
            System.Windows.MessageBox.Show("所选班级暂无学生", "提示");
            return;
        }
        // 跨班时多个班级名拼起来作为笔记本标识
        var title = picked.Count == 1 ? picked[0] : string.Join("+", picked);
        new PhoneBagWindow(students, title, this) { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand]
    private void OpenPersonalCenter()
    {
        // 窗口关闭后刷新主界面（分数头像 + 班级列表，修改头像/班级选择会反映）
        new PersonalCenterWindow(this) { Owner = Application.Current.MainWindow }.ShowDialog();
        // Same full LoadAsync as after the rule manager: the ticked classes stay ticked.
        _ = LoadAsync();
    }

    [RelayCommand]
    private void OpenExport()
    {
        // Export is offered every displayed class, not only the ticked ones.
        new ExportWindow(Classes.Select(c => c.Name).ToList()) { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void OpenTeachers()
    {
        new TeacherListWindow { Owner = Application.Current.MainWindow }.Show();
    }

    /// <summary>登录后后台静默检查更新：有新版只点亮顶栏提示。
    /// 启动 4 秒后再查（让程序先加载），并读取上一次更新的结果——失败时弹窗告知。</summary>
    public void BeginSilentUpdateCheck()
    {
        // Fire-and-forget: every failure below is swallowed, and UI work is marshalled through the
        // dispatcher.
        System.Threading.Tasks.Task.Run(async () =>
        {
            await System.Threading.Tasks.Task.Delay(4000);
            string? failCode = null;
            try
            {
                var last = ClassMasterWPF.Services.UpdateService.GetLastUpdateResult();
                // Example: a stored "FAIL 5" yields code "5"; a bare "FAIL" yields "未知".
                if (!string.IsNullOrEmpty(last) && last.StartsWith("FAIL", StringComparison.OrdinalIgnoreCase))
                    failCode = last.Length > 4 ? last.Substring(4).Trim() : "未知";
            }
            catch { }
            UpdateInfo? info = null;
            try { info = await ClassMasterWPF.Services.UpdateService.CheckAsync(); } catch { }

            // If the application is shutting down there is no dispatcher, and the results are
            // dropped.
            var disp = Application.Current?.Dispatcher;
            if (disp == null) return;
            await disp.InvokeAsync(() =>
            {
                if (failCode != null)
                {
                    // 上次自动更新未真正替换文件——明确告知
                    System.Windows.MessageBox.Show(
                        "上一次自动更新未能完成（文件替换错误码 " + failCode + "）。\n\n" +
                        "程序可能仍是旧版本，建议关闭程序后到下载站手动下载最新版覆盖。",
                        "更新未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                if (info != null)
                {
                    UpdateTip = $"发现新版本 v{info.Version}（更新包约 {info.SizeText}），点击查看";
                    HasUpdate = true;
                }
            });
        });
    }

    /// <summary>手动检查更新的入口：先打开更新窗口（更新记录 + 检查/自动重启），关闭后再检查并点亮顶栏提示。</summary>
    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        // The tip is hidden first; if the later check finds nothing or throws, it stays hidden.
        HasUpdate = false;
        new UpdateWindow { Owner = Application.Current.MainWindow }.ShowDialog();
        try
        {
            var info = await UpdateService.CheckAsync();
            if (info != null)
            {
                UpdateTip = $"发现新版本 v{info.Version}（更新包约 {info.SizeText}），点击查看";
                HasUpdate = true;
            }
        }
        catch { }
    }

    [RelayCommand]
    private void OpenStudentRecords(StudentViewModel s)
    {
        if (s == null) return;
        new StudentRecordsWindow(s, this) { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand]
    private void OpenSettings(string section)
    {
        // The section string is passed through so the settings window can open at that part.
        new CardSettingsWindow(section) { Owner = Application.Current.MainWindow }.ShowDialog();
    }
}
