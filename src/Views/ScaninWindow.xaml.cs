/*
 * Runs a timed QR-code check-in for the classes ticked in the main window. The constructor keeps
 * only the roster students of those classes and fills the score tiers from saved settings. Start
 * works out a deadline, either a chosen time of day or now plus a duration, creates a session
 * through ExamSigninService and starts two DispatcherTimers. The one-second timer updates the
 * countdown and redraws the QR code only when ScaninCodeService moves to a new slot. The
 * three-second timer polls the status, rebuilds the signed list, raises a signal once for each
 * newly seen student and works out who is still missing. Ending the session or closing the window
 * stops both timers and raises RaiseStopped with the last missing list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views
{
    public partial class ScaninWindow : Window
    {
        /// <summary>截止时间按钮（两个时长按钮 + 四个时间点按钮，时间点按钮 Tag 即 HH:mm）。</summary>
        private static readonly string[] DeadlineButtons =
        {
            "Btn15", "Btn20", "Btn815", "Btn1015", "Btn1355", "Btn1555",
        };

        private readonly ScaninSettings _settings;
        private readonly ObservableCollection<CheckinRow> _rows = new();
        private readonly List<ClassChoice> _choices = new();
        private readonly List<string> _classNames;
        private readonly List<StudentViewModel> _roster = new();
        private readonly DispatcherTimer _qrTimer;
        private readonly DispatcherTimer _pollTimer;

        /// <summary>
        /// Null means no session is running; DrawQr, QrTimer_Tick and RefreshListAsync all return
        /// at once in that case.
        /// </summary>
        private ExamSigninService.SessionResult? _session;
        /// <summary>
        /// Set while StartBtn_Click awaits the backend, so a second click during that await does
        /// nothing.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Worked out again on each successful poll and reported by StopSession and Window_Closing,
        /// so it holds the state as of the last poll.
        /// </summary>
        private List<string> _lastMissing = new();
        private int _deadlineMinutes = 15;       // 15 / 20 按钮对应的时长
        private string _presetDeadline = "";     // 4 个时间点按钮选择的 HH:mm（空 = 用时长）
        /// <summary>
        /// Slot of the QR code now shown; -1 means nothing has been drawn for the current session
        /// yet.
        /// </summary>
        private int _lastSlot = -1;
        /// <summary>已推送过签到提示的学生（按学号/姓名），避免轮询重复提示。</summary>
        private readonly HashSet<string> _notifiedCheckins = new();

        public ScaninWindow(List<string>? classNames, IEnumerable<StudentViewModel>? roster = null)
        {
            InitializeComponent();
            _classNames = classNames ?? new();
            // 只保留本次签到班级的花名册
            if (roster != null)
            {
                // A student is kept only when SameClass matches its ClassName to one of the
                // selected names. With a null roster the list stays empty, and the missing text
                // then reads as everyone signed.
                _roster.AddRange(roster.Where(s =>
                    _classNames.Any(c => SameClass(c, s.ClassName))));
            }
            // Loaded before the SetScoreCombo calls below, which read the saved tiers from it.
            _settings = ScaninSettings.Load();
            ListItems.ItemsSource = _rows;

            // 默认 15 分钟；加分档位从设置回填
            SetDuration(15);
            SetScoreCombo(ScoreHighBox, _settings.ScoreHigh);
            SetScoreCombo(ScoreMidBox, _settings.ScoreMid);
            SetScoreCombo(ScoreLowBox, _settings.ScoreLow);

            // One-second ticks keep the countdown text current; the code image itself changes only
            // per slot.
            _qrTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _qrTimer.Tick += QrTimer_Tick;

            // The status is polled every three seconds; failures are ignored until the next tick.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _pollTimer.Tick += PollTimer_Tick;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Raised here even before a session exists; StartBtn_Click raises it again once the
            // session is created.
            ScaninSignals.RaiseStarted();
            await LoadClassesAsync();
        }

        /// <summary>班级即主界面左侧勾选的班级，只读展示。</summary>
        private Task LoadClassesAsync()
        {
            StartBtn.IsEnabled = false;
            _choices.Clear();
            ClassChecks.Children.Clear();

            // i counts only non-blank names, so an Id is the position among the classes that were
            // kept, not among the input list.
            int i = 0;
            foreach (string c in _classNames)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                var cb = new CheckBox
                {
                    Content = c,
                    Tag = i,
                    IsChecked = true,
                    IsEnabled = false,      // 只读：勾选一律去主界面
                    Margin = new Thickness(2, 1, 10, 1),
                    FontSize = 13,
                    ToolTip = "在主界面勾选班级后重开本窗口即可修改",
                };
                ClassChecks.Children.Add(cb);
                _choices.Add(new ClassChoice { Id = i, Name = c, Box = cb });
                i++;
            }
            // Start is enabled only when at least one non-blank class exists.
            StartBtn.IsEnabled = _choices.Count > 0;
            SessionInfo.Text = _choices.Count > 0
                ? $"签到班级取自主界面勾选（共 {_choices.Count} 个）；本窗口不可修改"
                : "主界面未勾选任何班级，请回主界面勾选后重新打开本窗口";
            return Task.CompletedTask;
        }

        /// <summary>
        /// The checkboxes are read-only and always checked, so every choice counts as selected, and
        /// SelectedClassNames returns all kept names in order.
        /// </summary>
        private List<int> SelectedClassIds() => _choices.Select(c => c.Id).ToList();
        private List<string> SelectedClassNames()
        {
            var ids = new HashSet<int>(SelectedClassIds());
            return _choices.Where(c => ids.Contains(c.Id)).Select(c => c.Name).ToList();
        }

        private static bool SameClass(string a, string b)
        {
            // The roster's class names are the ones the main window loaded the students by, so the
            // whole trimmed name is compared.
            string na = (a ?? "").Trim();
            string nb = (b ?? "").Trim();
            // A name that is empty after trimming never matches, so students with a blank class
            // are left out of the roster.
            return na.Length > 0 && na == nb;
        }

        /// <summary>15 / 20 分钟按钮：按时长 = 现在 + N 分钟倒计时截止；并作废之前选的时间点。</summary>
        private void Duration15_Click(object sender, RoutedEventArgs e) => SetDuration(15);
        private void Duration20_Click(object sender, RoutedEventArgs e) => SetDuration(20);

        /// <summary>
        /// Clearing _presetDeadline makes StartBtn_Click fall back to now plus this duration. "Btn"
        /// + 15 or 20 gives a name found in DeadlineButtons.
        /// </summary>
        private void SetDuration(int minutes)
        {
            _deadlineMinutes = minutes;
            _presetDeadline = "";
            HighlightDeadlineButton("Btn" + minutes);
            DeadlineHint.Text = $"已选 {minutes} 分钟：点「开始签到」后自动生成截止时间，加分按原提前分钟数规则。";
        }

        /// <summary>四个时间点按钮：截止到今天该时刻，并作废按时长选的。</summary>
        private void PresetTime_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be a non-empty string in HH:mm form; anything else is ignored.
            if (sender is not Button b || b.Tag is not string hhmm || string.IsNullOrEmpty(hhmm)) return;
            // A time that has already passed today is refused, and the earlier choice stays in
            // place.
            if (TodayAt(hhmm) <= DateTime.Now)
            {
                MessageBox.Show($"{hhmm}（今天）已经过了，请选其它时间点，或改用 15/20 分钟。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _presetDeadline = hhmm;
            HighlightDeadlineButton(b.Name);
            DeadlineHint.Text = $"已选 {hhmm}：点「开始签到」后截止到今天 {hhmm}，加分按原提前分钟数规则。";
        }

        /// <summary>
        /// Adds the hours and minutes to midnight today, e.g. "13:55" gives today at 13:55.
        /// </summary>
        private static DateTime TodayAt(string hhmm)
        {
            var parts = hhmm.Split(':');
            var today = DateTime.Today;
            return today.AddHours(int.Parse(parts[0])).AddMinutes(int.Parse(parts[1]));
        }

        /// <summary>截止时间按钮中只高亮当前选中的那一个。</summary>
        private void HighlightDeadlineButton(string activeName)
        {
            var on = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16a34a")!);
            var off = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD")!);
            foreach (var name in DeadlineButtons)
            {
                // FindName looks the button up by its XAML name; names that are not found are
                // skipped.
                if (FindName(name) is Button btn)
                    btn.BorderBrush = name == activeName ? on : off;
            }
        }

        private void ScoreSetBtn_Click(object sender, RoutedEventArgs e)
        {
            ScorePanel.Visibility = ScorePanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void SetScoreCombo(ComboBox box, int value)
        {
            // The combo's index is the score itself, so the value is clamped to 0..3. For example,
            // a saved 5 selects index 3. Combos that do not have exactly four items are left as
            // they are.
            if (box == null || box.Items.Count != 4) return;
            box.SelectedIndex = Math.Max(0, Math.Min(3, value));
        }

        /// <summary>
        /// Uses the index as the score, then falls back to parsing the selected item's content, and
        /// otherwise returns 3.
        /// </summary>
        private static int GetScoreCombo(ComboBox box)
        {
            if (box == null) return 3;
            if (box.SelectedIndex >= 0 && box.SelectedIndex <= 3) return box.SelectedIndex;
            if (box.SelectedItem is ComboBoxItem item && int.TryParse(item.Content?.ToString(), out int v))
                return Math.Max(0, Math.Min(3, v));
            return 3;
        }

        private bool TryGetScores(out int high, out int mid, out int low, out string text)
        {
            high = GetScoreCombo(ScoreHighBox);
            mid = GetScoreCombo(ScoreMidBox);
            low = GetScoreCombo(ScoreLowBox);
            text = $"{high}/{mid}/{low}";
            // Tiers may not rise toward the deadline: 3/2/1 and 2/2/0 pass, but 1/2/0 is refused.
            if (high < mid || mid < low)
            {
                MessageBox.Show("加分档位请保持：提前≥10分钟 ≥ 提前5~10分钟 ≥ 截止前。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        private async void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (!TryGetScores(out int scoreHigh, out int scoreMid, out int scoreLow, out string scoreText))
                return;
            var names = SelectedClassNames();
            if (names.Count == 0)
            {
                MessageBox.Show("请先勾选班级", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 截止时间：优先用选的时间点（今天 HH:mm），否则 = 现在 + 时长
            string deadline;
            // The preset time is checked again because the time may have passed between choosing
            // it and clicking Start.
            if (!string.IsNullOrEmpty(_presetDeadline))
            {
                if (TodayAt(_presetDeadline) <= DateTime.Now)
                {
                    MessageBox.Show($"所选的 {_presetDeadline} 今天已经过了，请重新选择截止时间。",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                deadline = _presetDeadline;
            }
            else
            {
                // Now plus the duration, kept as HH:mm only; for example, 13:50 with 15 minutes
                // gives "14:05".
                deadline = DateTime.Now.AddMinutes(_deadlineMinutes).ToString("HH:mm");
            }

            // These are cleared again in finally whether the start succeeds or fails.
            _busy = true;
            StartBtn.IsEnabled = false;
            try
            {
                SessionInfo.Text = "正在连接考试后端建会话…";
                int teacherId = Session.TeacherId;
                string teacherName = Session.Username ?? "";
                var session = await ExamSigninService.CreateSessionAsync(
                    _settings, names, deadline, "", teacherId, teacherName, scoreHigh, scoreMid, scoreLow);
                _session = session;
                // Tiers are saved only after the session is created, so a failed start keeps the
                // old saved values.
                _settings.ScoreHigh = scoreHigh;
                _settings.ScoreMid = scoreMid;
                _settings.ScoreLow = scoreLow;
                _settings.Save();
                ScoreHint.Text = $"本节加分：提前≥10分 +{scoreHigh} / 5-10分 +{scoreMid} / 截止前 +{scoreLow}；改档位只对下一场生效。";

                QrPlaceholder.Visibility = Visibility.Collapsed;
                StatusText.Text = "签到进行中";
                StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16a34a")!);
                // Uses the single ClassName when the session returns no list of class names.
                CountText.Text = $"{string.Join("+", session.ClassNames.Count > 0 ? session.ClassNames : new List<string> { session.ClassName })} · 截止 {session.Deadline}";
                DeadlineHint.Text = $"本节截止 {session.Deadline}；过点后学生扫码会被拒绝。";
                CloseBtn.IsEnabled = true;
                SessionInfo.Text = $"会话已建立 · 码每 {session.SlotSeconds} 秒更新 · 教师 {teacherName} · 加分 {scoreHigh}/{scoreMid}/{scoreLow}";
                // Clearing the notified set lets students in the new session raise their signed
                // signal again.
                _rows.Clear();
                _notifiedCheckins.Clear();
                _lastMissing = new();
                MissingText.Text = "签到结束后显示";
                _lastSlot = -1;   // the new session's code is drawn even within the last code's slot

                ScaninSignals.RaiseStarted();
                // Drawn before the timers start, so the code shows at once instead of one tick
                // later.
                DrawQr();
                _qrTimer.Start();
                _pollTimer.Start();
                await RefreshListAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"开始签到失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                SessionInfo.Text = $"建会话失败：{ex.Message}";
            }
            finally
            {
                // Start is re-enabled after success too; starting again replaces _session and
                // resets the list.
                _busy = false;
                StartBtn.IsEnabled = true;
            }
        }

        private void QrTimer_Tick(object? sender, EventArgs e)
        {
            if (_session == null) return;
            DrawQr();
        }

        private void DrawQr()
        {
            if (_session == null) return;
            int slot = ScaninCodeService.CurrentSlot();
            // Seconds left in the current slot, from 1 to SlotSeconds. If SlotSeconds were 30 at
            // Unix second 47, then 47 % 30 = 17 and 13 seconds remain.
            int remain = ScaninCodeService.SlotSeconds - (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % ScaninCodeService.SlotSeconds);
            CountdownText.Text = remain.ToString();
            // The countdown changes every tick, but the QR image is rebuilt only when the slot
            // number changes.
            if (slot == _lastSlot) return;
            _lastSlot = slot;
            // The code depends on the session's prefix, token and secret plus the slot, so each
            // slot shows a different code.
            string code = ScaninCodeService.BuildCode(_session.Prefix, _session.Token, _session.Secret, slot);
            QrImage.Source = QrService.Generate(code);
        }

        private async void PollTimer_Tick(object? sender, EventArgs e)
        {
            // Any error in the poll is caught inside RefreshListAsync, so nothing escapes this
            // async void handler.
            await RefreshListAsync();
        }

        private async Task RefreshListAsync()
        {
            if (_session == null) return;
            try
            {
                var status = await ExamSigninService.GetStatusAsync(_settings, _session.Token);
                string joinedNames = _session.ClassNames.Count > 0
                    ? string.Join("+", _session.ClassNames)
                    : _session.ClassName;
                CountText.Text = $"{joinedNames} · 截止 {_session.Deadline} · 已签 {status.Signed} 人（合计 +{status.Total}）";

                // The list is rebuilt in full from each status reply, not merged with the previous
                // one.
                _rows.Clear();
                foreach (var it in status.Items)
                {
                    _rows.Add(new CheckinRow
                    {
                        StudentName = it.StudentName,
                        StudentNo = it.StudentNo,
                        ScoreText = $"+{it.Score}",
                    });
                    // The key is "S:" plus the student number, or "N:" plus the name when there is
                    // no number. The set's Add returns true only the first time, so each student
                    // is signalled once per session.
                    string key = string.IsNullOrEmpty(it.StudentNo) ? "N:" + it.StudentName : "S:" + it.StudentNo;
                    if (_notifiedCheckins.Add(key))
                        ScaninSignals.RaiseStudentSigned(it.StudentNo, it.StudentName);
                }

                // 未签到名册：花名册 − 已签学号（有学号按学号，无则按姓名）
                var signed = new HashSet<string>(
                    status.Items.Select(it => string.IsNullOrWhiteSpace(it.StudentNo)
                        ? "N:" + (it.StudentName ?? "").Trim()
                        : "S:" + it.StudentNo.Trim()),
                    StringComparer.OrdinalIgnoreCase);
                // Distinct works on students, so two missing students with the same name show up as
                // two entries.
                _lastMissing = _roster
                    .Where(s => !signed.Contains(string.IsNullOrWhiteSpace(s.Model.StudentNumber)
                        ? "N:" + (s.Name ?? "").Trim()
                        : "S:" + s.Model.StudentNumber.Trim()))
                    .Distinct()
                    .Select(s => s.Name)
                    .ToList();
                // Missing means roster students whose "S:" trimmed number, or "N:" trimmed name,
                // is not in the signed set, compared case-insensitively. For example, roster
                // number " 2023 " matches a signed "2023".
                MissingText.Text = _lastMissing.Count == 0
                    ? "已全部签到"
                    : $"未签到（{_lastMissing.Count} 人）：{string.Join("、", _lastMissing)}";
            }
            catch
            {
                // 轮询失败留待下次
            }
        }

        private async void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            var confirm = MessageBox.Show("确定结束本次签到？结束后学生再扫码将无效。", "确认",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                // If the backend call fails, the error is only shown, and the local session is
                // still ended below.
                await ExamSigninService.CloseSessionAsync(_settings, _session.Token);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"结束签到时出错：{ex.Message}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            StopSession();
        }

        /// <summary>
        /// Reports the list from the last successful poll; no final poll is made, so check-ins
        /// after that poll are not included.
        /// </summary>
        private void StopSession()
        {
            _qrTimer.Stop();
            _pollTimer.Stop();
            ScaninSignals.RaiseStopped(_lastMissing);
            MissingText.Text = _lastMissing.Count == 0
                ? "签到结束：全部到齐"
                : $"签到结束 · 未签到（{_lastMissing.Count} 人）：{string.Join("、", _lastMissing)}";
            // With _session null, the timer handlers and RefreshListAsync do nothing until the
            // next Start.
            _session = null;
            _lastSlot = -1;
            QrImage.Source = null;
            QrPlaceholder.Visibility = Visibility.Visible;
            StatusText.Text = "签到已结束";
            StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888")!);
            CountText.Text = "";
            CountdownText.Text = "--";
            CloseBtn.IsEnabled = false;
        }

        /// <summary>
        /// Stops the timers and raises RaiseStopped even when no session was started, passing
        /// whatever _lastMissing holds.
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            try
            {
                _qrTimer?.Stop();
                _pollTimer?.Stop();
            }
            catch { }
            ScaninSignals.RaiseStopped(_lastMissing);
        }

        /// <summary>
        /// A row bound to ListItems; ScoreText already carries the leading "+".
        /// </summary>
        private class CheckinRow
        {
            public string StudentName { get; set; } = "";
            public string StudentNo { get; set; } = "";
            public string ScoreText { get; set; } = "";
        }

        /// <summary>
        /// Id is the position among non-blank class names; Box is the read-only checkbox made for
        /// that class.
        /// </summary>
        private class ClassChoice
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public CheckBox? Box { get; set; }
        }
    }
}
