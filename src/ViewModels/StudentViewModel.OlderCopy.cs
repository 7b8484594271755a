/*
 * Wraps a Student model for display, forwarding name and class edits with change notifications and
 * deriving initial, duty, score totals, birthday flag and first letter from the model. The score
 * and birthday values are computed on each read from the model, so RefreshScores must be called
 * after the model's records change for bound views to update.
 */
using ClassMasterWPF.Helpers;
using ClassMasterWPF.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace ClassMasterWPF.ViewModels;

// ═══════════════════════════════════════════════════════════
//  StudentViewModel — 学生列表项的视图包装
//  封装 Student 模型 + 积分统计 + 选中状态
// ═══════════════════════════════════════════════════════════

public partial class StudentViewModel : ObservableObject
{
    public Student Model { get; }
    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private ImageSource? avatarImage;

    [ObservableProperty]
    private int rank;

    public StudentViewModel(Student model)
    {
        Model = model;
    }

    // ─── 转发属性（绑定用）───
    public string Name
    {
        get => Model.Name;
        // Notification is raised only when the value really changes.
        set { if (Model.Name != value) { Model.Name = value; OnPropertyChanged(); } }
    }

    public string ClassName
    {
        get => Model.ClassName;
        set { if (Model.ClassName != value) { Model.ClassName = value; OnPropertyChanged(); } }
    }

    public string Gender => Model.Gender;
    public string Duty => Model.ClassRoles;             // 班委职务
    public bool HasDuty => !string.IsNullOrEmpty(Model.ClassRoles);
    /// <summary>
    /// The setter ignores its value and only raises a change notification so bindings re-read the
    /// first character; an empty name shows "?".
    /// </summary>
    public string Initial { get => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1); set => OnPropertyChanged(); }

    // ─── 积分统计 ───
    public int TotalScore => Model.Records.Sum(r => r.Score);
    /// <summary>
    /// With record scores +3, +2 and -4, TotalScore is 1, BonusScore 5 and PenaltyScore -4, a
    /// negative sum.
    /// </summary>
    public int BonusScore => Model.Records.Where(r => r.Score > 0).Sum(r => r.Score);
    public int PenaltyScore => Model.Records.Where(r => r.Score < 0).Sum(r => r.Score);
    public void RefreshScores() { OnPropertyChanged(nameof(TotalScore)); OnPropertyChanged(nameof(BonusScore)); OnPropertyChanged(nameof(PenaltyScore)); OnPropertyChanged(nameof(IsBirthday)); }

    /// <summary>生日学生：从身份证提取月日，今天=生日则标记</summary>
    public bool IsBirthday
    {
        get
        {
            try
            {
                // Fewer than 14 characters cannot hold the month and day at positions 10 to 13, so
                // the check returns false.
                if (string.IsNullOrEmpty(Model.IdNumber) || Model.IdNumber.Length < 14) return false;
                // In an 18-character resident ID the birth date yyyyMMdd starts at index 6, so
                // index 10 begins MMdd; "0315" matches on 15 March.
                var md = Model.IdNumber.Substring(10, 4);
                return md == DateTime.Now.ToString("MMdd");
            }
            catch { return false; }
        }
    }

    // ─── 拼音首字母（分组/排序用）───
    public char FirstLetter => PinyinHelper.GetFirstLetter(Name);
}
