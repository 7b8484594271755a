/*
 * Drives the seat chart window: it builds a grid of SeatItem objects from a fixed room layout,
 * fills the grid with active students either randomly or from saved JSON, and keeps one autosave
 * file per class set and layout under the user profile. The constructor migrates older seat files,
 * picks a starting layout and assigns SelectedRoom. That assignment's change handler saves the
 * previous layout, rebuilds the grid and loads the new layout's file. Every seat edit goes through
 * AssignSeat or ClearSeat, so class, role, colour and focus are always derived from the student
 * id; most user edits push an index-based undo snapshot first and autosave afterwards. When
 * students come from more than one class, columns are split into per-class colour bands that
 * constrain random placement, and a teacher view mirrors rows, seats and bands for display only.
 */
using System.IO;
using System.Text.Json;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

public partial class SeatArrangementViewModel : ObservableObject
{
    // 旧格局名 → 新格局名
    public static Dictionary<string, string> RoomRenames => RoomCatalog.Renames;

    /// <summary>
    /// Each layout's column count is the sum of its Groups, and col counts across all groups from
    /// left to right. For example, 2+4+2 gives 8 columns, so 7 rows make 56 seats, and the 706
    /// room's low-priority seats are the first three columns of its last row (row 5).
    /// </summary>
    public static readonly List<RoomLayout> AllRooms = new()
    {
        new RoomLayout { Name = "明礼楼教室（2+4+2）", Rows = 7, Groups = new[] { 2, 4, 2 } },
        new RoomLayout { Name = "实训室706（3+3+3）", Rows = 6, Groups = new[] { 3, 3, 3 },
            LowPrioritySeats = new HashSet<(int, int)>{ (5,0),(5,1),(5,2) } },
        new RoomLayout { Name = "精业楼阶梯教室（3+8+3）", Rows = 10, Groups = new[] { 3, 8, 3 } },
        new RoomLayout { Name = "知行楼（4+4）", Rows = 7, Groups = new[] { 4, 4 } },
        new RoomLayout { Name = "精业楼教室（2+2+2+2）", Rows = 7, Groups = new[] { 2, 2, 2, 2 } },
        new RoomLayout { Name = "图书馆501（10+10）", Rows = 14, Groups = new[] { 10, 10 } },
    };

    /// <summary>
    /// Assigning this runs OnSelectedRoomChanged, which is where the grid is rebuilt and the
    /// layout's autosave is loaded.
    /// </summary>
    [ObservableProperty]
    RoomLayout selectedRoom = null!;

    /// <summary>
    /// Default seat background. A per-room colour from settings replaces it on room change, and any
    /// change repaints seats through RefreshSeatColors.
    /// </summary>
    [ObservableProperty]
    string currentSeatColor = "#D4A574";

    [ObservableProperty]
    string currentSeatFontColor = "#212121";

    // 视图模式：Student = 学生视角（讲台在下）/ Teacher = 教师视角（镜像）
    public enum SeatViewMode { Student, Teacher }
    SeatViewMode _viewMode = SeatViewMode.Student;
    public SeatViewMode ViewMode
    {
        get => _viewMode;
        set
        {
            // Rebuilds only when the value really changes. The two derived properties are raised
            // by hand because they have no setter of their own.
            if (SetProperty(ref _viewMode, value))
            {
                RebuildDisplayRows();
                RebuildBandLabels();   // 色带顺序随视角镜像
                OnPropertyChanged(nameof(IsTeacherView));
                OnPropertyChanged(nameof(ViewModeText));
            }
        }
    }
    public bool IsTeacherView => _viewMode == SeatViewMode.Teacher;
    public string ViewModeText => _viewMode == SeatViewMode.Teacher ? "视角：教师视角" : "视角：学生视角";

    // 前端展示用的“方向感知行序”：学生视角保持原序，教师视角行列都倒序
    public ObservableCollection<ObservableCollection<SeatItem>> DisplayRows { get; } = new();

    /// <summary>
    /// Counts classes of active students only, so a class whose students are all inactive does not
    /// make the chart multi-class.
    /// </summary>
    public bool IsMultiClass => _classNames.Count > 1;

