using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

/// <summary>
/// Popup view-model for editing a single activity record.
///
/// The teacher can:
///   - Pick a rule from the preset list (加分 / 扣分 / 记录)
///   - Enter a custom score + reason, where score must be in (0, MaxCustomScore].
/// </summary>
public partial class EditRecordViewModel : ObservableObject
{
    private const int MaxCustomScore = ApiService.MaxCustomScore;

    public RecordItem Rec { get; }
    public List<Rule> BonusRules { get; }
    public List<Rule> PenaltyRules { get; }
    public List<Rule> RecordRules { get; }

    /// <summary>True when a modify request succeeded — caller refreshes the data page.</summary>
    public bool Edited { get; private set; }

    /// <summary>Invoked after a successful edit so the owning window can close.</summary>
    public Action? OnDone { get; set; }

    public EditRecordViewModel(RecordItem rec, List<Rule> rules)
    {
        Rec = rec;
        // Bonus rules run from lowest to highest score.
        BonusRules   = rules.Where(r => r.IsBonus)  .OrderBy(r => r.Score).ToList();
        // Penalties are sorted by magnitude, so the mildest comes first: -1 before -3.
        PenaltyRules = rules.Where(r => r.IsPenalty).OrderBy(r => Math.Abs(r.Score)).ToList();
        // Record rules keep the order they arrive in.
        RecordRules  = rules.Where(r => r.IsRecord)               .ToList();

        // Seed the custom-score fields from the existing record so the teacher sees
        // the value they're "redoing" rather than an empty box.
        if (rec.IsCustomScore)
        {
            // Only the magnitude is seeded because the sign comes from which button is pressed: a
            // -3 record seeds "3".
            CustomScore = Math.Abs(rec.Score).ToString();
            Remark = rec.Reason;
        }
    }

    [ObservableProperty]
    private string customScore = "";

    [ObservableProperty]
    private string remark = "";

    // -------------------------------------------------------------------
    // Commands
    // -------------------------------------------------------------------

    [RelayCommand]
    private async Task ApplyRuleAsync(Rule? rule)
    {
        if (rule is null) return;
        var who = string.IsNullOrEmpty(Rec.StudentName) ? "这条记录" : $"{Rec.StudentName} 的这条记录";
        var rc = MessageBox.Show(
            $"确认将{who}修改为：{rule.Name}（{(rule.Score > 0 ? "+" : "")}{rule.Score}）？",
            "确认修改", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Anything but Yes cancels, and no request is sent.
        if (rc != MessageBoxResult.Yes) return;

        try
        {
            await ApiService.UpdateRecordAsync(Rec.Id, rule.Id, null, null);
            // Edited is set only after the request returns; on an exception it stays false and
            // OnDone is not invoked.
            Edited = true;
            OnDone?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "修改失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>自定义加分。</summary>
    [RelayCommand]
    private Task AddCustomAsync() => SaveCustomCore(+1);

    /// <summary>自定义扣分。</summary>
    [RelayCommand]
    private Task DeductCustomAsync() => SaveCustomCore(-1);

    /// <summary>+1 / -1 对应的自定义分值入口。</summary>
    private async Task SaveCustomCore(int sign)
    {
        // Blank, decimal or non-numeric input fails TryParse; zero and negatives are rejected as
        // well.
        if (!int.TryParse(CustomScore, out var n) || n <= 0)
        {
            MessageBox.Show("请输入正整数分值（1~5）", "提示");
            return;
        }
        if (n > MaxCustomScore)
        {
            MessageBox.Show($"自定义分值最多为 {MaxCustomScore} 分，请输入 1~{MaxCustomScore} 之间的分值", "超出上限");
            return;
        }
        // An empty remark falls back to a default reason that matches the sign.
        var reason = string.IsNullOrWhiteSpace(Remark)
            ? (sign > 0 ? "自定义加分" : "自定义扣分")
            : Remark.Trim();
        var who = string.IsNullOrEmpty(Rec.StudentName) ? "这条记录" : $"{Rec.StudentName} 的这条记录";
        var rc = MessageBox.Show(
            $"确认将{who}修改为：自定义 {(sign > 0 ? "+" : "-")}{n} 分，理由「{reason}」？",
            "确认修改", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (rc != MessageBoxResult.Yes) return;

        try
        {
            // The sign is applied here: sign -1 with n 4 sends -4.
            await ApiService.UpdateRecordAsync(Rec.Id, null, sign * n, reason);
            Edited = true;
            OnDone?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "修改失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
