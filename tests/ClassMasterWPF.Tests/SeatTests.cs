/*
 * Drives SeatArrangementViewModel through seat generation, manual moves, undo, per-room saving,
 * selection and roll-call dimming, reading the chart back from Rows. Each test builds students
 * with Class, opens a view model through Open so Dispose can call DetachFocus on it, and compares
 * charts with Seats and Layout. AvoidLastSeatLayout and PreferredClassroom live on the shared
 * CardSettingsService.Current, so tests that change them put the old value back in a finally
 * block.
 */
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;
using Xunit;

namespace ClassMasterWPF.Tests;

// The view model keeps its seat files in ~/.classmaster_seats under a key made of the class names;
// each test uses fresh class names and removes its files afterwards.
public class SeatTests : IDisposable
{
    /// <summary>
    /// The first eight hex characters of a fresh GUID go into every class name and student id. This
    /// keeps this instance's students and seat files apart from other tests, and lets Dispose find
    /// its files by pattern.
    /// </summary>
    readonly string _tag = Guid.NewGuid().ToString("N")[..8];
    readonly List<SeatArrangementViewModel> _vms = new();

    public void Dispose()
    {
        foreach (var vm in _vms) vm.DetachFocus();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".classmaster_seats");
        if (Directory.Exists(dir))
            foreach (var f in Directory.GetFiles(dir, "*" + _tag + "*")) File.Delete(f);
    }

    /// <summary>
    /// The first `inactive` students are on leave, so Class("A", 31, inactive: 1) has 30 active
    /// students. Student numbers are NO + class + index, such as NOA0, which the roll-call test
    /// looks up.
    /// </summary>
    List<StudentViewModel> Class(string cls, int n, int inactive = 0) =>
        Enumerable.Range(0, n).Select(i => new StudentViewModel(new Student
        {
            Id = $"{_tag}-{cls}-{i}", Name = $"{cls}{i}", ClassName = $"{_tag}{cls}",
            StudentNumber = $"NO{cls}{i}", Status = i < inactive ? "leave" : "normal",
        })).ToList();

    SeatArrangementViewModel Open(List<StudentViewModel> students)
    {
        var vm = new SeatArrangementViewModel(students);
        _vms.Add(vm);
        return vm;
    }

    static List<SeatItem> Seats(SeatArrangementViewModel vm) => vm.Rows.SelectMany(r => r).ToList();
    /// <summary>
    /// ToDictionary throws on a repeated id, so building a Layout also proves that no student sits
    /// in two seats.
    /// </summary>
    static Dictionary<string, (int, int)> Layout(SeatArrangementViewModel vm) =>
        Seats(vm).Where(s => !s.IsEmpty).ToDictionary(s => s.StudentId, s => (s.Row, s.Col));

    [Fact]
    public void Generate_TwoClasses_SeatsEveryActiveStudentOnceInItsBand()
    {
        // Room 明礼楼（2+4+2）: 7 rows x 8 columns; class A gets columns 0-3 (28 seats) and has
        // 30 active students, so two are left over and must go to seats nobody has.
        var a = Class("A", 31, inactive: 1);
        var b = Class("B", 5);
        var vm = Open(a.Concat(b).ToList());
        vm.SelectedRoom = SeatArrangementViewModel.AllRooms[0];
        vm.GenerateCommand.Execute(null);

        var seated = Seats(vm).Where(s => !s.IsEmpty).Select(s => s.StudentId).ToList();
        Assert.Equal(35, seated.Count);
        // Only a[0], who is on leave, is missing; every other student of both classes appears
        // exactly once.
        Assert.Equal(a.Skip(1).Concat(b).Select(s => s.Model.Id).OrderBy(x => x), seated.OrderBy(x => x));
        Assert.All(Seats(vm).Where(s => s.Col <= 3), s => Assert.StartsWith(_tag + "-A-", s.StudentId));
        Assert.All(Seats(vm).Where(s => s.StudentId.Contains("-B-")), s => Assert.InRange(s.Col, 4, 7));
        Assert.Equal(_tag + "B", Seats(vm).First(s => s.StudentId.Contains("-B-")).StudentClass);

        // The teacher view mirrors the class bands along with the seats.
        vm.ViewMode = SeatArrangementViewModel.SeatViewMode.Teacher;
        // In teacher view the bands are reversed, so B's band is listed before A's.
        Assert.Equal(new[] { _tag + "B", _tag + "A" }, vm.BandLabels.Select(l => l.ClassName));
    }

    [Fact]
    public void Generate_UsesLowPrioritySeatsOnlyWhenTheOthersAreFull()
    {
        var room = SeatArrangementViewModel.AllRooms.First(r => r.LowPrioritySeats.Count == 3); // 706: 54 seats
        var vm = Open(Class("A", 51));
        vm.SelectedRoom = room;
        vm.GenerateCommand.Execute(null);
        // With 51 students and 51 ordinary seats, all three low-priority seats stay empty; 52
        // students need exactly one of them.
        Assert.All(Seats(vm).Where(s => s.LowPriority), s => Assert.True(s.IsEmpty));
        Assert.Equal(51, Seats(vm).Count(s => !s.IsEmpty));

        vm = Open(Class("B", 52));
        vm.SelectedRoom = room;
        vm.GenerateCommand.Execute(null);
        Assert.Equal(1, Seats(vm).Count(s => s.LowPriority && !s.IsEmpty));
    }

    [Fact]
    public void Generate_AvoidLastLayout_NobodyKeepsTheirSeat()
    {
        var settings = CardSettingsService.Current;
        var old = settings.AvoidLastSeatLayout;
        settings.AvoidLastSeatLayout = true;
        try
        {
            var vm = Open(Class("A", 3));
            vm.GenerateCommand.Execute(null);
            // Generation is random, so this is repeated six times: each time all three students
            // stay seated and none keeps the previous (row, column).
            for (int round = 0; round < 6; round++)
            {
                var before = Layout(vm);
                vm.GenerateCommand.Execute(null);
                var after = Layout(vm);
                Assert.Equal(before.Keys.OrderBy(x => x), after.Keys.OrderBy(x => x));
                Assert.All(after, kv => Assert.NotEqual(before[kv.Key], kv.Value));
            }
        }
        finally { settings.AvoidLastSeatLayout = old; }
    }

    [Fact]
    public void SwapAssignRemoveAndUndo()
    {
        var students = Class("A", 4);
        var vm = Open(students);
        vm.GenerateCommand.Execute(null);
        var generated = Layout(vm);
        var s = Seats(vm);
        // The test relies on the first two seats in row order being filled after generation, while
        // with only four students some seat stays empty.
        var (first, second, empty) = (s[0], s[1], s.First(x => x.IsEmpty));
        var (id0, id1) = (first.StudentId, second.StudentId);

        vm.Swap(first, empty);                       // drag onto an empty seat moves the student
        Assert.Equal(id0, empty.StudentId);
        Assert.True(first.IsEmpty);
        vm.AssignStudentToSeat(second, students[0]); // occupied seat: nothing happens
        Assert.Equal(id1, second.StudentId);

        vm.RemoveStudentFromSeats(id1);              // status change takes the student off the chart
        Assert.Contains(vm.UnseatedStudents(), x => x.Model.Id == id1);
        vm.AssignStudentToSeat(first, vm.UnseatedStudents().Single());
        Assert.Equal(id1, first.StudentId);

        // Three undos revert the assignment, the removal and the move in reverse order. The
        // refused assignment onto an occupied seat left no step, so the fourth undo reaches the
        // generation itself.
        vm.Undo(); vm.Undo(); vm.Undo();
        Assert.Equal(generated, Layout(vm));
        vm.Undo();                                   // undoes the generation itself
        Assert.Empty(Layout(vm));
        Assert.False(vm.CanUndo);
    }

    [Fact]
    public void ChangingRoom_ClearsUndo_SoNoOtherRoomsChartIsLaidBack()
    {
        var vm = Open(Class("A", 12));
        vm.SelectedRoom = SeatArrangementViewModel.AllRooms.First(r => r.Name.StartsWith("实训室706"));
        vm.GenerateCommand.Execute(null);
        Assert.True(vm.CanUndo);

        // Changing room drops the undo history, so a later Undo cannot lay the previous room's
        // chart into this one.
        vm.SelectedRoom = SeatArrangementViewModel.AllRooms.First(r => r.Name.StartsWith("知行楼"));
        Assert.False(vm.CanUndo);
        vm.Undo();
        Assert.Empty(Layout(vm));
    }

    [Fact]
    public void Generate_LeavesOutStudentsSetToLeaveInTheChart()
    {
        var students = Class("A", 5);
        var vm = Open(students);
        vm.GenerateCommand.Execute(null);
        // What the seat menu does once the server accepted 请假.
        students[2].Model.Status = "leave";
        vm.RemoveStudentFromSeats(students[2].Model.Id);

        // Regenerating skips the student now on leave, so four of the five are seated.
        vm.GenerateCommand.Execute(null);
        Assert.Equal(4, Layout(vm).Count);
        Assert.DoesNotContain(students[2].Model.Id, Layout(vm).Keys);
    }

    [Fact]
    public void Layout_IsSavedPerRoomAndRestored_InactiveStudentsDropped()
    {
        var students = Class("A", 6);
        var vm = Open(students);
        var room3 = SeatArrangementViewModel.AllRooms[3];
        vm.SelectedRoom = room3;
        vm.GenerateCommand.Execute(null);
        var layout = Layout(vm);

        vm.SelectedRoom = SeatArrangementViewModel.AllRooms[0];   // another room: its own (empty) chart
        Assert.Empty(Layout(vm));
        vm.SelectedRoom = room3;
        Assert.Equal(layout, Layout(vm));

        // The preferred room has no chart, so the window opens in the room that has one and
        // restores it from the file, leaving out a student who is now on leave.
        students[0].Model.Status = "leave";
        var reopened = Open(students);
        Assert.Same(room3, reopened.SelectedRoom);
        // The expected chart is the saved one minus the student now on leave; everyone else keeps
        // their seat.
        layout.Remove(students[0].Model.Id);
        Assert.Equal(layout, Layout(reopened));
    }

    [Fact]
    public void OpensInThePreferredRoom_OldNamesMapped()
    {
        var settings = CardSettingsService.Current;
        var old = settings.PreferredClassroom;
        // The older setting name 知行楼教室 maps to the current room name 知行楼（4+4）.
        settings.PreferredClassroom = "知行楼教室";
        try { Assert.Equal("知行楼（4+4）", Open(Class("A", 2)).SelectedRoom.Name); }
        finally { settings.PreferredClassroom = old; }
    }

    [Fact]
    public void Checks_RandomPickPool_AndTeacherView()
    {
        var students = Class("A", 5);
        var vm = Open(students);
        vm.GenerateCommand.Execute(null);
        students[4].Model.Status = "leave";
        // The status changed after generation, so the student stays in a seat but drops out of
        // SeatedNormalStudents.
        Assert.Equal(4, vm.SeatedNormalStudents().Count);

        vm.SelectAllSeats();
        // SelectAllSeats checks all five seated students, including the one on leave.
        // CheckPickedStudents then leaves only the two picked ones checked, and inverting leaves
        // the other three.
        Assert.Equal(5, vm.CheckedCount);
        vm.CheckPickedStudents(students.Take(2));
        Assert.Equal(students.Take(2).Select(s => s.Model.Id).OrderBy(x => x),
                     vm.GetCheckedStudents().Select(s => s.Model.Id).OrderBy(x => x));
        vm.InvertSeats();
        Assert.Equal(3, vm.CheckedCount);

        vm.ViewMode = SeatArrangementViewModel.SeatViewMode.Teacher;
        // Teacher view mirrors the chart, so the last seat of the last row is shown first and its
        // GroupEnd becomes its DisplayGroupStart.
        Assert.Same(vm.Rows[^1][^1], vm.DisplayRows[0][0]);
        Assert.Equal(vm.DisplayRows[0][0].GroupEnd, vm.DisplayRows[0][0].DisplayGroupStart);
    }

    [Fact]
    public void RollCall_DimsSeatsAndRestoresByNumberThenName()
    {
        var vm = Open(Class("A", 3));
        vm.GenerateCommand.Execute(null);
        vm.DimAllSeatsForSignin();
        Assert.Equal(3, Seats(vm).Count(s => s.SigninDimmed));
        // RestoreSignedSeat returns how many seats it undimmed. A number matches after trimming
        // and ignoring case even with a wrong name, an already restored seat counts 0, a name
        // alone matches when the number is empty, and an unknown pair matches nothing.
        Assert.Equal(1, vm.RestoreSignedSeat(" noa0 ", "别人"));
        Assert.Equal(0, vm.RestoreSignedSeat("NOA0", ""));
        Assert.Equal(1, vm.RestoreSignedSeat("", "A1"));
        Assert.Equal(0, vm.RestoreSignedSeat("X", "nobody"));
        vm.RestoreAllSeats();
        Assert.DoesNotContain(Seats(vm), s => s.SigninDimmed);
    }
}
