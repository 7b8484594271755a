/*
 * Represents one seat bound to at most one student: Row and Col are zero-based, Label shows them
 * one-based (Row 0, Col 2 gives 1排3座), and an empty StudentId marks an empty seat, with IsEmpty
 * re-notified whenever StudentId changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClassMasterWPF.ViewModels;

/// <summary>座位（一座一位，与学生绑定）</summary>
public partial class SeatItem : ObservableObject
{
    public int Row { get; set; }          // 0-based: (Row+1) 排
    public int Col { get; set; }          // 0-based: (Col+1) 座
    public bool GroupStart { get; set; }  // 该行是否为大组开头（分组间距处理）

    public string Label => $"{Row + 1}排{Col + 1}座";

    /// <summary>学生 ID（空串 = 空座）</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string studentId = "";

    [ObservableProperty] private string studentName = "";

    public bool IsEmpty => string.IsNullOrEmpty(StudentId);

    /// <summary>该座位是否对应到存在的学生（默认存在）</summary>
    public bool Exists { get; set; } = true;

    [ObservableProperty] private bool isSelected;
}
