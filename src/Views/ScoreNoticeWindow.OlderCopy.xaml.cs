/*
 * Shows a short-lived popup announcing score changes or an undo, styled from the shared card
 * settings. Callers use the static ShowNotice or ShowUndo, which move to the UI thread, build a
 * new window, fill it through BuildContent or BuildUndoContent and show it without blocking. The
 * constructor applies fonts and colors, optionally beeps, and starts a timer that closes the
 * window after the configured number of seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Views;

public partial class ScoreNoticeWindow : Window
{
    [DllImport("user32.dll")] private static extern bool MessageBeep(uint uType);

    public ScoreNoticeWindow()
    {
        InitializeComponent();
        var settings = Services.CardSettingsService.Current;
        ApplyAppearance(settings);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(settings.NoticeDuration) };
        // Stopping the timer before closing keeps it from ticking again on a window that is
        // already closed.
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        timer.Start();
        if (settings.NoticeSoundEnabled)
        {
            try { MessageBeep(0x10); } catch { }
        }
    }

    private void ApplyAppearance(CardSettings s)
    {
        try
        {
            // A color string that cannot be parsed throws, and the empty catch leaves the XAML
            // default in place; the foreground below works the same way.
            var bg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s.NoticeBackground);
            OuterBorder.Background = new SolidColorBrush(bg);
        }
        catch { }
        try
        {
            var fg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s.NoticeForeground);
            NamesText.Foreground = new SolidColorBrush(fg);
        }
        catch { }
        // All four sizes scale from one base size: for NoticeFontSize 20 the title is 17, the
        // score 28, the names 20 and the reason 14.
        TitleText.FontSize = s.NoticeFontSize * 0.85;
        ScoreText.FontSize = s.NoticeFontSize * 1.4;
        NamesText.FontSize = s.NoticeFontSize;
        ReasonText.FontSize = s.NoticeFontSize * 0.7;
    }

    public static void ShowNotice(List<(string Name, int Score, string Reason)> items)
    {
        if (items == null || items.Count == 0) return;
        // Invoke runs synchronously on the UI thread, so worker threads can call this. With no
        // current application nothing is shown, and errors while building the window are
        // swallowed.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            try
            {
                var w = new ScoreNoticeWindow();
                w.BuildContent(items);
                w.Show();
            }
            catch { }
        });
    }

    public static void ShowUndo(List<string> names, int count)
    {
        if (names == null || names.Count == 0) return;
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            try
            {
                var w = new ScoreNoticeWindow();
                // Names are deduplicated for display but count is passed on unchanged, so names A,
                // A with count 2 become one name and get the single-record wording.
                w.BuildUndoContent(names.Distinct().ToList(), count);
                w.Show();
            }
            catch { }
        });
    }

    private void BuildUndoContent(List<string> names, int count)
    {
        TitleText.Text = "撤销";
        TitleBadge.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 125, 139));
        ScoreText.Visibility = System.Windows.Visibility.Collapsed;
        NamesText.Text = string.Join("、", names);
        ReasonText.Text = names.Count > 1
            ? $"已批量撤销 {count} 条加减分记录"
            : $"已撤销 {names.FirstOrDefault()} 的加减分记录";
    }

    private void BuildContent(List<(string Name, int Score, string Reason)> items)
    {
        var first = items[0];
        // A zero score counts as not positive, so it gets the deduction title and badge and is
        // shown as 0 with no sign.
        bool isPositive = first.Score > 0;
        int score = first.Score;
        string reason = first.Reason;
        // The compact layout needs every item to share the first item's score and reason: (A, 2,
        // r) and (B, 2, r) show +2, names A、B and reason r.
        bool sameReason = items.All(i => i.Score == score && i.Reason == reason);

        if (sameReason)
        {
            TitleText.Text = isPositive ? "加分" : "扣分";
            TitleBadge.Background = isPositive
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
            ScoreText.Text = $"{(score > 0 ? "+" : "")}{score}";
            ScoreText.Foreground = isPositive
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(129, 199, 132))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 147, 143));
            NamesText.Text = string.Join("、", items.Select(i => i.Name));
            ReasonText.Text = reason;
        }
        else
        {
            // Otherwise each student gets a line such as "B  -1  y", and the separate score and
            // reason fields are collapsed.
            TitleText.Text = "加减分";
            TitleBadge.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 125, 139));
            ScoreText.Visibility = System.Windows.Visibility.Collapsed;
            var lines = new System.Text.StringBuilder();
            foreach (var (name, s, r) in items)
            {
                lines.AppendLine($"{name}  {(s > 0 ? "+" : "")}{s}  {r}");
            }
            NamesText.Text = lines.ToString().TrimEnd();
            ReasonText.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
