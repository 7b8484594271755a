/*
 * Applies one score change to all selected students with a single server call. The rule buttons
 * and the custom add and deduct buttons all go through ApplyAsync, passing a call that takes the
 * student ids. On success, the returned record ids, the score and the reason are kept for the
 * caller, and DialogResult closes the window. On failure, an error box appears and the window
 * stays open.
 */
using System.Windows;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

/// <summary>批量加减分：对选中的学生按规则或自定义分值（±1~5）一次加减分。</summary>
public partial class BatchScoreDialog : Window
{
    private readonly List<StudentViewModel> _students;

    /// <summary>本次创建的记录 ID（供撤销）</summary>
    public List<string> CreatedIds { get; private set; } = new();
    public int AppliedScore { get; private set; }
    public string AppliedReason { get; private set; } = "";

    public BatchScoreDialog(List<StudentViewModel> students, List<Rule> rules)
    {
        InitializeComponent();
        _students = students;
        TargetText.Text = $"已选 {students.Count} 人：{string.Join("、", students.Select(s => s.Name))}";
        // 与单人加减分窗口相同的排序
        BonusList.ItemsSource = rules.Where(r => r.IsBonus).OrderBy(r => r.Score).ToList();
        // Penalty scores are negative, so sorting by absolute value puts the smallest deductions
        // first.
        PenaltyList.ItemsSource = rules.Where(r => r.IsPenalty).OrderBy(r => Math.Abs(r.Score)).ToList();
        RecordList.ItemsSource = rules.Where(r => r.IsRecord).ToList();
    }

    private async void Rule_Click(object sender, RoutedEventArgs e)
    {
        // The rule comes from the clicked element's DataContext; clicks on anything without a Rule
        // context are ignored.
        if ((sender as FrameworkElement)?.DataContext is not Rule rule) return;
        await ApplyAsync(ids => ApiService.BatchAddByRuleAsync(ids, rule.Id), rule.Score, rule.Name);
    }

    private async void AddCustom_Click(object sender, RoutedEventArgs e) => await ApplyCustomAsync(1);

    private async void DeductCustom_Click(object sender, RoutedEventArgs e) => await ApplyCustomAsync(-1);

    private async Task ApplyCustomAsync(int sign)
    {
        string kind = sign > 0 ? "加分" : "扣分";
        // The sign comes from the button, so the box takes only a positive amount; e.g. "3" with
        // deduct sends -3.
        if (!int.TryParse(ScoreBox.Text, out int v) || v <= 0)
        {
            MessageBox.Show("请输入正整数分值", "提示");
            return;
        }
        if (v > ApiService.MaxCustomScore)
        {
            MessageBox.Show($"自定义{kind}最多为 {ApiService.MaxCustomScore} 分，请输入 1~{ApiService.MaxCustomScore} 之间的分值", "超出上限");
            return;
        }
        // A blank reason falls back to the default label for the add or deduct kind.
        string reason = string.IsNullOrWhiteSpace(ReasonBox.Text) ? "自定义" + kind : ReasonBox.Text.Trim();
        await ApplyAsync(ids => ApiService.BatchAddCustomAsync(ids, sign * v, reason), sign * v, reason);
    }

    private async Task ApplyAsync(Func<List<string>, Task<List<string>>> call, int score, string reason)
    {
        try
        {
            // The result properties are set only after the call returns, so a failed call leaves
            // them unchanged.
            CreatedIds = await call(_students.Select(s => s.Model.Id).ToList());
            AppliedScore = score;
            AppliedReason = reason;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "批量打分失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