    /// <summary>
    /// Rows holds the seats row by row for binding; _seats holds the same objects flattened in
    /// row-major order, and undo snapshots and planning index into it.
    /// </summary>
    public ObservableCollection<ObservableCollection<SeatItem>> Rows { get; } = new();
    readonly List<SeatItem> _seats = new();
    /// <summary>
    /// Each snapshot stores (id, name, checked) per seat by its position in _seats, so it only fits
    /// the grid it was taken from.
    /// </summary>
    readonly Stack<List<(string Id, string Name, bool Checked)>> _undoStack = new();
    readonly List<(string Id, string Name, string ClassName)> _students;  // 在读学生（不含请假/休学/入伍）
    readonly string _classKey;                                  // 座位文件名前缀：全部班级名以 + 连接
    readonly List<string> _classNames = new();                  // 本座位表包含的班级（去重、稳定顺序）
    readonly Dictionary<string, string> _classById = new();     // 学生 id → 班级名
    readonly Dictionary<string, string> _roleById = new();      // 学生 id → 班干部名
    readonly Dictionary<string, StudentViewModel> _studentVmById = new(); // 学生 id → 全 VM
    readonly Dictionary<string, string> _classColors = new();   // 班级名 → 背景色
    readonly HashSet<string> _inactiveIds = new();              // 请假/休学/入伍的学生 id
    string _activeRoom = "";                                    // 当前座位所属的格局名
    /// <summary>
    /// Each band is an inclusive column range for one class; the list stays empty when there is
    /// only one class.
    /// </summary>
    List<(string ClassName, int StartCol, int EndCol)> _bands = new(); // 班级横向色带（按列跨度）
    public ObservableCollection<BandLabel> BandLabels { get; } = new();

    const double SeatWidthFallback = 100;

    public bool CanUndo => _undoStack.Count > 0;

    void PushUndo()
    {
        _undoStack.Push(_seats.Select(s => (s.StudentId, s.StudentName, s.IsChecked)).ToList());
        OnPropertyChanged(nameof(CanUndo));
    }

    public void Undo()
    {
        // Restores by index. An empty id clears the seat; otherwise AssignSeat re-derives class,
        // role, colour and focus from the id. The loop stops at the shorter of grid and snapshot,
        // and the undo itself pushes no new snapshot.
        if (_undoStack.Count == 0) return;
        var snap = _undoStack.Pop();
        for (int i = 0; i < _seats.Count && i < snap.Count; i++)
        {
            if (string.IsNullOrEmpty(snap[i].Id)) ClearSeat(_seats[i]);
            else AssignSeat(_seats[i], snap[i].Id, snap[i].Name);
            _seats[i].IsChecked = snap[i].Checked;
        }
        AutoSave();
        OnPropertyChanged(nameof(CanUndo));
    }
    /// <summary>
    /// Order matters: the lookup tables must exist before any seat is assigned, and the file
    /// migrations must run before SelectedRoom is set, because setting it immediately loads the
    /// chosen layout's file.
    /// </summary>
    public SeatArrangementViewModel(List<StudentViewModel> students)
    {
        // Inactive students stay in the role and view-model tables but are left out of _students,
        // so Generate never places them while they can still be resolved by id.
        _inactiveIds = students.Where(s => s.IsInactive).Select(s => s.Model.Id).ToHashSet();
        _roleById = students.ToDictionary(s => s.Model.Id, s => s.Model.ClassRoles ?? "");
        _studentVmById = students.ToDictionary(s => s.Model.Id, s => s);
        _students = students.Where(s => !s.IsInactive)
            .Select(s => (s.Model.Id, s.Model.Name, s.ClassName)).ToList();
        // The file key uses all class names, inactive students' classes included, sorted and
        // joined with '+', so ClassA and ClassB give ClassA+ClassB. _classNames below uses only
        // active students' classes, also sorted, and that order fixes the band order.
        var classNamesAll = students.Select(s => s.ClassName).Distinct().OrderBy(n => n).ToList();
        _classKey = string.Join("+", classNamesAll);

        _classNames.AddRange(_students.Select(s => s.ClassName).Distinct().OrderBy(n => n));
        foreach (var s in _students) _classById[s.Id] = s.ClassName;
        // _classById and _classColors are filled before any seat is built, since ClassOf and
        // BackgroundFor read them.
        foreach (var kv in ClassSeatPalette.MapFor(_classNames)) _classColors[kv.Key] = kv.Value;

        // 全局卡片大小一改就重摆色带宽度
        CardSettingsService.Current.PropertyChanged += OnCardSettingsChanged;

        // 旧版统一座位表（没带格局名）按里面记录的格局名改名归档
        MigrateLegacyFile();
        // 按旧格局名存的座位文件改用新格局名
        MigrateRenamedRoomFiles();

        // The preferred name goes through the rename table, so a preference saved under an old
        // layout name still matches. An unknown name falls back to the first layout.
        var pref = CardSettingsService.Current.PreferredClassroom;
        if (!string.IsNullOrEmpty(pref) && RoomRenames.TryGetValue(pref, out var mapped)) pref = mapped;
        var first = AllRooms.FirstOrDefault(r => r.Name == pref)
                 ?? AllRooms[0];
        // 首选格局没有保存过时，回退到第一个有保存文件的格局（再由 SelectedRoom setter 恢复）
        if (!File.Exists(SeatsFileFor(first.Name)))
        {
            // The first layout that has an autosave is used only when the chosen one has none; if
            // no layout has a file, the chosen layout stays.
            var withData = AllRooms.FirstOrDefault(r => File.Exists(SeatsFileFor(r.Name)));
            if (withData != null) first = withData;
        }
        SelectedRoom = first;   // ← 触发 OnSelectedRoomChanged，恢复该格局自己的最近一次编排

        FocusStore.FocusChanged += OnFocusChanged;
    }

