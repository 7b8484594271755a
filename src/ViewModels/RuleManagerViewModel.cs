/*
 * Backs a scoring-rule editor that lists rules from ApiService sorted from highest to lowest
 * score, and adds, updates or deletes them through the same service, reloading the whole list
 * after each change. The edit fields hold a name, an unsigned score text and a bonus/penalty flag;
 * the sign is applied only when sending, and selecting a rule copies its values back into the
 * fields. TypeIsBonus and TypeIsBonusIndex are two views of one flag, kept in sync by change
 * notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

/// <summary>
/// 评分规则管理。
/// </summary>
public partial class RuleManagerViewModel : ObservableObject
{
    public ObservableCollection<Rule> Rules { get; } = new();

    [ObservableProperty] private Rule? selectedRule;
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string scoreText = "";
    /// <summary>
    /// New rules default to the bonus type.
    /// </summary>
    [ObservableProperty] private bool typeIsBonus = true;

    /// <summary>0 = 加分，1 = 减分（对应下拉框项序，方便 XAML 用 SelectedIndex 绑定）。</summary>
    public int TypeIsBonusIndex
    {
        get => TypeIsBonus ? 0 : 1;
        // Any index other than 0 means penalty; OnTypeIsBonusChanged also raises this notification
        // when the flag actually changes.
        set { TypeIsBonus = value == 0; OnPropertyChanged(nameof(TypeIsBonusIndex)); }
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            // Cleared before the request, so a failed load leaves the list empty.
            Rules.Clear();
            // Highest score first, so negative penalty scores sort to the bottom.
            foreach (var r in (await ApiService.GetRulesAsync()).OrderByDescending(r => r.Score))
                Rules.Add(r);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "加载规则失败"); }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        if (!Validate(out var score)) return;
        try
        {
            // E.g. ScoreText "5" with the penalty type sends -5.
            await ApiService.AddRuleAsync(Name, TypeIsBonus ? score : -score);
            // The fields are cleared only after the add succeeds.
            Name = "";
            ScoreText = "";
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "添加失败"); }
    }

    [RelayCommand]
    private async Task UpdateAsync()
    {
        if (SelectedRule == null) { MessageBox.Show("请先在列表中选择规则"); return; }
        if (!Validate(out var score)) return;
        try
        {
            // Editing the fields does not change SelectedRule, so this targets the rule picked in
            // the list.
            await ApiService.UpdateRuleAsync(SelectedRule.Id, Name, TypeIsBonus ? score : -score);
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "修改失败"); }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedRule == null) { MessageBox.Show("请先在列表中选择规则"); return; }
        // Only an explicit Yes proceeds to the delete.
        if (MessageBox.Show($"确认删除规则「{SelectedRule.Name}」？", "确认",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        try
        {
            await ApiService.DeleteRuleAsync(SelectedRule.Id);
            await LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "删除失败"); }
    }

    private bool Validate(out int score)
    {
        score = 0;
        if (string.IsNullOrWhiteSpace(Name)) { MessageBox.Show("请输入规则名称"); return false; }
        // TryParse rejects non-integers and out-of-range text, and zero is rejected as well.
        if (!int.TryParse(ScoreText, out score) || score == 0)
        {
            MessageBox.Show("分值必须为非零整数");
            return false;
        }
        // The type carries the sign, so a typed "-3" is taken as 3 of the chosen type.
        score = Math.Abs(score);
        return true;
    }

    partial void OnSelectedRuleChanged(Rule? value)
    {
        if (value == null) return;
        Name = value.Name;
        // Shown unsigned, e.g. a score of -3 shows "3", with the type taken from the rule's
        // IsBonus.
        ScoreText = Math.Abs(value.Score).ToString();
        TypeIsBonus = value.IsBonus;
    }

    /// <summary>
    /// Keeps the combo box index in step when the flag is set from code, such as on selection.
    /// </summary>
    partial void OnTypeIsBonusChanged(bool value) => OnPropertyChanged(nameof(TypeIsBonusIndex));
}
