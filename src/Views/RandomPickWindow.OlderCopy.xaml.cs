/*
 * Random pick dialog. A count taken from a quick button's text or the text box picks that many
 * distinct students from the pool. The result appears after a two-second loading animation with
 * beeps, and every picked student starts ticked. Confirming stores the ticked students in Picked
 * and sets DialogResult to true only when at least one is ticked; closing sets it to false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

public partial class RandomPickWindow : Window
{
    private readonly List<StudentViewModel> _pool;
    private readonly System.Random _rnd = new();
    private DispatcherTimer? _timer;
    private int _dots;
    private readonly List<PickItem> _items = new();
    public List<StudentViewModel> Picked { get; private set; } = new();

    public RandomPickWindow(List<StudentViewModel> pool)
    {
        InitializeComponent();
        _pool = pool;
    }

    private void QuickPick_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && int.TryParse(b.Content.ToString(), out var n)) StartPick(n);
    }

    private void CustomPick_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(CountBox.Text, out var n) || n <= 0) { MessageBox.Show(this, "请输入正确的抽选人数", "提示"); return; }
        StartPick(n);
    }

    private void StartPick(int count)
    {
        // The count is capped at the pool size, e.g. asking for 5 from 3 gives 3, so an empty pool
        // reaches 0 and shows a message.
        if (count > _pool.Count) count = _pool.Count;
        if (count <= 0) { MessageBox.Show(this, "当前没有学生", "提示"); return; }
        // Sorting by random keys shuffles the pool, and Take yields distinct students; the choice
        // is fixed here, before any animation runs.
        var selected = _pool.OrderBy(_ => _rnd.Next()).Take(count).ToList();

        SelectPanel.Visibility = Visibility.Collapsed;
        LoadingPanel.Visibility = Visibility.Visible;
        _dots = 0;
        _timer = new() { Interval = System.TimeSpan.FromMilliseconds(300) };
        // _dots cycles 0, 1, 2, 3, so every 300 ms the text shows between zero and three dots.
        _timer.Tick += (_, _) => { _dots = (_dots + 1) % 4; LoadingText.Text = "正在随机抽取中" + new string('.', _dots); };
        _timer.Start();

        // Ten 50 ms beeps spaced 150 ms apart play on a background thread for about two seconds,
        // and beep failures are ignored.
        Task.Run(() => { for (int i = 0; i < 10; i++) { try { System.Console.Beep(800, 50); } catch { } System.Threading.Thread.Sleep(150); } });
        var t = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
        // This one-shot timer stops itself and the dot animation, then shows the students chosen
        // above.
        t.Tick += (_, _) => { t.Stop(); _timer!.Stop(); ShowResult(selected); };
        t.Start();
    }

    private void ShowResult(List<StudentViewModel> selected)
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        ResultTitle.Text = $"抽中名单（共 {selected.Count} 人）- 请勾选实际到场学生";
        _items.Clear();
        foreach (var s in selected) _items.Add(new PickItem { Student = s });
        ResultList.ItemsSource = _items;
    }

    private void Score_Click(object sender, RoutedEventArgs e)
    {
        Picked = _items.Where(i => i.IsChecked).Select(i => i.Student).ToList();
        if (Picked.Count == 0) { MessageBox.Show(this, "未选中任何学生，无法进行加减分", "提示"); return; }
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

public class PickItem
{
    public StudentViewModel Student { get; set; } = null!;
    /// <summary>
    /// Starts true, so every picked student counts as present until unticked.
    /// </summary>
    public bool IsChecked { get; set; } = true;
}