    // 聚焦徽章只刷卡片状态，不触碰名册、不存盘
    void OnFocusChanged(object? sender, FocusChangedArgs e)
    {
        // A student may occupy more than one seat, so every matching seat is updated.
        foreach (var s in _seats.Where(s => s.StudentId == e.Id)) s.IsFocus = e.IsFocused;
    }

    void OnCardSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the seat width affects band widths, so other setting changes are ignored.
        if (e.PropertyName == nameof(CardSettings.SeatButtonWidth))
            RebuildBandLabels();
    }

    // The window calls this when it closes, so neither global source keeps this view model alive.
    public void DetachFocus()
    {
        FocusStore.FocusChanged -= OnFocusChanged;
        CardSettingsService.Current.PropertyChanged -= OnCardSettingsChanged;
    }

    // ── 自动保存系统 ──
    // 按「格局」各存一个文件
    static string SeatsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".classmaster_seats");

    /// <summary>
    /// For example, class key ClassA+ClassB gives ClassA+ClassB__&lt;layout&gt;.json in the
    /// .classmaster_seats folder, with characters not allowed in file names turned into '_'.
    /// </summary>
    string SeatsFileFor(string roomName) => Path.Combine(SeatsDir, _classKey + "__" + SanitizeFileName(roomName) + ".json");
    /// <summary>
    /// Reads _activeRoom, so it names the new layout's file only after OnSelectedRoomChanged has
    /// updated that field.
    /// </summary>
    string SeatsFile => SeatsFileFor(_activeRoom);
    /// <summary>
    /// Files in this older form carry no layout in their name; MigrateLegacyFile reads the layout
    /// from inside them.
    /// </summary>
    string LegacySeatsFile => Path.Combine(SeatsDir, _classKey + ".json");

    // 随机点名的“上次未点到确认名单”跨重启记忆，读写委托给 LastPickStore
    public HashSet<string> LoadLastPick() => LastPickStore.Load("randompick");

    public void SaveLastPick(IEnumerable<string> ids) => LastPickStore.Save("randompick", ids);

    static string SanitizeFileName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        // Replaces each invalid file-name character with '_', one character at a time.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    public void TryLoadAuto()
    {
        try
        {
            // Expects a root object with a seats array of {row, col, student_id, name}. Without
            // the file or the seats property, the current seats are left as they are, and parse
            // errors are swallowed.
            if (!File.Exists(SeatsFile)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(SeatsFile));
            if (!doc.RootElement.TryGetProperty("seats", out var seatsEl)) return;

            // Seats are cleared only after the seats property is found. Entries whose coordinates
            // are not in this grid, or that point at a non-existing seat, are skipped.
            ClearSeatData();
            foreach (var seatEl in seatsEl.EnumerateArray())
            {
                int r = seatEl.GetProperty("row").GetInt32();
                int c = seatEl.GetProperty("col").GetInt32();
                var seat = _seats.FirstOrDefault(s => s.Row == r && s.Col == c);
                if (seat != null && seat.Exists)
                    AssignSeat(seat, seatEl.GetProperty("student_id").GetString() ?? "",
                               seatEl.GetProperty("name").GetString() ?? "");
            }

            // 名册可能在座位表保存后更新（学生请假/休学/入伍），
            // 清掉这些学生，存盘后用户再看到的就是真实座位表
            if (RemoveInactiveFromSeats() > 0) AutoSave();
        }
        catch { /* ignore corrupted seat files */ }
    }

    // 旧版统一座位表（没带格局名）按里面记录的格局名改名归档
    void MigrateLegacyFile()
    {
        // A legacy file that cannot be parsed or names no layout stays in place. It is moved only
        // when the layout's own file does not already exist, so an existing per-layout file is
        // never overwritten.
        if (!File.Exists(LegacySeatsFile)) return;
        string? room = null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(LegacySeatsFile));
            if (doc.RootElement.TryGetProperty("room", out var r)) room = r.GetString();
        }
        catch { return; }
        if (string.IsNullOrEmpty(room)) return;
        var target = SeatsFileFor(room);
        if (!File.Exists(target)) File.Move(LegacySeatsFile, target);
    }

    // 旧的「按教室（格局）各存一份」座位表，把文件名里的旧名换成新格局名
    void MigrateRenamedRoomFiles()
    {
        // For each old-to-new name pair, the file is renamed only when no file exists under the
        // new name, so data already saved under the new name wins and the old file stays.
        foreach (var kv in RoomRenames)
        {
            try
            {
                var oldFile = SeatsFileFor(kv.Key);
                var newFile = SeatsFileFor(kv.Value);
                // 这里只换文件名
                if (File.Exists(oldFile) && !File.Exists(newFile)) File.Move(oldFile, newFile);
            }
            catch { /* 迁移失败就放过这份旧文件 */ }
        }
    }

    /// <summary>
    /// Returns how many seats were cleared because their student is in _inactiveIds, the set taken
    /// when this view model was created. Callers use a non-zero count to decide whether to save or
    /// to report it.
    /// </summary>
    int RemoveInactiveFromSeats()
    {
        int cleared = 0;
        foreach (var s in _seats.Where(s => !s.IsEmpty && _inactiveIds.Contains(s.StudentId)))
        { ClearSeat(s); cleared++; }
        return cleared;
    }

    public void AutoSave()
    {
        try
        {
            // Nothing is saved until a layout is active, as during construction before
            // SelectedRoom is set.
            if (string.IsNullOrEmpty(_activeRoom)) return;
            if (!Directory.Exists(SeatsDir)) Directory.CreateDirectory(SeatsDir);
            // Only existing, occupied seats are written, in the shape TryLoadAuto and LoadJson
            // read; the room field records the layout name.
            var data = new
            {
                room = _activeRoom,
                seats = _seats.Where(s => s.Exists && !s.IsEmpty)
                    .Select(s => new { row = s.Row, col = s.Col, student_id = s.StudentId, name = s.StudentName }),
            };
            File.WriteAllText(SeatsFile, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* ignore auto-save failures */ }
    }

    partial void OnSelectedRoomChanged(RoomLayout value)
    {
        // The previous layout is saved only when it has an occupied seat or already has a file.
        // Viewing an empty, never-saved layout therefore creates no file, while a saved layout
        // that is now empty is written as an empty list.
        if (value == null) return;
        // 切换前先把上一个格局的编排存盘
        if (!string.IsNullOrEmpty(_activeRoom) && (_seats.Any(s => !s.IsEmpty) || File.Exists(SeatsFile)))
            AutoSave();
        // Set before BuildRoom and TryLoadAuto so that SeatsFile names the new layout's file. On
        // the first call from the constructor, _activeRoom is still empty and the save above is
        // skipped.
        _activeRoom = value.Name;
        // 撤销快照按座位序号记录，只对原格局有效
        _undoStack.Clear();
        OnPropertyChanged(nameof(CanUndo));
        var settings = CardSettingsService.Current;
        // Setting CurrentSeatColor repaints the old grid once; BuildRoom below then builds fresh
        // seats that pick up the new colour.
        if (settings.RoomColors.TryGetValue(value.Name, out var color)) CurrentSeatColor = color;
        if (settings.RoomFontColors.TryGetValue(value.Name, out var fontColor)) CurrentSeatFontColor = fontColor;
        BuildRoom();
        // Must follow BuildRoom, since TryLoadAuto matches saved rows and columns against the
        // freshly built seats.
        TryLoadAuto();
    }

    partial void OnCurrentSeatColorChanged(string value) => RefreshSeatColors();

    public void BuildRoom()
    {
        if (SelectedRoom == null) return;
        // Replaces every seat object, so SeatItem references or undo snapshots from the previous
        // grid no longer line up.
        _seats.Clear(); Rows.Clear();

        for (int row = 0; row < SelectedRoom.Rows; row++)
        {
            var rowItems = new ObservableCollection<SeatItem>();
            int col = 0;
            for (int g = 0; g < SelectedRoom.Groups.Length; g++)
                for (int k = 0; k < SelectedRoom.Groups[g]; k++)
                {
                    // GroupStart and GroupEnd mark the first and last seat of each group. Seats
                    // listed in MissingSeats are still built but marked not existing, so filling,
                    // loading and saving skip them.
                    var seat = new SeatItem
                    {
                        Row = row, Col = col,
                        GroupStart = k == 0, GroupEnd = k == SelectedRoom.Groups[g] - 1,
                        Exists = !SelectedRoom.MissingSeats.Contains((row, col)),
                        LowPriority = SelectedRoom.LowPrioritySeats.Contains((row, col)),
                    };
                    _seats.Add(seat); rowItems.Add(seat); col++;
                }
            Rows.Add(rowItems);
        }
        // Bands and colours depend on the new grid, and DisplayRows must be rebuilt because Rows
        // now holds new collections.
        BuildBands();
        RefreshSeatColors();   // 按当前色板刷新座位底色
        RebuildDisplayRows();
    }

    void RebuildDisplayRows()
    {
        DisplayRows.Clear();
        if (_viewMode == SeatViewMode.Student)
        {
            // 学生视角：原序，组边距靠左（左侧是过道）
            foreach (var row in Rows)
            {
                // Student view reuses the same row collections as Rows.
                DisplayRows.Add(row);
                foreach (var s in row) s.DisplayGroupStart = s.GroupStart;
            }
        }
        else
        {
            // 教师视角：整张座位表像照镜子——行逆序 + 行内逆序，组边距靠右（右侧是过道）
            for (int r = Rows.Count - 1; r >= 0; r--)
            {
                var reversedRow = new ObservableCollection<SeatItem>();
                var original = Rows[r];
                for (int c = original.Count - 1; c >= 0; c--)
                {
                    var s = original[c];
                    reversedRow.Add(s);
                    // Mirroring makes each group's last seat the first one shown, so the group gap
                    // follows GroupEnd. With 2+4+2, col 7 is shown first and starts its mirrored
                    // group.
                    s.DisplayGroupStart = s.GroupEnd;
                }
                DisplayRows.Add(reversedRow);
            }
        }
    }

    // 色带列范围由 SeatBandPlanner 规划
    void BuildBands()
    {
        // Reset on every build. With one class or no columns the list stays empty, which
        // PlanFullArrangement treats as a single class.
        _bands = new List<(string, int, int)>();
        if (SelectedRoom == null) return;
        int totalCols = SelectedRoom.Groups.Sum();
        if (_classNames.Count <= 1 || totalCols <= 0) { RebuildBandLabels(); return; }
        // Each range is used as an inclusive (start, end) column pair and paired with the class at
        // the same index in the sorted _classNames; entries beyond the shorter list are dropped.
        var ranges = SeatBandPlanner.Split(totalCols, _classNames.Count);
        for (int i = 0; i < ranges.Count && i < _classNames.Count; i++)
            _bands.Add((_classNames[i], ranges[i].Item1, ranges[i].Item2));
        RebuildBandLabels();
    }

    void RebuildBandLabels()
    {
        BandLabels.Clear();
        if (_bands.Count == 0 || SelectedRoom == null) return;
        double widthPerSeat;
        // Falls back to 100 when reading the setting throws or when it gives zero or less.
        try { widthPerSeat = CardSettingsService.Current.SeatButtonWidth; } catch { widthPerSeat = SeatWidthFallback; }
        if (widthPerSeat <= 0) widthPerSeat = SeatWidthFallback; // 设置未就绪时兜底
        foreach (var (className, startCol, endCol) in _bands)
        {
            // 色带宽度 = 按钮 + 内层间距（组映射与格子同一公式，不会错位）
            double width = SeatBandPlanner.BandWidth(startCol, endCol, SeatBandPlanner.GroupStartColumns(SelectedRoom.Groups), widthPerSeat);
            var label = new BandLabel { ClassName = className, StartCol = startCol, EndCol = endCol, Width = width };
            BandLabels.Add(label);
        }
        // 教师视角色带顺序也要镜像
        if (_viewMode == SeatViewMode.Teacher)
        {
            // Copied to a list before the collection is cleared and refilled in mirrored order.
            var reversed = BandLabels.Reverse().ToList();
            BandLabels.Clear();
            foreach (var l in reversed) BandLabels.Add(l);
        }
    }

    [RelayCommand]
    void Generate()
    {
        // Taken before anything changes, so one undo restores the previous arrangement.
        PushUndo();
        // 该格局上一轮的座位快照（重生成、切班级、换格局都会再进这里，都要避让）
        var prevPos = CapturePositions();
        bool avoid = CardSettingsService.Current.AvoidLastSeatLayout;
        // 抽样几盘，挑与上一轮座位冲突人数最少的那盘（全班规模小，够用即止）
        List<(SeatItem Seat, string Id, string Name)>? best = null;
        int bestConflict = int.MaxValue;
        var rnd = new Random();
        // With avoidance on, up to 80 random plans are drawn and the one with the fewest students
        // on their previous (row, col) is kept, stopping early at zero; with it off, a single plan
        // is used.
        int tries = avoid ? 80 : 1;
        for (int attempt = 0; attempt < tries; attempt++)
        {
            var planned = PlanFullArrangement(rnd);
            int conflicts = avoid
                ? planned.Count(p =>
                    prevPos.TryGetValue(p.Id, out var pos) &&
                    pos.Row == p.Seat.Row && pos.Col == p.Seat.Col)
                : 0;
            // The first attempt always beats int.MaxValue, so best is set before the loop ends.
            if (conflicts < bestConflict)
            {
                bestConflict = conflicts;
                best = planned;
                if (conflicts == 0) break;
            }
        }
        // Planning never touches the seats; only the winning plan is applied, after clearing, and
        // then saved.
        ClearSeatData();
        foreach (var (seat, id, name) in best!) AssignSeat(seat, id, name);
        AutoSave();
    }

    // 本格局当前座位快照：学生 id → 坐标（上一轮）
    Dictionary<string, (int Row, int Col)> CapturePositions()
    {
        // When a student sits on several seats, the last one in row-major order wins.
        var dict = new Dictionary<string, (int Row, int Col)>();
        foreach (var s in _seats.Where(x => !x.IsEmpty))
            dict[s.StudentId] = (s.Row, s.Col);
        return dict;
    }

    List<(SeatItem Seat, string Id, string Name)> PlanFullArrangement(Random rnd)
    {
        var result = new List<(SeatItem, string, string)>();
        // 在座位表里改成请假/休学的学生不再排座
        var active = _students.Where(s => _studentVmById[s.Id].IsNormal).ToList();
        if (_bands.Count == 0)
        {
            // 单班：全员乱序后按座位顺序排（附带低优先级处理）
            var seats = _seats.Where(s => s.Exists)
                .OrderBy(s => s.Row).ThenBy(s => s.Col).ToList();
            // Ordering by random keys shuffles the pool; PlanFill then seats the students row by
            // row from row 0.
            var pool = active.OrderBy(_ => rnd.Next()).ToList();
            result.AddRange(PlanFill(seats, pool));
            return result;
        }
        // 多班：每班内独立乱序，只占本班色带列范围
        var leftovers = new List<(string, string, string)>();
        foreach (var (className, start, end) in _bands)
        {
            // Each class gets only the existing seats inside its own inclusive column range, in
            // row-major order.
            var bandSeats = _seats.Where(s => s.Exists && s.Col >= start && s.Col <= end)
                .OrderBy(s => s.Row).ThenBy(s => s.Col).ToList();
            var bandPool = active.Where(s => s.ClassName == className).OrderBy(_ => rnd.Next()).ToList();
            result.AddRange(PlanFill(bandSeats, bandPool));
            // PlanFill removes every placed student from bandPool, so only the students who did
            // not fit in their band are added here.
            leftovers.AddRange(bandPool); // 色带空位不够的学生放到后面补
        }
        if (leftovers.Count > 0)
        {
            // 只补到各色带排完后仍空着的座位上
            var anySeats = _seats.Where(s => s.Exists && !result.Any(p => p.Item1 == s))
                .OrderBy(s => s.Row).ThenBy(s => s.Col).ToList();
            result.AddRange(PlanFill(anySeats, leftovers));
        }
        return result;
    }

    /// <summary>
    /// Fills normal seats first and low-priority seats second, each pass in list order, taking
    /// students from the front of pool and removing them. In the 3+3+3 room, 54 seats include 3
    /// low-priority ones, so 52 students fill all 51 normal seats and then (5,0).
    /// </summary>
    List<(SeatItem Seat, string Id, string Name)> PlanFill(
        List<SeatItem> seats, List<(string Id, string Name, string ClassName)> pool)
    {
        var planned = new List<(SeatItem, string, string)>();
        foreach (bool lowPriority in new[] { false, true })
        {
            foreach (var seat in seats.Where(s => s.LowPriority == lowPriority))
            {
                if (pool.Count == 0) break;
                var p = pool[0]; pool.RemoveAt(0);
                planned.Add((seat, p.Id, p.Name));
            }
        }
        return planned;
    }

    /// <summary>
    /// Same two-pass order as PlanFill, but it assigns directly onto the seats and returns as soon
    /// as the pool is empty.
    /// </summary>
    void FillSeats(List<SeatItem> seats, List<(string Id, string Name, string ClassName)> pool)
    {
        foreach (bool lowPriority in new[] { false, true })
        {
            foreach (var seat in seats.Where(s => s.LowPriority == lowPriority))
            {
                if (pool.Count == 0) return;
                var p = pool[0]; pool.RemoveAt(0);
                AssignSeat(seat, p.Id, p.Name);
            }
        }
    }

    // 把 seats 上现有的学生打乱重排；avoidLast 时抽样多盘，
    // 挑仍坐原座位人数最少的那盘。全班规模小，CPU 成本可忽略。
    void DerangeIntoSeats(List<SeatItem> seats, Random rnd, bool avoidLast)
    {
        if (seats.Count == 0) return;
        // The pool comes from the same seats, empty ones included, so pool size always equals the
        // seat count.
        var pool = seats.Select(s => (s.StudentId, s.StudentName)).ToList();
        int n = seats.Count;
        var best = pool;
        int bestConflict = int.MaxValue;
        int tries = avoidLast ? 80 : 1;
        for (int attempt = 0; attempt < tries; attempt++)
        {
            var candidate = pool.OrderBy(_ => rnd.Next()).ToList();
            int conflicts = 0;
            // A conflict is a position where the candidate puts back the id that seat already
            // holds.
            for (int i = 0; i < n; i++)
                if (candidate[i].StudentId == seats[i].StudentId) conflicts++;
            if (conflicts < bestConflict)
            {
                bestConflict = conflicts;
                best = candidate;
                if (conflicts == 0) break;
            }
        }
        // Unlike Generate, this neither pushes undo nor saves.
        for (int i = 0; i < n; i++) AssignSeat(seats[i], best[i].StudentId, best[i].StudentName);
    }

    // 无避让的简单乱序
    void ShuffleBySeats(List<SeatItem> seats)
    {
        // Sorting by fresh GUIDs gives a random order; no undo or save happens here.
        var pool = seats.Select(s => (s.StudentId, s.StudentName)).OrderBy(_ => Guid.NewGuid()).ToList();
        for (int i = 0; i < seats.Count; i++) AssignSeat(seats[i], pool[i].StudentId, pool[i].StudentName);
    }

    void ClearSeatData()
    {
        // Also clears IsSelected; IsChecked is left as it was.
        foreach (var s in _seats) { ClearSeat(s); s.IsSelected = false; }
    }

    void AssignSeat(SeatItem seat, string studentId, string studentName)
    {
        seat.StudentId = studentId;
        seat.StudentName = studentName;
        // Class, role, colour and focus are looked up from the id each time, so a seat never keeps
        // data from its previous student.
        seat.StudentClass = ClassOf(studentId);
        seat.StudentRole = RoleOf(studentId);
        seat.SeatBackground = BackgroundFor(studentId);
        seat.IsFocus = FocusStore.IsFocused(studentId);
    }

    void ClearSeat(SeatItem seat)
    {
        seat.StudentId = "";
        seat.StudentName = "";
        seat.StudentClass = "";
        seat.StudentRole = "";
        // Empty seats always take the room colour, even on multi-class charts.
        seat.SeatBackground = RoomColor;
        seat.IsFocus = false;
    }

    // 多班时座位底色按班级区分；单班保持跟随当前格局色
    string BackgroundFor(string studentId)
    {
        var cls = ClassOf(studentId);
        // ClassOf returns empty on single-class charts, so those seats use the room colour; a
        // class with no palette entry does too.
        return !string.IsNullOrEmpty(cls) && _classColors.TryGetValue(cls, out var c) ? c : RoomColor;
    }

    string RoomColor => string.IsNullOrEmpty(CurrentSeatColor) ? "#D4A574" : CurrentSeatColor;

    void RefreshSeatColors()
    {
        foreach (var seat in _seats)
            seat.SeatBackground = seat.IsEmpty ? RoomColor : BackgroundFor(seat.StudentId);
    }

    /// <summary>
    /// A class is reported only on multi-class charts; unknown or empty ids give an empty string.
    /// </summary>
    string ClassOf(string studentId) =>
        IsMultiClass && !string.IsNullOrEmpty(studentId) && _classById.TryGetValue(studentId, out var c) ? c : "";

    string RoleOf(string studentId) =>
        _roleById.TryGetValue(studentId, out var r) ? r : "";

    // ── 座位操作 ──
    public void Swap(SeatItem a, SeatItem b)
    {
        PushUndo();
        // a's student is copied first because AssignSeat overwrites a. Swapping with an empty seat
        // moves the student over and gives the other seat an empty id.
        var tmp = (a.StudentId, a.StudentName);
        AssignSeat(a, b.StudentId, b.StudentName);
        AssignSeat(b, tmp.StudentId, tmp.StudentName);
        AutoSave();
    }

    /// <summary>
    /// Includes inactive students, since it reads the full view-model table.
    /// </summary>
    public IReadOnlyCollection<StudentViewModel> AllStudents => _studentVmById.Values;

    // 勾选座位 = 该座位的学生被选中
    public List<StudentViewModel> GetCheckedStudents()
    {
        var result = new List<StudentViewModel>();
        // Seats whose id has no view model are skipped.
        foreach (var seat in _seats.Where(s => s.IsChecked && !s.IsEmpty))
            if (_studentVmById.TryGetValue(seat.StudentId, out var vm)) result.Add(vm);
        return result;
    }

    /// <summary>
    /// Counts every checked seat, whereas GetCheckedStudents skips empty seats and unknown ids.
    /// </summary>
    public int CheckedCount => _seats.Count(s => s.IsChecked);

    // 已入座的“正常点名”学生（随机点名的“座位表”抽取池）
    public List<StudentViewModel> SeatedNormalStudents() =>
        _seats.Where(s => !s.IsEmpty &&
                          _studentVmById.TryGetValue(s.StudentId, out var vm) &&
                          vm.IsNormal)
              .Select(s => _studentVmById[s.StudentId]).Distinct().ToList();

    public void CheckPickedStudents(IEnumerable<StudentViewModel> picked)
    {
        // Occupied seats are checked exactly when their student is in picked; checks on empty
        // seats are left untouched.
        var ids = picked.Select(p => p.Model.Id).ToHashSet();
        foreach (var s in _seats.Where(s => !s.IsEmpty)) s.IsChecked = ids.Contains(s.StudentId);
    }

    public void ClearChecks() { foreach (var s in _seats) s.IsChecked = false; }

    public void SelectAllSeats() { foreach (var s in _seats.Where(s => !s.IsEmpty)) s.IsChecked = true; }
    /// <summary>
    /// Both only touch occupied seats.
    /// </summary>
    public void InvertSeats() { foreach (var s in _seats.Where(s => !s.IsEmpty)) s.IsChecked = !s.IsChecked; }

    public void RemoveStudentFromSeats(string studentId)
    {
        PushUndo();
        // Every seat holding this id is cleared and unchecked, after an undo snapshot.
        foreach (var seat in _seats.Where(s => s.StudentId == studentId)) { ClearSeat(seat); seat.IsChecked = false; }
        AutoSave();
    }

    public List<StudentViewModel> UnseatedStudents()
    {
        // Returns every known student not on any seat, inactive ones included, sorted by class and
        // then by name.
        var seated = _seats.Where(s => !s.IsEmpty).Select(s => s.StudentId).ToHashSet();
        return _studentVmById.Values.Where(vm => !seated.Contains(vm.Model.Id))
            .OrderBy(vm => vm.ClassName).ThenBy(vm => vm.Name).ToList();
    }

    // 给一个空座位补一位学生（例如从侧栏拖入一位未入座的学生）；
    // 座位非空时不做任何事，可撤销，并自动存盘
    public void AssignStudentToSeat(SeatItem seat, StudentViewModel vm)
    {
        if (seat is null || vm is null || !seat.IsEmpty) return;
        PushUndo();
        AssignSeat(seat, vm.Model.Id, vm.Model.Name);
        AutoSave();
    }

    [RelayCommand]
    void SaveJson()
    {
        // The suggested name joins the class key, the layout name and a timestamp to the minute,
        // as ClassA+ClassB_<layout>_yyyyMMdd_HHmm.json.
        var dlg = new SaveFileDialog
        {
            Title = "保存座位表", Filter = "座位表文件|*.json",
            FileName = $"{SanitizeFileName(_classKey)}_{SanitizeFileName(SelectedRoom.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.json",
        };
        if (dlg.ShowDialog() != true) return;
        // Same JSON shape as AutoSave, so LoadJson can read it back.
        var data = new
        {
            room = SelectedRoom.Name,
            seats = _seats.Where(s => s.Exists && !s.IsEmpty)
                .Select(s => new { row = s.Row, col = s.Col, student_id = s.StudentId, name = s.StudentName }),
        };
        File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        System.Windows.MessageBox.Show("座位表已保存", "成功");
    }

    [RelayCommand]
    void LoadJson()
    {
        var dlg = new OpenFileDialog { Title = "导入座位表", Filter = "座位表文件|*.json" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(dlg.FileName));
            // GetProperty throws when seats is missing, which lands in the catch and shows the
            // message. The undo snapshot is pushed only after parsing has succeeded.
            var seatsEl = doc.RootElement.GetProperty("seats");
            PushUndo();
            ClearSeatData();
            foreach (var seatEl in seatsEl.EnumerateArray())
            {
                int r = seatEl.GetProperty("row").GetInt32();
                int c = seatEl.GetProperty("col").GetInt32();
                // Seats are matched by coordinates in the current layout and the file's room field
                // is not read, so a file from another layout fills only the coordinates that exist
                // here.
                var seat = _seats.FirstOrDefault(s => s.Row == r && s.Col == c);
                if (seat != null && seat.Exists)
                    AssignSeat(seat, seatEl.GetProperty("student_id").GetString() ?? "",
                               seatEl.GetProperty("name").GetString() ?? "");
            }
            int cleared = RemoveInactiveFromSeats();
            // The import is always written as the current layout's autosave, whether or not any
            // seat was cleared.
            AutoSave();
            System.Windows.MessageBox.Show(cleared > 0
                ? $"座位表已导入（已跳过 {cleared} 名请假/休学/入伍学生的座位）"
                : "座位表已导入", "成功");
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("导入失败：" + ex.Message, "错误"); }
    }

    // ── 签到遮暗 ──
    public void DimAllSeatsForSignin() { foreach (var s in _seats.Where(x => !x.IsEmpty)) s.SigninDimmed = true; }
    /// <summary>
    /// Clears dimming on every seat, empty ones included.
    /// </summary>
    public void RestoreAllSeats() { foreach (var s in _seats) s.SigninDimmed = false; }

    /// <summary>把已签到学生的座位恢复常亮。
    ///  先按学号匹配（不区分大小写）；学号没命中再按姓名精确匹配。返回恢复的座位数。</summary>
    public int RestoreSignedSeat(string studentNo, string studentName)
    {
        int restored = 0;
        var dim = _seats.Where(x => !x.IsEmpty && x.SigninDimmed).ToList();

        // Name matching runs only when no seat matched by student number. More than one seat can
        // be restored when a student holds several seats or when names repeat.
        if (!string.IsNullOrWhiteSpace(studentNo))
        {
            foreach (var s in dim)
            {
                if (!_studentVmById.TryGetValue(s.StudentId, out var vm)) continue;
                // Both sides are trimmed, and a student without a number never matches here.
                if (string.Equals(vm.Model.StudentNumber?.Trim(), studentNo.Trim(), StringComparison.OrdinalIgnoreCase))
                { s.SigninDimmed = false; restored++; }
            }
        }

        if (restored == 0 && !string.IsNullOrWhiteSpace(studentName))
        {
            foreach (var s in dim.Where(x => x.SigninDimmed).Where(
                x => string.Equals(x.StudentName?.Trim(), studentName.Trim(), StringComparison.Ordinal)))
            { s.SigninDimmed = false; restored++; }
        }

        return restored;
    }
}
