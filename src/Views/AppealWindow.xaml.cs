/*
 * Shows the exam appeals for the logged-in teacher, whose name is taken from Session.Username or
 * is empty, and lets the teacher accept, reject or cancel each one. Each row button carries the
 * appeal id in its Tag. Every action asks for confirmation, calls ExamAppealService and then calls
 * LoadAsync, which replaces the contents of the observable collection bound to AppealList.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.Views;

public partial class AppealWindow : Window
{
    private readonly string _teacherName;
    private readonly ObservableCollection<ExamAppealService.AppealItem> _items = new();
    /// <summary>
    /// While a load is running, further LoadAsync calls return at once; they are dropped, not
    /// queued.
    /// </summary>
    private bool _busy;

    public AppealWindow()
    {
        InitializeComponent();
        AppealList.ItemsSource = _items;
        _teacherName = Session.Username ?? "";
    }

    /// <summary>
    /// The task is discarded because LoadAsync catches and shows its own errors.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e) => _ = LoadAsync();

    private async Task LoadAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var list = await ExamAppealService.ListAsync(_teacherName);
            _items.Clear();
            foreach (var x in list) _items.Add(x);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { _busy = false; }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync();

    /// <summary>
    /// A missing or non-numeric Tag yields 0, which every caller treats as nothing to do.
    /// </summary>
    private static int TagId(object sender) =>
        int.TryParse((sender as FrameworkElement)?.Tag?.ToString(), out var id) ? id : 0;

    private async void Accept_Click(object sender, RoutedEventArgs e) => await ActAsync(sender, "accepted");
    private async void Reject_Click(object sender, RoutedEventArgs e) => await ActAsync(sender, "rejected");

    private async Task ActAsync(object sender, string result)
    {
        var id = TagId(sender);
        if (id <= 0) return;
        var msg = result == "accepted" ? "确认申诉成立？原记录保留，仅标记核实结果。" : "确认驳回该申诉？";
        if (MessageBox.Show(msg, "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // The list is reloaded only after the review succeeds; on failure the old rows stay
            // and the error is shown.
            await ExamAppealService.ReviewAsync(id, _teacherName, result, "");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        var id = TagId(sender);
        if (id <= 0) return;
        if (MessageBox.Show("取消后学生端不再显示该条扣分，记录进入网站后台回收站，管理员可恢复。确定继续？",
                "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // A fixed reason text is sent with every cancellation.
            await ExamAppealService.CancelAsync(id, _teacherName, "扣分老师核实后取消");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
