/*
 * Drives a per-student scoring dialog: the constructor splits the given rules into bonus, penalty
 * and record lists, and commands load recent records, delete a record, or add a score by rule or
 * by custom value. Every score command goes through ApplyAsync, which calls the API, stores
 * CreatedId, sets Changed, fires OnScored and then OnDone, and reloads the records. Load errors
 * are swallowed, while scoring and delete errors appear in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

/// <summary>课堂打分/自定义加扣/最近记录的互动窗口 ViewModel</summary>
public partial class ScoreDialogViewModel : ObservableObject
{
    public StudentViewModel Student { get; }
    public List<Rule> BonusRules { get; }
    public List<Rule> PenaltyRules { get; }
    public List<Rule> RecordRules { get; }
    public ObservableCollection<RecordItem> Records { get; } = new();

    [ObservableProperty] private string customScore = "";
    [ObservableProperty] private string remark = "";

    /// <summary>本会话是否产生过加扣分（决定关闭时是否刷新数据）</summary>
    public bool Changed { get; private set; }

    public ScoreDialogViewModel(StudentViewModel student, List<Rule> rules)
    {
        Student = student;
        // Bonus rules sort by ascending score; penalty rules sort by absolute score, so a -1 rule
        // comes before a -5 rule.
        BonusRules = rules.Where(r => r.IsBonus).OrderBy(r => r.Score).ToList();
        PenaltyRules = rules.Where(r => r.IsPenalty).OrderBy(r => Math.Abs(r.Score)).ToList();
        RecordRules = rules.Where(r => r.IsRecord).ToList();
    }

    /// <summary>拉取 最近 20 条加扣记录</summary>
    [RelayCommand]
    public async Task LoadRecordsAsync()
    {
        try
        {
            var recs = await ApiService.GetStudentRecordsAsync(Student.Model.Id);
            // Sorting and the 20-item cap happen on the client; Records is cleared only after the
            // fetch succeeds, so a failed fetch leaves the previous list on screen.
            var top = recs.OrderByDescending(r => r.CreatedAt).Take(20).ToList();
            Records.Clear();
            foreach (var r in top) Records.Add(r);
        }
        catch { /* 加载失败不打断打分流程 */ }
    }

    [RelayCommand]
    private Task RefreshRecordsAsync() => LoadRecordsAsync();

    [RelayCommand]
    private async Task DeleteRecordAsync(RecordItem rec)
    {
        // A null argument, such as no bound item, does nothing.
        if (rec == null) return;
        // 仅本人且 30 天内记录允许删除
        if (rec.TeacherName != Session.Username ||
            (DateTime.Now - rec.CreatedAt).TotalDays > 30)
        {
            System.Windows.MessageBox.Show("只能删除本人 30 天内的记录", "无权限");
            return;
        }
        // Only an explicit Yes continues; after the server delete the list is fetched again rather
        // than edited locally.
        if (System.Windows.MessageBox.Show(
                $"确认删除该条记录（{rec.Reason} {rec.ScoreText}）？",
                "确认", System.Windows.MessageBoxButton.YesNo)
            != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            await ApiService.DeleteRecordAsync(rec.Id);
            await LoadRecordsAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "删除失败");
        }
    }

    /// <summary>快捷加扣：以规则加分</summary>
    [RelayCommand]
    private Task ApplyRuleAsync(Rule rule) =>
        ApplyAsync(() => ApiService.AddRecordByRuleAsync(Student.Model.Id, rule.Id),
                   rule.Score, rule.Name);

    [RelayCommand]
    private Task AddCustomAsync()
    {
        // TryParse rejects blanks and non-numbers, and zero or negatives are refused too, so the
        // sign comes only from the command chosen: this one sends v, DeductCustom sends -v.
        if (!int.TryParse(CustomScore, out int v) || v <= 0)
        {
            System.Windows.MessageBox.Show("请输入正整数分值", "提示");
            return Task.CompletedTask;
        }
        // A blank remark falls back to a default reason; otherwise the remark is trimmed.
        string reason = string.IsNullOrWhiteSpace(Remark) ? "自定义加分" : Remark.Trim();
        return ApplyAsync(() => ApiService.AddRecordCustomAsync(Student.Model.Id, v, reason), v, reason);
    }

    [RelayCommand]
    private Task DeductCustomAsync()
    {
        if (!int.TryParse(CustomScore, out int v) || v <= 0)
        {
            System.Windows.MessageBox.Show("请输入正整数分值", "提示");
            return Task.CompletedTask;
        }
        // Same validation as AddCustom; the score is negated for both the API call and the
        // OnScored callback.
        string reason = string.IsNullOrWhiteSpace(Remark) ? "自定义扣分" : Remark.Trim();
        return ApplyAsync(() => ApiService.AddRecordCustomAsync(Student.Model.Id, -v, reason), -v, reason);
    }

    public Action<string, int, string>? OnScored { get; set; }

    /// <summary>
    /// call returns the new record's id. Changed, OnScored and OnDone happen only on success, and
    /// OnDone runs before the record reload, so the reload may finish after OnDone's handler has
    /// run.
    /// </summary>
    private async Task ApplyAsync(Func<Task<string>> call, int score, string reason)
    {
        try
        {
            CreatedId = await call();
            Changed = true;
            OnScored?.Invoke(Student.Name, score, reason);
            OnDone?.Invoke();
            await LoadRecordsAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "打分失败",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>最近一次创建的记录 ID</summary>
    public string? CreatedId { get; private set; }
    /// <summary>UI 层关闭弹窗的回调（由 View 赋值）</summary>
    public Action? OnDone { get; set; }
}
