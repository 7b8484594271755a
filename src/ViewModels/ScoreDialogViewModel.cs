/*
 * View model for a dialog that scores one student. The constructor splits the given rules into
 * bonus, penalty and record lists and loads locally saved custom presets. Applying a rule or a
 * custom value goes through ApplyAsync, which calls ApiService and, on success, sets Changed and
 * CreatedId, fires OnScored then OnDone, and reloads the recent records. Presets are saved,
 * renamed and deleted through CustomScoreStore, after which the Presets list is rebuilt and
 * reselected by name. The sign of the last custom add or deduct, kept in _lastSign, decides the
 * sign stored with a preset.
 */
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;

namespace ClassMasterWPF.ViewModels;

public partial class ScoreDialogViewModel : ObservableObject
{
    public StudentViewModel Student { get; }
    public List<Rule> BonusRules { get; }
    public List<Rule> PenaltyRules { get; }
    public List<Rule> RecordRules { get; }
    /// <summary>
    /// Holds at most the 20 newest records, newest first, refilled by LoadRecordsAsync.
    /// </summary>
    public ObservableCollection<RecordItem> Records { get; } = new();

    [ObservableProperty] private string customScore = "";
    [ObservableProperty] private string remark = "";

    /// <summary>本机保存的自定义加减分常用项</summary>
    public ObservableCollection<CustomScorePreset> Presets { get; } = new();

    [ObservableProperty] private CustomScorePreset? selectedPreset;
    /// <summary>
    /// Stays 0 until a custom add or deduct runs, then keeps the last sign used.
    /// </summary>
    private int _lastSign; // +1 加 / -1 扣，用于保存为常用时带上正负

    /// <summary>
    /// Fills the inputs with the magnitude only: a preset with Value -3 puts "3" in CustomScore,
    /// and the sign comes from whether add or deduct is pressed next. A null selection leaves the
    /// inputs unchanged.
    /// </summary>
    partial void OnSelectedPresetChanged(CustomScorePreset? value)
    {
        if (value == null) return;
        CustomScore = Math.Abs(value.Value).ToString();
        Remark = value.Name;
    }

    public bool Changed { get; private set; }
    public string? CreatedId { get; private set; }
    public Action? OnDone { get; set; }

    /// <summary>打分成功后回调（学生姓名、分值、理由）</summary>
    public Action<string, int, string>? OnScored { get; set; }

    public ScoreDialogViewModel(StudentViewModel student, List<Rule> rules)
    {
        Student = student;
        // Bonus rules go in ascending score order; penalties are ordered by absolute value, so -1
        // comes before -3.
        BonusRules = rules.Where(r => r.IsBonus).OrderBy(r => r.Score).ToList();
        PenaltyRules = rules.Where(r => r.IsPenalty).OrderBy(r => Math.Abs(r.Score)).ToList();
        RecordRules = rules.Where(r => r.IsRecord).ToList();
        ReloadPresets();
    }

