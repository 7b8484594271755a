/*
 * Holds one classroom seat layout: name, row count, column groups and absent (row, col) seats;
 * ToString shows the name.
 */
using System.Collections.Generic;

namespace ClassMasterWPF.ViewModels;

/// <summary>一种教室座位布局</summary>
public class RoomLayout
{
    public string Name { get; set; }
    public int Rows { get; set; }
    public int[] Groups { get; set; }
    public HashSet<(int, int)> MissingSeats { get; set; } = new();

    public override string ToString() => Name;
}
