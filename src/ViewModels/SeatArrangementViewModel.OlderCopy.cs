/*
 * Lays out seats for a classroom chosen from a fixed list of layouts, fills them with the given
 * students, and keeps the arrangement in a JSON file under the user profile that is named after
 * the set of classes. Changing SelectedRoom applies any per-room colours, rebuilds the seat grid
 * and then reloads the saved arrangement into it. Generate, Shuffle, Swap and LoadJson change seat
 * occupants and then rewrite that file through AutoSave. Rows and _seats hold the same SeatItem
 * objects, so edits made through either show in the UI. SaveJson and LoadJson use the same format
 * as the automatic file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Helpers;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace ClassMasterWPF.ViewModels;

// ═══════════════════════════════════════════════════════════
//  SeatArrangementViewModel — 客户端座位编排
//  端侧纯功能，不依赖服务器。调配数据存本地 JSON。
// ═══════════════════════════════════════════════════════════

public partial class SeatArrangementViewModel : ObservableObject
{
    // ─── 教室布局类型 ───
    public static readonly List<RoomLayout> AllRooms = new()
    {
        new() { Name = "明礼楼教室", Rows = 7, Groups = new[]{2,4,2} },
        new() { Name = "实训室",     Rows = 6, Groups = new[]{3,3,3},
                MissingSeats = new() { (5,0),(5,1),(5,2) } },
        new() { Name = "大礼堂",     Rows = 10, Groups = new[]{3,8,3} },
        new() { Name = "知行楼教室",  Rows = 7, Groups = new[]{4,4} },
    };

    /// <summary>
    /// Only id and name are copied from each student; Generate draws from this list.
    /// </summary>
    private readonly List<(string id, string name)> _students;
    private readonly string _classKey;

    public SeatArrangementViewModel(List<StudentViewModel> students)
    {
        _students = students.Select(s => (s.Model.Id, s.Model.Name)).ToList();
        // 生成 class_key
        var classes = students.Select(s => s.ClassName).Distinct().OrderBy(n => n).ToList();
        // Class names are de-duplicated and sorted before joining, so classes "B", "A", "B" give
        // "A+B" whatever order the students come in.
        _classKey = string.Join("+", classes);

        // An unknown or empty preferred name falls back to the first layout, and the property
        // setter runs OnSelectedRoomChanged, which builds and loads the first room.
        var pref = Services.CardSettingsService.Current.PreferredClassroom;
        SelectedRoom = AllRooms.FirstOrDefault(r => r.Name == pref) ?? AllRooms[0];
    }

    // ─── 当前教室 ───
    [ObservableProperty]
    private RoomLayout? selectedRoom;

    /// <summary>
    /// A colour is replaced only when settings hold an entry for this room name; otherwise the
    /// previous room's colour stays.
    /// </summary>
    partial void OnSelectedRoomChanged(RoomLayout? value)
    {
        var s = Services.CardSettingsService.Current;
        if (value is not null && s.RoomColors.TryGetValue(value.Name, out var c))
            CurrentSeatColor = c;
        if (value is not null && s.RoomFontColors.TryGetValue(value.Name, out var fc))
            CurrentSeatFontColor = fc;
        // The grid must be rebuilt before loading, because TryLoadAuto matches saved entries
        // against the row and column of the current _seats.
        BuildRoom();        // 先卸载旧座位 UI
        TryLoadAuto();      // 再加载新教室的座位数据
    }

    // ─── 座位 UI 集合（每个教室一组）───
    public ObservableCollection<ObservableCollection<SeatItem>> Rows { get; } = new();
    /// <summary>
    /// Flat, row-major list of every seat in the current layout, including seats marked as not
    /// existing.
    /// </summary>
    private readonly List<SeatItem> _seats = new();

    // ─── 当前颜色设置 ───
    [ObservableProperty] private string currentSeatColor = "#D4A574";
    [ObservableProperty] private string currentSeatFontColor = "#212121";

    // ─── 自动保存/恢复路径 ───
    private static string SeatsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".classmaster_seats");
    /// <summary>
    /// There is one file per class set, not per room, and the room name is stored inside it.
    /// </summary>
    private string SeatsFile => Path.Combine(SeatsDir, _classKey + ".json");

    // ════════════════ 加载 / 保存 ════════════════

    public void TryLoadAuto()
    {
        try
        {
            // Any failure here, such as bad JSON or a missing field, is swallowed, and seats
            // cleared or filled up to that point stay that way.
            if (!File.Exists(SeatsFile)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(SeatsFile));
            if (!doc.RootElement.TryGetProperty("seats", out var seats)) return;

            // 恢复教室布局（如果上次编辑是在其他教室保存的）
            if (doc.RootElement.TryGetProperty("room", out var r))
            {
                var roomName = r.GetString() ?? "";
                var room = AllRooms.FirstOrDefault(rr => rr.Name == roomName);
                // Setting SelectedRoom re-enters this method through OnSelectedRoomChanged; in
                // that call the names match, so it goes on to load the seats.
                if (room is not null && room != SelectedRoom)
                {
                    SelectedRoom = room;   // 触发 BuildRoom，此方法重入后继续
                    return;                // 重入的调用已加载座位数据
                }
            }

            ClearSeatData();
            foreach (var s in seats.EnumerateArray())
            {
                int row = s.GetProperty("row").GetInt32();
                int col = s.GetProperty("col").GetInt32();
                // A saved seat outside the current grid, or on a missing seat, finds no usable
                // item and is skipped.
                var item = _seats.FirstOrDefault(x => x.Row == row && x.Col == col);
                if (item is not null && item.Exists)
                {
                    item.StudentId = s.GetProperty("student_id").GetString() ?? "";
                    item.StudentName = s.GetProperty("name").GetString() ?? "";
                }
            }
        }
        catch { /* 静默 */ }
    }

    public void AutoSave()
    {
        try
        {
            // Only existing, occupied seats are written, so a reload starts from cleared seats and
            // fills just those positions.
            Directory.CreateDirectory(SeatsDir);
            var data = new
            {
                room = SelectedRoom?.Name ?? "",
                seats = _seats.Where(s => s.Exists && !s.IsEmpty)
                              .Select(s => new { row = s.Row, col = s.Col,
                                                 student_id = s.StudentId, name = s.StudentName })
            };
            File.WriteAllText(SeatsFile, JsonSerializer.Serialize(data,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Columns are numbered straight across groups: groups {2,4,2} give columns 0 to 7, with
    /// GroupStart on columns 0, 2 and 6.
    /// </summary>
    public void BuildRoom()
    {
        if (SelectedRoom is null) return;
        _seats.Clear(); Rows.Clear();

        for (int r = 0; r < SelectedRoom.Rows; r++)
        {
            var rowItems = new ObservableCollection<SeatItem>();
            int col = 0;
            for (int g = 0; g < SelectedRoom.Groups.Length; g++)
            {
                int gs = SelectedRoom.Groups[g];
                for (int i = 0; i < gs; i++)
                {
                    var s = new SeatItem
                    {
                        Row = r, Col = col, GroupStart = (i == 0),
                        Exists = !SelectedRoom.MissingSeats.Contains((r, col)),
                    };
                    _seats.Add(s);
                    rowItems.Add(s);
                    col++;
                }
            }
            Rows.Add(rowItems);
        }
    }

    [RelayCommand]
    private void Generate()
    {
        ClearSeats();
        var rnd = new Random();
        // Ordering by random keys gives a shuffled copy, so each student appears once.
        var pool = _students.OrderBy(_ => rnd.Next()).ToList();
        // Seats are filled in row-major order, so with fewer students than seats the later seats
        // stay empty, and with more students the extra ones get no seat.
        foreach (var seat in _seats)
        {
            if (!seat.Exists) continue;
            if (pool.Count == 0) break;
            var (id, name) = pool[0]; pool.RemoveAt(0);
            seat.StudentId = id; seat.StudentName = name;
        }
        AutoSave();
    }

    [RelayCommand]
    private void Shuffle()
    {
        // Only occupants move; empty and missing seats keep their places.
        var occupied = _seats.Where(s => s.Exists && !s.IsEmpty).ToList();
        var swapped = occupied.Select(s => (s.StudentId, s.StudentName)).OrderBy(_ => Guid.NewGuid()).ToList();
        for (int i = 0; i < occupied.Count; i++)
        {
            occupied[i].StudentId = swapped[i].Item1;
            occupied[i].StudentName = swapped[i].Item2;
        }
        AutoSave();
    }

    [RelayCommand] private void ClearSeats() => ClearSeatData();

    /// <summary>
    /// Clears occupants and selection in memory without saving.
    /// </summary>
    private void ClearSeatData()
    {
        foreach (var s in _seats)
        {
            s.StudentId = ""; s.StudentName = ""; s.IsSelected = false;
        }
    }

    // ─── 点击选对交换 ───
    public void Swap(SeatItem a, SeatItem b)
    {
        (a.StudentId, b.StudentId) = (b.StudentId, a.StudentId);
        (a.StudentName, b.StudentName) = (b.StudentName, a.StudentName);
        AutoSave();
    }

    // ─── 导出 / 导入 ───
    [RelayCommand] private void SaveJson()
    {
        var dlg = new SaveFileDialog
        {
            Title = "保存座位表", Filter = "座位表文件|*.json",
            FileName = $"座位表_{SelectedRoom!.Name}_{DateTime.Now:yyyyMMdd_HHmm}.json",
        };
        if (dlg.ShowDialog() != true) return;
        // Same shape as the automatic file, so LoadJson or TryLoadAuto can read it back.
        var data = new
        {
            room = SelectedRoom.Name,
            seats = _seats.Where(s => s.Exists && !s.IsEmpty)
                          .Select(s => new { row = s.Row, col = s.Col,
                                             student_id = s.StudentId, name = s.StudentName })
        };
        File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(data,
            new JsonSerializerOptions { WriteIndented = true }));
        MessageBox.Show("座位表已保存", "成功");
    }

    /// <summary>
    /// The room stored in the file is not applied; entries are placed by row and column into the
    /// room currently selected.
    /// </summary>
    [RelayCommand] private void LoadJson()
    {
        var dlg = new OpenFileDialog { Title = "导入座位表", Filter = "座位表文件|*.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(dlg.FileName));
            // A file without "seats" throws here and ends in the error message before any seat is
            // cleared.
            var seats = doc.RootElement.GetProperty("seats");
            ClearSeatData();
            foreach (var s in seats.EnumerateArray())
            {
                int row = s.GetProperty("row").GetInt32();
                int col = s.GetProperty("col").GetInt32();
                var item = _seats.FirstOrDefault(x => x.Row == row && x.Col == col);
                if (item is not null && item.Exists)
                {
                    item.StudentId = s.GetProperty("student_id").GetString() ?? "";
                    item.StudentName = s.GetProperty("name").GetString() ?? "";
                }
            }
            // If an entry fails partway, seats already filled stay filled and this save is
            // skipped.
            AutoSave();
            MessageBox.Show("座位表已导入", "成功");
        }
        catch (Exception ex) { MessageBox.Show($"导入失败：{ex.Message}", "错误"); }
    }
}