    private void ReloadPresets()
    {
        Presets.Clear();
        // Names are sorted case-insensitively under the current culture.
        foreach (var p in CustomScoreStore.LoadAll().OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            Presets.Add(p);
    }

    [RelayCommand]
    public async Task LoadRecordsAsync()
    {
        try
        {
            var recs = await ApiService.GetStudentRecordsAsync(Student.Model.Id);
            Records.Clear();
            // Records is cleared only after the fetch returns.
            foreach (var r in recs.OrderByDescending(x => x.CreatedAt).Take(20)) Records.Add(r);
        }
        catch { }
    }

    [RelayCommand]
    private Task RefreshRecordsAsync() => LoadRecordsAsync();

    [RelayCommand]
    private async Task DeleteRecordAsync(RecordItem? rec)
    {
        if (rec == null) return;
        // Refuses records by another user (compared by user name) or older than 30 days; a record
        // 30.5 days old is refused.
        if (rec.TeacherName != Session.Username || (DateTime.Now - rec.CreatedAt).TotalDays > 30)
        {
            MessageBox.Show("只能删除本人 30 天内的记录", "无权限");
            return;
        }
        if (MessageBox.Show($"确认删除该条记录（{rec.Reason} {rec.ScoreText}）？", "确认", MessageBoxButton.YesNo)
            != MessageBoxResult.Yes)
            return;
        try
        {
            await ApiService.DeleteRecordAsync(rec.Id);
            // Changed is set before the reload, so the caller sees the deletion even if reloading
            // fails.
            Changed = true;
            await LoadRecordsAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
    }

    [RelayCommand]
    private Task ApplyRuleAsync(Rule rule)
    {
        // The server applies the rule by id; rule.Score and rule.Name are passed only for the
        // OnScored callback.
        return ApplyAsync(() => ApiService.AddRecordByRuleAsync(Student.Model.Id, rule.Id), rule.Score, rule.Name);
    }

    [RelayCommand]
    private Task AddCustomAsync()
    {
        // Rejects empty, non-numeric, zero and negative input before checking the upper limit.
        if (!int.TryParse(CustomScore, out int v) || v <= 0)
        {
            MessageBox.Show("请输入正整数分值", "提示");
            return Task.CompletedTask;
        }
        if (v > ApiService.MaxCustomScore)
        {
            MessageBox.Show($"自定义加分最多为 {ApiService.MaxCustomScore} 分，请输入 1~{ApiService.MaxCustomScore} 之间的分值", "超出上限");
            return Task.CompletedTask;
        }
        string reason = string.IsNullOrWhiteSpace(Remark) ? "自定义加分" : Remark.Trim();
        // Recorded so a later SavePreset stores this value as positive.
        _lastSign = 1;
        return ApplyAsync(() => ApiService.AddRecordCustomAsync(Student.Model.Id, v, reason), v, reason);
    }

    [RelayCommand]
    private Task DeductCustomAsync()
    {
        if (!int.TryParse(CustomScore, out int v) || v <= 0)
        {
            MessageBox.Show("请输入正整数分值", "提示");
            return Task.CompletedTask;
        }
        if (v > ApiService.MaxCustomScore)
        {
            MessageBox.Show($"自定义扣分最多为 {ApiService.MaxCustomScore} 分，请输入 1~{ApiService.MaxCustomScore} 之间的分值", "超出上限");
            return Task.CompletedTask;
        }
        string reason = string.IsNullOrWhiteSpace(Remark) ? "自定义扣分" : Remark.Trim();
        _lastSign = -1;
        // The server receives the negated value, e.g. input 2 is sent as -2.
        return ApplyAsync(() => ApiService.AddRecordCustomAsync(Student.Model.Id, -v, reason), -v, reason);
    }

    /// <summary>
    /// The call returns the id of the created record. If it throws, CreatedId, Changed and the
    /// callbacks are left untouched and only an error box is shown.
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
            MessageBox.Show(ex.Message, "打分失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>保存为常用：取「备注」为名称，「分值」为数值（本机 JSON）</summary>
    [RelayCommand]
    private void SavePreset()
    {
        // An empty remark falls back to a name typed into InputDialog, so a preset can be saved
        // without scoring.
        string name = Remark?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            // 备注留空时弹窗让用户命名，方便「只存不打分」
            string? typed = InputDialog.Show("保存为常用", "请输入这个常用加减分的名称：");
            if (string.IsNullOrWhiteSpace(typed)) return;
            name = typed.Trim();
        }
        if (!int.TryParse(CustomScore, out int v) || v <= 0)
        {
            MessageBox.Show("请先在「分值」里填一个正整数（1~5），再保存为常用。", "提示");
            return;
        }
        if (v > ApiService.MaxCustomScore)
        {
            MessageBox.Show($"自定义分值最多为 {ApiService.MaxCustomScore} 分。", "超出上限");
            return;
        }
        // Defaults to positive when no custom add or deduct has run yet in this dialog.
        int sign = _lastSign != 0 ? _lastSign : 1;
        CustomScoreStore.Upsert(new CustomScorePreset { Name = name, Value = sign * v });
        ReloadPresets();
        // 自动回到刚保存的那一条，下次再打分只需点「加」
        SelectedPreset = Presets.FirstOrDefault(p => p.Name == name);
    }

    [RelayCommand]
    private void UpdatePreset()
    {
        if (SelectedPreset == null)
        {
            MessageBox.Show("请先在上方下拉里选择要修改的常用项。", "提示");
            return;
        }
        string name = Remark?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("请在「备注」里填上修改后的名称。", "提示");
            return;
        }
        if (!int.TryParse(CustomScore, out int v) || v <= 0)
        {
            MessageBox.Show("请在「分值」里填一个正整数（1~5）。", "提示");
            return;
        }
        if (v > ApiService.MaxCustomScore)
        {
            MessageBox.Show($"自定义分值最多为 {ApiService.MaxCustomScore} 分。", "超出上限");
            return;
        }
        string oldName = SelectedPreset.Name;
        // Without a prior add or deduct, the preset keeps its own sign: a preset of -2 edited to 4
        // becomes -4.
        int sign = _lastSign != 0 ? _lastSign : (SelectedPreset.Value >= 0 ? 1 : -1);
        var updated = new CustomScorePreset { Name = name, Value = sign * v };
        // The old name is passed so the entry is found even when the remark gives it a new name.
        CustomScoreStore.Rename(oldName, updated);
        ReloadPresets();
        SelectedPreset = Presets.FirstOrDefault(p => p.Name == name);
    }

    [RelayCommand]
    private void DeletePreset()
    {
        if (SelectedPreset == null)
        {
            MessageBox.Show("请先在上方下拉里选择要删除的常用项。", "提示");
            return;
        }
        string name = SelectedPreset.Name;
        if (MessageBox.Show("确认删除常用项「" + name + "」？", "删除确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        CustomScoreStore.Delete(name);
        ReloadPresets();
        // Clearing the selection does not reset the inputs, since OnSelectedPresetChanged returns
        // early on null.
        SelectedPreset = null;
    }
}
