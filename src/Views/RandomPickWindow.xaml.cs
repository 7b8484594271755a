/*
 * Lets the user pick a count, draws that many students before any animation, then animates a
 * highlight around the shuffled candidate list, stops on each drawn student in turn, blinks, and
 * shows a checkable result list. StartPick filters and shuffles the candidates and takes a run of
 * consecutive entries, weighted toward low total scores in balance mode. StartMarquee then sets up
 * the shared cursor, phase and timer fields that MarqueeTick steps through phases 0, 1 and 2.
 * ShowResult builds the PickItems, and Score_Click copies the checked students into Picked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClassMasterWPF.ViewModels;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views;

/// <summary>
/// 随机点名窗口：选人数 → 滚动光带抽取动画 → 抽取结果。
/// 候选学生排成一列，高亮光带由快到慢逐一滑过，随后逐个锁定抽中的学生，
/// 全部锁定后闪烁数次再显示结果名单。
/// </summary>
public partial class RandomPickWindow : Window
{
    // 动画时长倍率：所有阶段时长均 ×2。
    private const double MarqueeTimeScale = 2.0;

    /// <summary>
    /// The cast truncates the scaled value, so Ms(40) gives 80 ms.
    /// </summary>
    private static int Ms(int baseMs)
    {
        return (int)( baseMs * MarqueeTimeScale);
    }

    /// <summary>本次抽取出的学生（动画开始前即已确定）。</summary>
    public List<StudentViewModel> Drawn => _drawnSelection;

    /// <summary>
    /// The caller's list is kept as given, and every draw filters or shuffles a separate copy of
    /// it.
    /// </summary>
    private readonly List<StudentViewModel> _pool;
    private readonly Random _rnd = new();
    private readonly List<PickItem> _items = new();
    private readonly List<MarqueeItem> _marquee = new();
    private DispatcherTimer? _timer;
    private List<StudentViewModel> _drawnSelection = new();
    private List<StudentViewModel> _pendingSelected = new();
    public List<StudentViewModel> Picked { get; private set; } = new();

    // Marquee engine state
    private List<MarqueeItem> _locked = new();
    /// <summary>
    /// Index into _marquee of the entry currently highlighted as Running.
    /// </summary>
    private int _cursor;
    private int _step;           // 已转过的 Normal→Running 次数
    /// <summary>
    /// Marquee index of the first drawn student; the spin's starting position is worked backwards
    /// from it.
    /// </summary>
    private int _targetIdx;
    private int _spinSteps;       // 第一阶段单向转动的总步数
    private int _lockHoldMs;      // 每个胜者锁定前停留的间隔
    /// <summary>
    /// Phase 2 tick budget: each tick toggles the blink, so 6 ticks give three bright/dim pairs.
    /// </summary>
    private int _blinkLeft;
    private bool _blinkOn;
    private readonly bool _avoidLast;
    /// <summary>
    /// Holds Model.Id values; a student whose Id is in here is skipped when avoidance applies.
    /// </summary>
    private readonly HashSet<string> _lastPicked;

    /// <summary>池子较小时放宽避重——剩余人数不足则忽略避重抽取。</summary>
    private bool _relaxed;


    // 均衡参与模式：总分较低的学生获得更高入选概率。
    private bool _balanceMode;
    /// <summary>
    /// With k = 3 the lowest total score weighs 4 and the highest weighs 1.
    /// </summary>
    private const double BalanceFactor = 3.0;

    // 抽取动画阶段：0=滚动, 1=逐个锁定, 2=闪烁后揭晓
    private int _phase;
    // 最近一次停住的学生（待由下一次 Tick 确认锁定）。
    private MarqueeItem? _lockPending;

    /// <summary>
    /// A null lastPicked becomes an empty set, so the avoidance branch in StartPick never runs.
    /// </summary>
    public RandomPickWindow(List<StudentViewModel> pool, bool avoidLast = false, HashSet<string>? lastPicked = null)
    {
        InitializeComponent();
        _pool = pool;
        _avoidLast = avoidLast;
        _lastPicked = lastPicked ?? new HashSet<string>();
    }

    private void QuickPick_Click(object sender, RoutedEventArgs e)
    {
        // The button's content must parse as an integer; otherwise the click does nothing.
        if (sender is Button btn && int.TryParse(btn.Content.ToString(), out int n))
            StartPick(n);
    }

    private void CustomPick_Click(object sender, RoutedEventArgs e)
    {
        // Non-numeric, zero or negative input is rejected before any draw.
        if (!int.TryParse(CountBox.Text, out int n) || n <= 0)
        {
            MessageBox.Show(this, "请输入正确的抽选人数", "提示");
            return;
        }
        StartPick(n);
    }

    private void StartPick(int count)
    {
        // 人数不能超过池大小
        if (count > _pool.Count) count = _pool.Count;
        // After clamping, a non-positive count means the pool is empty or the requested count was
        // not positive.
        if (count <= 0)
        {
            MessageBox.Show(this, "当前没有学生", "提示");
            return;
        }

        IEnumerable<StudentViewModel> candidates = _pool;
        _relaxed = false;
        if (_avoidLast && _lastPicked.Count > 0)
        {
            // Avoidance only applies if enough fresh students remain. For example, with 10
            // students, 6 picked last time and a count of 5, only 4 are available, so the whole
            // pool is used and _relaxed flags this in the result title.
            var avail = _pool.Where(p => !_lastPicked.Contains(p.Model.Id)).ToList();
            if (avail.Count >= count)
                candidates = avail;
            else
            {
                candidates = _pool;
                _relaxed = true;
            }
        }

        // Read on every start, so toggling the box between draws takes effect.
        _balanceMode = BalanceModeCheck.IsChecked == true;
        var wall = candidates.ToList();
        // Fisher–Yates shuffle in place; the shuffled order is also the order shown in the
        // marquee.
        for (int i = wall.Count - 1; i > 0; i--)
        {
            int j = _rnd.Next(i + 1);
            (wall[i], wall[j]) = (wall[j], wall[i]);
        }

        // The drawn students are count consecutive entries that wrap around the end. For example,
        // with len 8, start 6 and count 3, the result is wall[6], wall[7], wall[0], so there are
        // no duplicates while count ≤ len.
        int start = PickStartIndex(wall, count);
        var selected = new List<StudentViewModel>();
        for (int i = 0; i < count; i++)
            selected.Add(wall[(start + i) % wall.Count]);

        // Drawn exposes this list at once, before the animation reveals it.
        _drawnSelection = selected;

        SelectPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;
        LoadingPanel.Visibility = Visibility.Visible;

        StartMarquee(wall, selected);
    }

    /// <summary>选取抽取起始下标。均衡模式下：总分越低的学生所在的起始位置落位概率越高，使其获得更多抽中机会。</summary>
    private int PickStartIndex(List<StudentViewModel> wall, int count)
    {
        int len = wall.Count;
        if (len == 0) return 0;
        // Without balance mode every start index is equally likely.
        if (!_balanceMode || len == 1) return _rnd.Next(len);

        // 权重 = 1 + k*(max - score)/span，总分全部相同时权重均为 1。
        var scores = wall.Select(s => s.TotalScore).ToList();
        double minScore = scores.Min();
        double maxScore = scores.Max();
        double span = maxScore - minScore;
        // Example with scores from 50 to 90 (span 40): score 50 weighs 1 + 3·40/40 = 4, score 70
        // weighs 2.5 and score 90 weighs 1.
        var weights = wall.Select(s => 1.0 + BalanceFactor * (span <= 0 ? 0.0 : (maxScore - s.TotalScore) / span)).ToList();

        double[] start = new double[len];
        double runningSum = 0;
        // 起始下标 s 覆盖 wall[s] ... wall[s+count-1] (mod len)，
        // 以这 count 个学生的权重之和作为该起始下标的权重。
        for (int i = 0; i < count; i++)
            runningSum += weights[i % len];
        // Sliding window: start[s] ends up as the sum of weights s through s+count−1 (mod len).
        // With len 4 and count 2, start[0] = w0 + w1, then subtracting w0 and adding w2 gives
        // start[1] = w1 + w2.
        for (int s = 0; s < len; s++)
        {
            start[s] = runningSum;
            runningSum -= weights[s];
            runningSum += weights[(s + count) % len];
        }
        double totalWeight = start.Sum();
        // Roulette selection: the first start whose cumulative weight exceeds rand wins, and len−1
        // catches floating-point rounding at the top end.
        double rand = _rnd.NextDouble() * totalWeight;
        double cum = 0;
        for (int s = 0; s < len; s++)
        {
            cum += start[s];
            if (rand < cum) return s;
        }
        return len - 1;
    }

    /// <summary>
    /// The marquee lists the whole shuffled candidate list, not just the drawn students.
    /// </summary>
    private void StartMarquee(List<StudentViewModel> candidates, List<StudentViewModel> selected)
    {
        _pendingSelected = selected;
        _marquee.Clear();
        foreach (var s in candidates)
            _marquee.Add(new MarqueeItem { Student = s });
        MarqueeList.ItemsSource = _marquee;

        // 头像异步加载
        foreach (var s in selected)
        {
            // Only drawn students get avatars fetched here. The fetch runs off the UI thread, the
            // result is assigned through the Dispatcher, and failures are swallowed.
            if (s.AvatarImage == null)
            {
                var vm = s;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var img = await AvatarService.GetAvatarAsync(vm.Model, false);
                        if (img != null)
                            await Dispatcher.InvokeAsync(() => vm.AvatarImage = img);
                    }
                    catch { }
                });
            }
        }

        int n = _marquee.Count;
        int firstWinIdx = selected.Count > 0
            ? _marquee.FindIndex(m => m.Student == selected[0])
            : -1;
        // Falls back to a random index if no student was drawn or the first one is missing from
        // the marquee.
        _targetIdx = firstWinIdx >= 0 ? firstWinIdx : _rnd.Next(n);

        // 光带起点设在第一个胜者之前 spinSteps 步处，转满后恰好停在其上
        _spinSteps = 22 + _rnd.Next(5);
        // The double modulo keeps the index non-negative. With n 10, target 3 and 24 spin steps,
        // (3−24)%10 = −1 becomes 9, and 24 advances from 9 land on index 3.
        _cursor = ((_targetIdx - _spinSteps) % n + n) % n;
        _step = 0;
        _phase = 0;
        _lockPending = null;
        _locked.Clear();
        _blinkOn = true;
        _blinkLeft = 6;
        // Shorter holds for larger draws keep the total time bounded: up to 5 students hold 640 ms
        // each, more than 10 hold 220 ms each.
        _lockHoldMs = selected.Count <= 5 ? 320 : selected.Count <= 10 ? 200 : 110;
        LoadingText.Text = "🎯 正在随机抽取…";

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Ms(40)) };
        _timer.Tick += MarqueeTick;
        _timer.Start();
    }

    private void MarqueeTick(object? sender, EventArgs e)
    {
        if (_phase == 0)
        {
            // 阶段 0：单向滚动并逐步减速
            ClearRunning();
            _cursor = (_cursor + 1) % _marquee.Count;
            _marquee[_cursor].State = MarqueeState.Running;
            _step++;

            // Quadratic slowdown: at step 10 the interval is 40 + 28 = 68 base, i.e. 136 ms. It
            // reaches the 210 base cap at about step 25.
            int interval = Ms(Math.Min(210, 40 + (int)(_step * _step * 0.28)));
            _timer!.Interval = TimeSpan.FromMilliseconds(interval);

            // 每 2 步响一次（音频），不阻塞 UI
            if (_step % 2 == 0)
                _ = Task.Run(() => { try { System.Console.Beep(620, 16); } catch { } });

            // On the last spin step the cursor sits on the first drawn student, so locking starts
            // from where the spin stopped.
            if (_step >= _spinSteps)
            {
                _phase = 1;
                LoadingText.Text = "🎯 即将揭晓…";
                _timer.Interval = TimeSpan.FromMilliseconds(Ms(90));
            }
        }
        else if (_phase == 1)
        {
            // 将上一步停住的学生定格为锁定状态，下一次 Tick 再移向下一个
            if (_lockPending != null)
            {
                // Phase 1 spends two ticks per winner: one tick moves the highlight to the next
                // unlocked student and marks it pending, and the following tick locks it and
                // shortens the interval.
                _lockPending.State = MarqueeState.Locked;
                _locked.Add(_lockPending);
                _lockPending = null;
                _timer!.Interval = TimeSpan.FromMilliseconds(Ms(70));
                return;
            }

            // Takes the drawn students in selection order, comparing by reference, and skips those
            // already locked.
            StudentViewModel? next = _pendingSelected.FirstOrDefault(
                s => _locked.All(i => i.Student != s));
            if (next == null)
            {
                // 全部锁定：闪烁一小段再揭晓
                _phase = 2;
                LoadingText.Text = "🎉 抽中！";
                _timer!.Interval = TimeSpan.FromMilliseconds(Ms(200));
                return;
            }

            var target = _marquee.FirstOrDefault(m => m.Student == next);
            if (target != null)
            {
                ClearRunning();
                target.State = MarqueeState.Running;
                _cursor = _marquee.IndexOf(target);
                _lockPending = target;
                _ = Task.Run(() => { try { System.Console.Beep(1000, 55); } catch { } });
            }
            // The hold interval applies whether or not a marquee entry was found for the student.
            _timer!.Interval = TimeSpan.FromMilliseconds(Ms(_lockHoldMs));
        }
        else
        {
            // _blinkOn starts true, so the first blink tick shows the bright Winner state.
            foreach (var item in _locked)
                item.State = _blinkOn ? MarqueeState.Winner : MarqueeState.WinnerDim;
            _blinkOn = !_blinkOn;
            _blinkLeft--;
            if (_blinkLeft <= 0)
            {
                // The timer is unhooked before the result panel replaces the loading panel, so no
                // further ticks act on it.
                _timer!.Stop();
                _timer.Tick -= MarqueeTick;
                ShowResult(_pendingSelected);
            }
        }
    }

    private void ClearRunning()
    {
        foreach (var item in _marquee)
            if (item.State == MarqueeState.Running)
                item.State = MarqueeState.Normal;
    }

    // 均衡抽样：总分越低越易被抽中。
    // 公式：权重 = 1 + k*(max - score)/span，分数完全相同时按均匀随机抽。
    private List<StudentViewModel> WeightedPick(List<StudentViewModel> pool, int count)
    {
        // When the pool is no larger than count, a copy of the whole pool is returned without any
        // randomness.
        if (pool.Count <= count)
            return new List<StudentViewModel>(pool);

        var scores = pool.Select(s => s.TotalScore).ToList();
        double minScore = scores.Min();
        double maxScore = scores.Max();
        double span = maxScore - minScore;
        var keyed = pool.Select(s =>
        {
            double w = 1.0 + BalanceFactor * (span <= 0 ? 0.0 : (maxScore - s.TotalScore) / span);
            // 1 − NextDouble lies in (0, 1], which avoids a zero key.
            double u = 1.0 - _rnd.NextDouble();
            // Higher weight pushes the key toward 1. For example, with u = 0.5, weight 4 gives a
            // key of about 0.84 and weight 1 gives 0.5, and the top count keys are kept.
            double key = Math.Pow(u, 1.0 / w);
            return new { Student = s, Key = key };
        });

        return keyed.OrderByDescending(x => x.Key).Take(count).Select(x => x.Student).ToList();
    }

    // 抽取结果
    private void ShowResult(List<StudentViewModel> selected)
    {
        LoadingPanel.Visibility = Visibility.Collapsed;   // 关闭待抽取面板
        ResultPanel.Visibility = Visibility.Visible;

        // The title gains one note per active mode: relaxed avoidance and balance mode.
        string title = $"抽中名单（共 {selected.Count} 人）- 请勾选实际到场学生";
        if (_relaxed)
            title += "（人数超过半数，已包含上次抽过的同学）";
        if (_balanceMode)
            title += "（均衡参与）";
        ResultTitle.Text = title;
        // ≤10 人显示头像+姓名，否则仅姓名
        ResultList.ItemTemplate = selected.Count <= 10
            ? (DataTemplate)FindResource("PickCardWithAvatar")
            : (DataTemplate)FindResource("PickCardNameOnly");

        // _items is cleared and refilled, and ResultList then binds to it again.
        _items.Clear();
        foreach (var s in selected)
        {
            _items.Add(new PickItem { Student = s });
            // ≤10 人需要头像，提前异步加载
            if (selected.Count <= 10 && s.AvatarImage == null)
            {
                var vm = s;
                _ = Task.Run(async () =>
                {
                    var img = await AvatarService.GetAvatarAsync(vm.Model, false);
                    if (img != null)
                        await Dispatcher.InvokeAsync(() => vm.AvatarImage = img);
                });
            }
        }
        ResultList.ItemsSource = _items;
    }

    private void Score_Click(object sender, RoutedEventArgs e)
    {
        // 只取被勾选的学生
        Picked = _items.Where(i => i.IsChecked).Select(i => i.Student).ToList();
        // With nothing checked the window stays open, so a true DialogResult always comes with a
        // non-empty Picked.
        if (Picked.Count == 0)
        {
            MessageBox.Show(this, "未选中任何学生，无法进行加减分", "提示");
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer if the window closes mid-animation, so ticks don't keep firing
        // afterwards.
        if (_timer != null) { _timer.Stop(); _timer.Tick -= MarqueeTick; }
        base.OnClosed(e);
    }
}

/// <summary>抽取结果中的单个学生卡片数据（可勾选）。</summary>
public class PickItem
{
    public StudentViewModel Student { get; set; } = null!;
    /// <summary>
    /// Every drawn student starts checked; the user unchecks those who are absent.
    /// </summary>
    public bool IsChecked { get; set; } = true;
}

/// <summary>跑马灯单项：一个候选学生 + 其当前状态。</summary>
public class MarqueeItem : INotifyPropertyChanged
{
    private MarqueeState _state;
    public StudentViewModel? Student { get; set; }
    public MarqueeState State
    {
        get => _state;
        // Change notification fires only on a real state change, so repeated assignments such as
        // ClearRunning on Normal items don't trigger rebinding.
        set { if (_state != value) { _state = value; OnPropertyChanged(); } }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// 头像效果变换器：第二个参数为 MarqueeState，
/// 锁定/胜者状态显示原图，其余状态显示灰阶头像。
/// </summary>
public class AvatarEffectConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Expects the avatar and then the state; with fewer than two values it passes the first
        // value through, or null.
        if (values == null || values.Length < 2) return values?.Length > 0 ? values[0] : null;
        if (values[0] is not ImageSource avatar) return values[0];
        var state = values[1] is MarqueeState ms ? ms : default;
        if (state == MarqueeState.Locked || state == MarqueeState.Winner || state == MarqueeState.WinnerDim)
            return avatar;
        if (avatar is not BitmapSource bmp) return avatar;
        try
        {
            // Non-winning states are shown as a frozen Gray8 copy; if the conversion throws, the
            // original image is returned.
            var conv = new FormatConvertedBitmap(bmp, PixelFormats.Gray8, null, 0);
            conv.Freeze();
            return conv;
        }
        catch { return avatar; }
    }
    /// <summary>
    /// One-way only: converting back always throws.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
