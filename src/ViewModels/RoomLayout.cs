/*
 * Defines a seat layout preset with absent and low-priority (row, col) seat sets, plus BandLabel,
 * an observable label for a column span whose Width change notifies bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClassMasterWPF.ViewModels;

/// <summary>
/// 座位结构预设：行数 + 每行分组列数。
/// </summary>
public class RoomLayout
{
    public string Name { get; set; }
    public int Rows { get; set; }
    public int[] Groups { get; set; }

    /// <summary>缺失的座位位置 (row,col)</summary>
    public HashSet<(int, int)> MissingSeats { get; set; } = new();
    /// <summary>低优先级的座位位置 (row,col)</summary>
    public HashSet<(int, int)> LowPrioritySeats { get; set; } = new();

    public override string ToString() => Name;
}

/// <summary>座位视图里的分区标签</summary>
public partial class BandLabel : ObservableObject
{
    [ObservableProperty] private double width;
    public string ClassName { get; set; } = "";
    public int StartCol { get; set; }
    public int EndCol { get; set; }
    /// <summary>
    /// Tip shows columns one-based, so StartCol 0 and EndCol 3 give 第 1-4 列.
    /// </summary>
    public string Tip => $"{ClassName}：第 {StartCol + 1}-{EndCol + 1} 列";
}
