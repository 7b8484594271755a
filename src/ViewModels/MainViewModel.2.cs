using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.Views;
using Microsoft.Win32;

namespace ClassMasterWPF.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public bool IsAdmin => Session.IsAdmin;

    public ObservableCollection<ClassItemViewModel> Classes { get; } = new();
    public ObservableCollection<StudentViewModel> Students { get; } = new();
    public ObservableCollection<Rule> Rules { get; } = new();
    public ObservableCollection<string> Letters { get; } = new();

    [ObservableProperty] private int sortIndex;
    [ObservableProperty] private string filterLetter = "";
    partial void OnSortIndexChanged(int value) => ApplyFilterSort();
    partial void OnFilterLetterChanged(string value) => ApplyFilterSort();

    [RelayCommand]
    private void FilterByLetter(string? letter) => FilterLetter = letter ?? "";

    // 撤销支持（最近一次打分创建的记录 id，用于撤销时删除）
    public List<string> LastRecordIds { get; } = new();
    private readonly List<string> _lastOpNames = new();

    [ObservableProperty] private string statusText = "就绪";
    private string _classSummary = "";
    private List<StudentViewModel> _all = new();
    internal bool _bulk;

    [RelayCommand]
    public async Task LoadAsync()
    {
        StatusText = "正在加载数据...";
        try
        {
            var clsList = await ApiService.GetClassesAsync();
            var (selected, _) = await ApiService.GetPreferencesAsync();
            // Classes are re-added with IsSelected false while _bulk is set, so each item's
            // OnChanged does not trigger a student reload per class; one reload runs after the
            // list is rebuilt.
            _bulk = true;
            Classes.Clear();
            foreach (var c in clsList)
            {
                // A null preference list means every class is shown; otherwise only classes whose
                // Id is in the saved selection are listed.
                if (selected == null || selected.Contains(c.Id))
                    Classes.Add(new ClassItemViewModel { Id = c.Id, Name = c.ClassName, IsSelected = false, OnChanged = () => { _ = ReloadStudentsAsync(); } });
            }
            _bulk = false;
            Rules.Clear();
            foreach (var r in await ApiService.GetRulesAsync()) Rules.Add(r);

            await ReloadStudentsAsync();
            LoadAvatars();
        }
        catch (Exception ex)
        {
            StatusText = "";
            MessageBox.Show(ex.Message, "加载失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public async Task ReloadStudentsAsync()
    {
        // While a bulk change of class selection is in progress, each class toggle would call this
        // method; returning here collapses them into the single reload that follows.
        if (_bulk) return;
        try
        {
            var selectedClasses = Classes.Where(c => c.IsSelected).ToList();
            // 缓存旧的头像，避免刷新时头像闪烁
            var oldAvatars = _all.ToDictionary(s => s.Model.Id, s => s.AvatarImage);
            _all.Clear();
            foreach (var cls in selectedClasses)
            {
                var list = await ApiService.GetStudentsAsync(cls.Name);
                foreach (var s in list)
                {
                    var vm = new StudentViewModel(s);
                    if (oldAvatars.TryGetValue(s.Id, out var img) && img != null)
                    {
                        vm.AvatarImage = img;
                    }
                    _all.Add(vm);
                }
            }

            // 计算排名（相同分数并列）
            ComputeRanks();

            _classSummary = selectedClasses.Count > 0
                ? $"{string.Join("、", selectedClasses.Select(c => c.Name))} 共 {_all.Count} 名学生"
                : "未选择班级";

            ApplyFilterSort();
            LoadAvatars();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "刷新学生失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ComputeRanks()
    {
        // lastScore starts at int.MinValue so the first student always opens rank 1. Ties share a
        // rank and the next distinct score takes its position: scores 90, 90, 80 give ranks 1, 1,
        // 3.
        int rank = 0, lastScore = int.MinValue, position = 0;
        foreach (var s in _all.OrderByDescending(s => s.TotalScore))
        {
            position++;
            if (s.TotalScore != lastScore) { rank = position; lastScore = s.TotalScore; }
            s.Rank = rank;
        }
    }

    private void ApplyFilterSort()
    {
        IEnumerable<StudentViewModel> q = _all;
        // Only the first character of FilterLetter is compared, and an empty filter shows every
        // loaded student.
        if (!string.IsNullOrEmpty(FilterLetter)) q = q.Where(s => s.FirstLetter == FilterLetter[0]);

        // Index 1 sorts by letter then name, 2 by score descending, and any other value falls back
        // to class, letter, name.
        IOrderedEnumerable<StudentViewModel> ordered = SortIndex switch
        {
            1 => q.OrderBy(s => s.FirstLetter).ThenBy(s => s.Name),
            2 => q.OrderByDescending(s => s.TotalScore),
            _ => q.OrderBy(s => s.ClassName).ThenBy(s => s.FirstLetter).ThenBy(s => s.Name)
        };
        q = ordered;

        Students.Clear();
        foreach (var s in q) Students.Add(s);

        Letters.Clear();
        // Letters are built from all loaded students, not the filtered list, so picking a letter
        // never removes the other letter buttons.
        foreach (var l in _all.Select(s => s.FirstLetter.ToString()).Distinct().OrderBy(l => l))
            Letters.Add(l);

        var summary = string.IsNullOrEmpty(_classSummary) ? $"共 {_all.Count} 名学生" : _classSummary;
        StatusText = $"{summary}，欢迎 {Session.Username}（{Session.Role}）　当前显示 {Students.Count} 名";
    }

    private bool _avatarsRefreshed;

    private void LoadAvatars()
    {
        foreach (var s in _all)
        {
            // Students that already have an image, including ones carried over from the previous
            // reload, are not fetched again.
            if (s.AvatarImage != null) continue;
            var vm = s;  // 捕获当前引用
            // Each avatar is fetched off the UI thread, and the image is assigned back through the
            // dispatcher because the bound property must change on the UI thread. Fetch order and
            // completion are not awaited.
            _ = Task.Run(async () =>
            {
                var img = await AvatarService.GetAvatarAsync(vm.Model, false);
                if (img != null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() => vm.AvatarImage = img);
                }
            });
        }
    }

    [RelayCommand]
    private async Task RefreshAvatarsAsync()
    {
        // The flag is per view model instance and is never reset here, so the forced refresh can
        // run only once until a new session creates a new instance.
        if (_avatarsRefreshed)
        {
            MessageBox.Show("每次登录只能强制刷新一次头像（防止过度消耗 OSS 流量费用），如需再次刷新请重新登录。", "提示");
            return;
        }
        _avatarsRefreshed = true;
        Services.CacheService.ClearAvatars();
        foreach (var s in _all)
        {
            // Images are cleared before reloading so the reload's avatar cache finds nothing to
            // carry over and LoadAvatars fetches every student again.
            s.AvatarImage = null;
        }
        await ReloadStudentsAsync();
        LoadAvatars();
        StatusText = "头像缓存已清空并重新加载";
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        StatusText = "正在刷新数据...";
        try
        {
            Rules.Clear();
            foreach (var r in await ApiService.GetRulesAsync()) Rules.Add(r);
            await ReloadStudentsAsync();
            StatusText = "数据已刷新";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "刷新失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // 全选/全不选/反选
    [RelayCommand]
    private void SelectAll() { foreach (var s in Students) s.IsSelected = true; }
    [RelayCommand]
    private void SelectNone() { foreach (var s in Students) s.IsSelected = false; }
    [RelayCommand]
    private void Invert() { foreach (var s in Students) s.IsSelected = !s.IsSelected; }

    [RelayCommand]
    private void SelectAllClasses()
    {
        // Same batching as in LoadAsync: suppress the per-class reload and run one reload after
        // all flags are set.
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
        // Counselors are blocked here because a draw goes straight into batch scoring.
        if (Session.Role == "counselor")
        {
            MessageBox.Show("辅导员不能进行随机抽选及后续加减分操作", "权限不足");
            return;
        }
        var all = Students.ToList();
        if (all.Count == 0) { MessageBox.Show("当前没有学生", "提示"); return; }

        var win = new RandomPickWindow(all) { Owner = Application.Current.MainWindow };
        if (win.ShowDialog() == true)
        {
            if (win.Picked is { Count: > 0 })
            {
                var keep = win.Picked.Select(p => p.Model.Id).ToHashSet();
                // Selection is replaced, not added to, so batch scoring applies only to the drawn
                // students.
                foreach (var s in Students) s.IsSelected = keep.Contains(s.Model.Id);
                StatusText = $"随机抽中 {win.Picked.Count} 名学生";
                // 自动弹出批量打分窗口
                await BatchScoreAsync();
            }
        }
    }

    [RelayCommand]
    public void OpenScore(StudentViewModel? s)
    {
        if (s == null) return;
        try
        {
            var dlg = new ScoreDialog(s, Rules.ToList()) { Owner = Application.Current.MainWindow };
            dlg.ShowDialog();
            // Only a scoring that returns a created record id replaces the undo state; otherwise
            // the previous undo entry is kept while the list still reloads.
            if (dlg.Changed)
            {
                // 记录撤销ID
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
        var selected = Students.Where(s => s.IsSelected).ToList();
        if (selected.Count == 0) { MessageBox.Show("请先勾选学生", "提示"); return; }
        var dlg = new BatchScoreDialog(selected, Rules.ToList()) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() == true)
        {
            if (dlg.CreatedIds is { Count: > 0 })
            {
                // 记录撤销ID
                LastRecordIds.Clear();
                // Undo covers only the latest scoring operation; each new one discards the ids of
                // the one before.
                LastRecordIds.AddRange(dlg.CreatedIds);
                _lastOpNames.Clear();
                _lastOpNames.AddRange(selected.Select(s => s.Name));

                // 可视化弹通知
                ScoreNoticeWindow.ShowNotice(selected.Select(s => (s.Name, dlg.AppliedScore, dlg.AppliedReason)).ToList());
                await ReloadStudentsAsync();
                StatusText = $"批量打分完成（{selected.Count} 人），可撤销";
            }
        }
    }

    [RelayCommand]
    private async Task UndoAsync()
    {
        if (LastRecordIds.Count == 0) { MessageBox.Show("没有可撤销的操作", "提示"); return; }
        if (MessageBox.Show($"确认撤销上一步操作（{LastRecordIds.Count} 条记录）？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        int fail = 0;
        var undoNames = _lastOpNames.ToList();
        var undoCount = LastRecordIds.Count;
        // The list is copied so the loop is not affected by later clearing. A failed delete is
        // counted and the loop continues with the rest.
        foreach (var id in LastRecordIds.ToList())
        {
            try { await ApiService.DeleteRecordAsync(id); }
            catch { fail++; }
        }
        // Undo state is cleared even when some deletes failed, so those records cannot be retried
        // through undo.
        LastRecordIds.Clear();
        _lastOpNames.Clear();
        await ReloadStudentsAsync();
        StatusText = fail == 0 ? "已撤销上一步操作" : $"撤销完成，{fail} 条删除失败";
        // The undo notice is shown only when every record was deleted.
        if (fail == 0 && undoNames.Count > 0)
            ScoreNoticeWindow.ShowUndo(undoNames, undoCount);
    }

    [RelayCommand]
    private void EditStudent(StudentViewModel s)
    {
        var dlg = new EditStudentWindow(s, Classes.Select(c => c.Name).ToList()) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() == true) _ = ReloadStudentsAsync();
    }

    [RelayCommand]
    private async Task UploadAvatarAsync(StudentViewModel s)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择头像图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp"
        };
        if (dlg.ShowDialog() != true) return;

        // 校验文件大小 ≤ 100KB
        var fileInfo = new FileInfo(dlg.FileName);
        // 102400 bytes is 100 KB at 1024 bytes per KB; a 150000-byte file is rejected and shown as
        // 146.5 KB.
        if (fileInfo.Length > 102400L)
        {
            MessageBox.Show($"头像文件不能超过 100KB（当前 {fileInfo.Length / 1024.0:F1} KB）", "文件过大");
            return;
        }

        try
        {
            StatusText = "正在上传 " + s.Name + " 的头像...";
            var ok = await AvatarService.UploadAvatarAsync(s.Model, dlg.FileName);
            if (ok)
            {
                // 直接把本地文件加载给界面显示，不依赖 OSS 返回（PUT 可能为空）
                s.AvatarImage = AvatarService.LoadFile(dlg.FileName);
                StatusText = "已更新 " + s.Name + " 的头像";
            }
            else
            {
                MessageBox.Show("OSS 上传失败，请检查网络", "错误");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "上传失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenHistory()
    {
        new HistoryWindow(this) { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand]
    private void OpenRules()
    {
        new RuleManagerWindow { Owner = Application.Current.MainWindow }.ShowDialog();
        // LoadAsync rebuilds the class list with nothing selected, so the student list empties
        // after the rules window closes.
        _ = LoadAsync();  // 规则可能有增删改，刷新一次
    }

    [RelayCommand]
    private void OpenSeats()
    {
        // The seating window receives the live _all list, which later reloads clear and refill in
        // place.
        new SeatArrangementWindow(_all, Rules.ToList()) { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand]
    private void OpenPersonalCenter()
    {
        new PersonalCenterWindow(this) { Owner = Application.Current.MainWindow }.ShowDialog();
        _ = LoadAsync();
    }

    [RelayCommand]
    private void OpenExport()
    {
        new ExportWindow(Classes.Select(c => c.Name).ToList()) { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void OpenTeachers()
    {
        new TeacherListWindow { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand]
    private void OpenParentQr()
    {
        new ParentQrWindow { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void OpenStudentRecords(StudentViewModel? s)
    {
        if (s == null) return;
        new StudentRecordsWindow(s) { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand]
    private void OpenSettings(string section)
    {
        new CardSettingsWindow(section) { Owner = Application.Current.MainWindow }.ShowDialog();
    }
}

public partial class ClassItemViewModel : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    [ObservableProperty] private bool isSelected;

    public Action? OnChanged { get; set; }
    /// <summary>
    /// Called on every change, so each single toggle reloads students unless MainViewModel._bulk is
    /// set.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => OnChanged?.Invoke();
}
