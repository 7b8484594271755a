/*
 * Shows a short-lived popup for score changes or undone records, styled from
 * CardSettingsService.Current and closed by a timer. ShowNotice and ShowUndo build the window on
 * the application dispatcher, fill it through BuildContent or BuildUndoContent, show it, and then
 * play a sound. Two SoundPlayers are loaded once from embedded resources, shared by all windows
 * and guarded by a lock. Any failure in loading, showing or sound playback is swallowed rather
 * than thrown.
 */
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ClassMasterWPF.Views;

public partial class ScoreNoticeWindow : Window
{
    /// <summary>
    /// Stays null when the resource was not found or failed to load, and then PlayScoreSound plays
    /// nothing for that case.
    /// </summary>
    private static SoundPlayer? _bonusPlayer;
    private static SoundPlayer? _deductPlayer;
    private static readonly object _sndLock = new();
    /// <summary>
    /// Set after the first load attempt even if both players stay null, so a failed load is never
    /// retried.
    /// </summary>
    private static bool _soundLoaded;

    /// <summary>从嵌入资源 "Assets/score_up.wav" / "Assets/score_down.wav" 构建 SoundPlayer。找不到/失败返回 null（静默回退）。</summary>
    private static SoundPlayer? LoadEmbeddedSound(string fileNameSuffix)
    {
        try
        {
            var asm = typeof(ScoreNoticeWindow).Assembly;
            // 按文件名后缀匹配资源的逻辑名，不写死前缀。
            var names = asm.GetManifestResourceNames();
            // The first resource name ending with the suffix wins, ignoring case, whatever
            // namespace prefix it carries.
            var match = names.FirstOrDefault(n => n.EndsWith(fileNameSuffix, StringComparison.OrdinalIgnoreCase));
            if (match == null) return null;
            using var stream = asm.GetManifestResourceStream(match);
            if (stream == null) return null;
            // 把音频拷入 MemoryStream 长存供之后 Play，资源流随后释放。
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            var player = new SoundPlayer(ms);
            // Load reads the whole sound up front, so later calls to Play need only the in-memory
            // stream.
            player.Load();
            return player;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>首次使用时加载两个音效（线程安全，失败即静默）。不主动播放。</summary>
    private static void EnsureSoundsLoaded()
    {
        // The unlocked check is the fast path. The second check inside the lock stops two threads
        // that both passed the first check from loading twice.
        if (_soundLoaded) return;
        lock (_sndLock)
        {
            if (_soundLoaded) return;
            _bonusPlayer = LoadEmbeddedSound("score_up.wav");
            _deductPlayer = LoadEmbeddedSound("score_down.wav");
            _soundLoaded = true;
        }
    }

    /// <summary>播放加/扣分音效。受通知声开关控制，失败静默。</summary>
    public void PlayScoreSound(bool isBonus)
    {
        if (!CardSettingsService.Current.NoticeSoundEnabled) return;
        try
        {
            EnsureSoundsLoaded();
            SoundPlayer? p = isBonus ? _bonusPlayer : _deductPlayer;
            // SoundPlayer.Play does not wait for the sound to finish, so the window is not held up
            // by playback.
            p?.Play();
        }
        catch
        {
            // 音效失败静默，不影响提示
        }
    }

    public ScoreNoticeWindow()
    {
        InitializeComponent();
        var s = CardSettingsService.Current;
        ApplyAppearance(s);

        // Each window owns its timer. For example, a NoticeDuration of 3 closes the window three
        // seconds after it is constructed.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(s.NoticeDuration) };
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        timer.Start();
    }

    private void ApplyAppearance(CardSettings s)
    {
        // An unparseable color string keeps the background set in XAML.
        try { OuterBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s.NoticeBackground)); } catch { }
        try { NamesText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s.NoticeForeground)); } catch { }
        // Sizes scale from NoticeFontSize. With 20, the title is 17, the score 28, the names 20
        // and the reason 14.
        TitleText.FontSize = s.NoticeFontSize * 0.85;
        ScoreText.FontSize = s.NoticeFontSize * 1.4;
        NamesText.FontSize = s.NoticeFontSize;
        ReasonText.FontSize = s.NoticeFontSize * 0.7;
    }

    /// <summary>显示一条加减分提示。items: (姓名, 分值, 原因)。</summary>
    public static void ShowNotice(List<(string name, int score, string reason)> items)
    {
        if (items == null || items.Count == 0) return;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            try
            {
                var w = new ScoreNoticeWindow();
                w.BuildContent(items);
                w.Show();
                // Only the first item chooses the sound: a positive score plays the bonus sound,
                // while zero or a negative score plays the deduct sound.
                w.PlayScoreSound(items[0].score > 0);
            }
            catch { }
        });
    }

    /// <summary>显示"已撤销 XXX 的加减分记录"提示。name 形如 "XXX" 或多人。</summary>
    public static void ShowUndo(List<string> names, int count)
    {
        if (names == null || names.Count == 0) return;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            try
            {
                var w = new ScoreNoticeWindow();
                // Duplicate names are removed for display, while count is passed through unchanged
                // as the number of undone records.
                w.BuildUndoContent(names.Distinct().ToList(), count);
                w.Show();
                w.PlayScoreSound(false); // 撤销=扣分音
            }
            catch { }
        });
    }

    private void BuildUndoContent(List<string> names, int count)
    {
        TitleText.Text = "撤销";
        TitleBadge.Background = new SolidColorBrush(Color.FromRgb(96, 125, 139));
        ScoreText.Visibility = Visibility.Collapsed;
        NamesText.Text = string.Join("、", names);
        // Several distinct names get a batch message with the record count; a single name is
        // quoted in the message instead.
        ReasonText.Text = names.Count > 1
            ? $"已批量撤销 {count} 条加减分记录"
            : $"已撤销 {names.FirstOrDefault()} 的加减分记录";
    }

    private void BuildContent(List<(string name, int score, string reason)> items)
    {
        var first = items[0];
        bool isBonus = first.score > 0;
        var score = first.score;
        var reason = first.reason;
        // When every item shares the first item's score and reason, one combined card is shown.
        // For example, two students at +2 for the same reason give "+2" with both names joined.
        // Mixed items fall to one line per item. A score of 0 counts as a deduction for the title
        // and color and shows as "0" with no sign.
        bool allSame = items.All(i => i.score == score && i.reason == reason);

        if (allSame)
        {
            TitleText.Text = isBonus ? "加分" : "扣分";
            TitleBadge.Background = isBonus
                ? new SolidColorBrush(Color.FromRgb(76, 175, 80))
                : new SolidColorBrush(Color.FromRgb(244, 67, 54));
            ScoreText.Text = (score > 0 ? "+" : "") + score;
            ScoreText.Foreground = isBonus
                ? new SolidColorBrush(Color.FromRgb(129, 199, 132))
                : new SolidColorBrush(Color.FromRgb(239, 147, 143));
            NamesText.Text = string.Join("、", items.Select(i => i.name));
            ReasonText.Text = reason;
        }
        else
        {
            TitleText.Text = "加减分";
            TitleBadge.Background = new SolidColorBrush(Color.FromRgb(96, 125, 139));
            ScoreText.Visibility = Visibility.Collapsed;
            var sb = new System.Text.StringBuilder();
            foreach (var (n, sc, r) in items)
                sb.AppendLine($"{n}  {(sc > 0 ? "+" : "")}{sc}  {r}");
            // TrimEnd drops the trailing newline left by the last AppendLine.
            NamesText.Text = sb.ToString().TrimEnd();
            ReasonText.Visibility = Visibility.Collapsed;
        }
    }
}
