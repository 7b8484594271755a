/*
 * Code-behind for a WPF seat-plan window. It builds a SeatArrangementViewModel from the given
 * students, binds it as DataContext, and routes seat clicks, drags, right-click menu items and
 * toolbar buttons into that view model or into dialogs: single and batch scoring, student picker,
 * random pick, appearance and scan-in. A drag carries the source SeatItem in a private DataObject
 * format, and dropping it on another seat calls Swap. The constructor subscribes to the static
 * ScaninSignals events and the Closing handler unsubscribes. A one-second DispatcherTimer pops up
 * a student's avatar while the pointer rests on an occupied seat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views
{
    /// <summary>
    /// 座位安排窗口：一个座位 = 一个框。点击已安排的座位打开该学生的加减分框，
    /// 拖拽可交换座位，右键可批量加减分、设置请假/休学/在读、重点关注或指派学生；
    /// 扫码签到期间座位变暗，学生签到后还原。关闭窗口时保存当前座位排列。
    /// </summary>
    public partial class SeatArrangementWindow
    {
        private readonly SeatArrangementViewModel _vm;                          // 座位排列 VM
        private readonly List<Rule> _rules;                                     // 加减分规则
        private readonly List<StudentViewModel> _students;                      // 班级学生
        /// <summary>
        /// Set on a left press over an occupied seat. It is cleared by a click, by releasing the
        /// button before a drag starts, or when a drag ends, so a stale source is never swapped
        /// later.
        /// </summary>
        private SeatItem? _dragSource;                                          // 拖拽源座位
        private Point _dragStartPoint;                                          // 鼠标按下位置
        /// <summary>
        /// True only while DoDragDrop is running. Seat_Click checks it so a click raised during a
        /// drag does not open the score dialog.
        /// </summary>
        private bool _isDragging;                                                // 是否正在拖拽
        /// <summary>
        /// Movement is measured per axis in window coordinates. Moving 5 px right and 3 px down is
        /// still a click, while 6 px along either axis starts a drag.
        /// </summary>
        private const double DragThreshold = 6.0;                                // 拖拽阈值（像素）

        // 座位悬停头像：鼠标停在已安排的座位上 1 秒，弹出该学生的头像
        private readonly DispatcherTimer _seatHoverTimer;
        /// <summary>
        /// The seat and its button under the pointer, remembered for the timer tick. Mouse leave
        /// clears both, so a tick that fires late finds nothing and returns.
        /// </summary>
        private SeatItem? _hoverSeat;
        private Button? _hoverSeatButton;

        public SeatArrangementWindow(List<StudentViewModel> students, List<Rule> rules,
                                     List<string>? pickedClassNames = null)
        {
            InitializeComponent();

            _students = students;
            _rules = rules;
            // A null class list becomes an empty list, so the scan-in window always receives a
            // non-null list.
            _pickedClassNames = pickedClassNames ?? new();
            _vm = new SeatArrangementViewModel(students);
            DataContext = _vm;

            // 订阅扫码信号 —— 学生签到时本座位若被指派该学生就自动还原
            ScaninSignals.SigninStarted += OnSigninStarted;
            ScaninSignals.StudentSigned += OnStudentSigned;
            ScaninSignals.SigninStopped += OnSigninStopped;
            // Records the subscription so DetachSignals can be called more than once without
            // unsubscribing twice.
            _signalsAttached = true;

            // The handler is registered before _seatHoverTimer is created. This works because the
            // lambda reads the field only when the window actually closes. Signals and focus are
            // detached before AutoSave, so no event can change seats during or after the save.
            Closing += (_, _) =>
            {
                _seatHoverTimer.Stop();
                SeatAvatarPopup.IsOpen = false;          // 关窗时顺手收掉座位头像浮层
                DetachSignals();
                _vm.DetachFocus();     // 摘掉焦点订阅
                _vm.AutoSave();        // 关闭窗口前强制把当前班级座位排列保存到配置文件
            };

            _seatHoverTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _seatHoverTimer.Tick += SeatHoverTimer_Tick;
        }

        // ---------------------------------------------------------------
        // 扫码签到用的班级名单
        // ---------------------------------------------------------------
        private readonly List<string> _pickedClassNames;

        // ---------------------------------------------------------------
        // 扫码签到信号 —— 仅本座位 VM 内部变暗/还原座位
        // ---------------------------------------------------------------
        private bool _signalsAttached;
        private void DetachSignals()
        {
            // Makes repeated calls harmless after the first detach.
            if (!_signalsAttached) return;
            ScaninSignals.SigninStarted -= OnSigninStarted;
            ScaninSignals.StudentSigned -= OnStudentSigned;
            ScaninSignals.SigninStopped -= OnSigninStopped;
            _signalsAttached = false;
        }

        // 签到开始 → 所有座位变暗
        private void OnSigninStarted()
        {
            // Dispatcher.Invoke runs the dimming on the UI thread whichever thread raised the
            // signal, and blocks that thread until it finishes.
            Dispatcher.Invoke(() => _vm.DimAllSeatsForSignin());
        }

        // 学生签到 → 本座位 VM 内部若被指派该学生，则还原
        private bool OnStudentSigned(string studentNo, string studentName)
        {
            // The signal raiser gets true only when RestoreSignedSeat reports at least one
            // restored seat. Invoke waits for the UI thread, so the count is ready before
            // returning.
            return Dispatcher.Invoke(() => _vm.RestoreSignedSeat(studentNo, studentName) > 0);
        }

        // 签到结束 → 还原所有座位
        private void OnSigninStopped(IReadOnlyList<string> missingNames)
        {
            // The list of missing names is not used here; every seat is restored regardless.
            Dispatcher.Invoke(() => _vm.RestoreAllSeats());
        }

        // ---------------------------------------------------------------
        // 座位悬停头像弹窗
        // ---------------------------------------------------------------
        private void Seat_MouseEnter(object sender, MouseEventArgs e)
        {
            // Only a Button whose Tag is an occupied SeatItem arms the timer. Stop followed by
            // Start restarts the one-second countdown from the latest entry.
            if (sender is not Button button || button.Tag is not SeatItem seat || seat.IsEmpty) return;
            _hoverSeat = seat;
            _hoverSeatButton = button;
            _seatHoverTimer.Stop();
            _seatHoverTimer.Start();
        }

        private void Seat_MouseLeave(object sender, MouseEventArgs e)
        {
            _seatHoverTimer.Stop();
            _hoverSeat = null;
            _hoverSeatButton = null;
            SeatAvatarPopup.IsOpen = false;
        }

        /// <summary>
        /// The timer is one-shot in effect because the tick stops it first. The fields are copied
        /// to locals so the code after the await keeps working with the seat that was hovered when
        /// the tick fired.
        /// </summary>
        private async void SeatHoverTimer_Tick(object? sender, EventArgs e)
        {
            _seatHoverTimer.Stop();

            var seat = _hoverSeat;
            var button = _hoverSeatButton;
            if (seat == null || seat.IsEmpty || button == null) return;

            // The seat is matched to a student by Id. If no match exists, no popup is shown.
            var student = _students.FirstOrDefault(s => s.Model.Id == seat.StudentId);
            if (student == null) return;

            SeatAvatarPopup.PlacementTarget = button;
            SeatAvatarPopup.IsOpen = true;

            if (student.AvatarImage != null)
            {
                SeatAvatarImage.Source = student.AvatarImage;
                return;
            }

            // 缓存里没有缩略图 → 在后台现抓一份，抓回来后只更新当前仍在悬停的那一个学生
            SeatAvatarImage.Source = null;   // not the previous student's picture meanwhile
            var bmp = await AvatarService.GetAvatarAsync(student.Model);
            if (bmp == null) return;

            // The fetched bitmap is stored on the student view model, so the next hover takes the
            // cached path above without fetching again.
            await Dispatcher.InvokeAsync(() => student.AvatarImage = bmp);

            // The user may have moved to another seat or left during the download. In that case
            // the bitmap is only cached and the popup is not changed.
            if (_hoverSeat?.StudentId == student.Model.Id && SeatAvatarPopup.IsOpen)
                SeatAvatarImage.Source = bmp;
        }

        // ---------------------------------------------------------------
        // 点击座位：只有该座位已安排学生时，打开那个学生的加减分框
        // ---------------------------------------------------------------
        private void Seat_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: SeatItem seat }) return;
            if (_isDragging) return;              // 拖拽之后那次 Click 忽略，避免误开对话框
            // Clears any source left by the preceding mouse press, so a plain click does not leave
            // a pending drag.
            _dragSource = null;

            if (string.IsNullOrEmpty(seat.StudentId)) return;   // 空座位只能拖拽或右键指派

            var student = _students.FirstOrDefault(s => s.Model.Id == seat.StudentId);
            if (student == null) return;

            try
            {
                var dlg = new ScoreDialog(student, _rules) { Owner = this };
                dlg.ShowDialog();
                // The title is updated only when the dialog reports that a score actually changed.
                // Errors from creating or showing the dialog are shown in a message box.
                if (dlg.Changed)
                    Title = $"座位安排 - {seat.StudentName} 已更新分数";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "打开加减分失败");
            }
        }

        // ---------------------------------------------------------------
        // 拖拽交换
        // ---------------------------------------------------------------
        private const string SeatDragFormat = "ClassMaster/SeatItem";

        private void Seat_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Button { Tag: SeatItem seat }) return;
            // Pressing an empty seat clears any previous source, so moving the mouse afterwards
            // cannot start a drag from an old seat.
            if (seat.IsEmpty) { _dragSource = null; return; }   // 空座位不能拖，让 Click 还可用
            _dragSource = seat;
            // GetPosition(null) measures relative to the window, the same frame that
            // Seat_PreviewMouseMove uses for comparison.
            _dragStartPoint = e.GetPosition(null);
            _isDragging = false;
        }

        private void Seat_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragSource == null) return;
            // If the button is released before the threshold is crossed, the drag candidate is
            // dropped.
            if (e.LeftButton != MouseButtonState.Pressed) { _dragSource = null; return; }
            if (_isDragging) return;

            var pos = e.GetPosition(null);
            if (Math.Abs(pos.X - _dragStartPoint.X) < DragThreshold &&
                Math.Abs(pos.Y - _dragStartPoint.Y) < DragThreshold) return;

            // Set before the drag begins so the hover popup and Seat_Click stay inactive while
            // DoDragDrop runs.
            _isDragging = true;

            // 拖拽开始：暂停座位悬停头像
            _seatHoverTimer.Stop();
            SeatAvatarPopup.IsOpen = false;
            _hoverSeat = null;

            // Highlights the source seat for the duration of the drag. The finally block always
            // clears it.
            _dragSource.IsSelected = true;
            try
            {
                // 把源座位作为对象塞进 DataObject，不用 SetText —— SetText 会触发剪贴板
                // UIPI 校验，系统分配不到剪贴板会 OLE E_OUTOFMEMORY。
                var data = new DataObject(SeatDragFormat, _dragSource);
                // DoDragDrop blocks until the drop completes or is cancelled. Seat_Drop runs
                // inside this call.
                DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
            }
            catch { /* 拖拽取消或失败不影响选择 */ }
            finally
            {
                // Runs whether the drop succeeded, was cancelled or threw, returning the window to
                // the no-drag state.
                _dragSource.IsSelected = false;
                _dragSource = null;
                _isDragging = false;
            }
        }

        private void Seat_DragOver(object sender, DragEventArgs e)
        {
            // Only data in the seat format is accepted. Any other payload shows the no-drop cursor
            // and is left unhandled for other elements.
            if (e.Data.GetDataPresent(SeatDragFormat))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void Seat_Drop(object sender, DragEventArgs e)
        {
            // The drop is marked handled before validation, so a rejected drop does not bubble up
            // to parent elements either.
            e.Handled = true;
            if (sender is not Button { Tag: SeatItem targetSeat }) return;
            if (e.Data.GetData(SeatDragFormat) is not SeatItem sourceSeat) return;
            // Dropping a seat onto itself changes nothing and leaves the title as it is.
            if (ReferenceEquals(sourceSeat, targetSeat)) return;

            _vm.Swap(sourceSeat, targetSeat);
            Title = $"座位安排 - 已拖拽交换 {sourceSeat.Label} 与 {targetSeat.Label}";
        }

        // ---------------------------------------------------------------
        // 顶部 / 底部 工具栏
        // ---------------------------------------------------------------
        // 切换视图模式：学生视角 ⇄ 教师视角
        private void ToggleView_Click(object sender, RoutedEventArgs e)
            => _vm.ViewMode = _vm.ViewMode == SeatArrangementViewModel.SeatViewMode.Student
                ? SeatArrangementViewModel.SeatViewMode.Teacher
                : SeatArrangementViewModel.SeatViewMode.Student;

        private void SeatAppearance_Click(object sender, RoutedEventArgs e)
        {
            // The appearance window is modal. With no room selected it opens with an empty name,
            // and nothing is reapplied afterwards.
            new SeatAppearanceWindow(_vm.SelectedRoom?.Name ?? "") { Owner = this }.ShowDialog();

            if (_vm.SelectedRoom is { } room)
            {
                // Reads back the colors saved for this room. If a room has no entry, the current
                // seat or font color stays unchanged.
                if (CardSettingsService.Current.RoomColors.TryGetValue(room.Name, out var color))
                    _vm.CurrentSeatColor = color;
                if (CardSettingsService.Current.RoomFontColors.TryGetValue(room.Name, out var fontColor))
                    _vm.CurrentSeatFontColor = fontColor;
            }
        }

        private void Scanin_Click(object sender, RoutedEventArgs e)
        {
            // Opened modeless and owned by the main window rather than this one. It receives the
            // class names given to the constructor and the view model's full student list.
            new ScaninWindow(_pickedClassNames, _vm.AllStudents) { Owner = Application.Current.MainWindow }.Show();
        }

        // 座位右上角复选框勾选变化：刷新已选人数
        private void SeatChecked_Changed(object sender, RoutedEventArgs e)
        {
            SelCountText.Text = $"已选 {_vm.CheckedCount} 人";
        }

        // 顶部"批量加减分"：对当前勾选的学生批量应用规则
        private void BatchScore_Click(object sender, RoutedEventArgs e)
        {
            var targets = _vm.GetCheckedStudents();
            if (targets.Count == 0)
            {
                MessageBox.Show("请先勾选座位右上角的复选框选择学生，或在座位上点右键选「批量加减分（含此座位）」。",
                                "未选择学生");
                return;
            }
            OpenBatchScore(targets);
        }

        private void ClearChecks_Click(object sender, RoutedEventArgs e)
        {
            _vm.ClearChecks();
            SelCountText.Text = "已选 0 人";
        }

        private void SelAll_Click(object sender, RoutedEventArgs e)
        {
            _vm.SelectAllSeats();
            SelCountText.Text = $"已选 {_vm.CheckedCount} 人";
        }

        private void SelInvert_Click(object sender, RoutedEventArgs e)
        {
            _vm.InvertSeats();
            SelCountText.Text = $"已选 {_vm.CheckedCount} 人";
        }

        // 随机抽选：从已就座的在读学生中抽人，抽中的自动勾选
        private void RandomPick_Click(object sender, RoutedEventArgs e)
        {
            // Only seated students with normal status are offered. With none available, the pick
            // window is never opened.
            var candidates = _vm.SeatedNormalStudents();
            if (candidates.Count == 0)
            {
                MessageBox.Show("当前没有可抽选的在读学生", "提示");
                return;
            }

            var settings = CardSettingsService.Current;
            // The previous draw is passed in together with the avoid-last-pick setting. After OK,
            // Picked is checked on the seats and the Ids in Drawn are saved as the new last pick.
            var lastPick = _vm.LoadLastPick();
            var dlg = new RandomPickWindow(candidates, settings.AvoidLastRandomPick, lastPick) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _vm.CheckPickedStudents(dlg.Picked);
                _vm.SaveLastPick(dlg.Drawn.Select(s => s.Model.Id).ToList());
                SelCountText.Text = $"已选 {_vm.CheckedCount} 人";
            }
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (!_vm.CanUndo)
            {
                MessageBox.Show("没有可撤销的操作", "提示");
                return;
            }
            _vm.Undo();
            // Undo may change check states, so the count label is refreshed.
            SelCountText.Text = $"已选 {_vm.CheckedCount} 人";
            Title = "座位安排 - 已撤销上一步";
        }

        // ---------------------------------------------------------------
        // 座位右键菜单
        // ---------------------------------------------------------------
        // 批量加减分：已勾选的学生 + 当前右键的座位
        private void SeatMenu_BatchWithThis(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: SeatItem seat }) return;

            // Copied into a new list so that adding the right-clicked student does not change the
            // list the view model returned.
            var targets = new List<StudentViewModel>(_vm.GetCheckedStudents());
            if (!string.IsNullOrEmpty(seat.StudentId))
            {
                var extra = _students.FirstOrDefault(s => s.Model.Id == seat.StudentId);
                // Compares by Id, so right-clicking a seat that is already checked does not add
                // that student twice.
                if (extra != null && !targets.Any(s => s.Model.Id == extra.Model.Id))
                    targets.Add(extra);
            }

            if (targets.Count == 0)
            {
                MessageBox.Show("请先勾选若干座位，或对该座位进行批量加减分。", "未选择学生");
                return;
            }
            OpenBatchScore(targets);
        }

        // 空座位：从尚未就座的学生中挑一个指派过来
        private void SeatMenu_Assign(object sender, RoutedEventArgs e)
        {
            // Assignment applies only to empty seats. An occupied seat ignores this menu item.
            if (sender is not MenuItem { Tag: SeatItem seat } || !seat.IsEmpty) return;

            var unseated = _vm.UnseatedStudents();
            if (unseated.Count == 0)
            {
                MessageBox.Show("所有学生都已经在座位上了，没有可指派的人。", "提示");
                return;
            }

            try
            {
                var picker = new StudentPickerWindow(unseated) { Owner = this };
                if (picker.ShowDialog() == true && picker.SelectedStudent != null)
                {
                    _vm.AssignStudentToSeat(seat, picker.SelectedStudent);
                    // The title reads seat.StudentName after assignment, so it shows the newly
                    // placed student.
                    Title = $"座位安排 - 已将 {seat.StudentName} 安排到 {seat.Label}";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "指派失败");
            }
        }

        /// <summary>
        /// Only leave asks for a duration. Suspend and normal still send the default of 2 hours to
        /// the API.
        /// </summary>
        private async void SeatMenu_Leave(object sender, RoutedEventArgs e)
            => await SetStudentStatusAsync(sender, "leave", true);

        private async void SeatMenu_Suspend(object sender, RoutedEventArgs e)
            => await SetStudentStatusAsync(sender, "suspend", false);

        private async void SeatMenu_Normal(object sender, RoutedEventArgs e)
            => await SetStudentStatusAsync(sender, "normal", false);

        // 标记 / 取消重点关注学生
        private void SeatMenu_Focus(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: SeatItem seat } || string.IsNullOrEmpty(seat.StudentId)) return;

            var student = _students.FirstOrDefault(s => s.Model.Id == seat.StudentId);
            if (student == null) return;

            // Flips the flag on the shared student view model. The title then reports the new
            // state.
            student.IsFocus = !student.IsFocus;
            Title = $"座位安排 - 已将 {seat.StudentName} {(student.IsFocus ? "标记" : "取消")}为重点关注学生";
        }

        // 设置学生状态（请假 / 休学 / 在读），成功后把该学生从座位上移走
        private async Task SetStudentStatusAsync(object sender, string status, bool askHours)
        {
            if (sender is not MenuItem { Tag: SeatItem seat } || string.IsNullOrEmpty(seat.StudentId)) return;

            var student = _students.FirstOrDefault(s => s.Model.Id == seat.StudentId);
            if (student == null) return;

            // Default duration. It is also used when the input cannot be parsed or is not
            // positive, for example "abc" or "0" gives 2, while " 5 " gives 5 after trimming.
            var hours = 2;
            if (status == "leave" && askHours)
            {
                var input = InputDialog.Show("设置请假", "请输入请假时长（小时，默认 2，到期后自动恢复在读）：", "2", this);
                // Cancelling the input dialog returns null and abandons the change before anything
                // is sent.
                if (input == null) return;
                if (!int.TryParse(input.Trim(), out hours) || hours <= 0)
                    hours = 2;
            }

            try
            {
                // The server is updated first. The local model changes only if this call completes
                // without throwing; otherwise nothing local changes and the error is shown.
                await ApiService.SetStudentStatusAsync(seat.StudentId, status, hours);
                student.Model.Status = status;
                // For leave, the end time is now plus the hours as a round-trip "o" string, e.g. 2
                // hours from 14:00 gives 16:00. Other statuses clear it to an empty string.
                student.Model.StatusUntil = status == "leave"
                    ? DateTime.Now.AddHours(hours).ToString("o")
                    : "";
                student.RefreshStatus();
                // The student's seat is cleared for every status set here, including normal.
                _vm.RemoveStudentFromSeats(seat.StudentId);

                // Any status other than leave or suspend is reported as 在读.
                var statusText = status switch
                {
                    "leave" => "请假",
                    "suspend" => "休学",
                    _ => "在读"
                };
                Title = $"座位安排 - 已将 {student.Name} 设为{statusText}";
                MessageBox.Show($"已将 {student.Name} 设为{statusText}。", "成功");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "设置状态失败");
            }
        }

        // 打开批量加减分框，成功后弹出加减分通知
        private void OpenBatchScore(List<StudentViewModel> students)
        {
            try
            {
                var dlg = new BatchScoreDialog(students, _rules) { Owner = this };
                // The title, count and notice are updated only when the dialog returns true and
                // created at least one record.
                if (dlg.ShowDialog() == true)
                {
                    var createdIds = dlg.CreatedIds;
                    if (createdIds != null && createdIds.Count > 0)
                    {
                        Title = $"座位安排 - 已对 {students.Count} 人批量加减分";
                        SelCountText.Text = $"已选 {_vm.CheckedCount} 人";
                        // Every target is listed with the same applied score and reason taken from
                        // the dialog.
                        ScoreNoticeWindow.ShowNotice(students
                            .Select(s => (s.Name, dlg.AppliedScore, dlg.AppliedReason))
                            .ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "批量加减分失败");
            }
        }
    }
}
