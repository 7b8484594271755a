/*
 * Shows a scoring dialog for one student and a list of rules, backed by a ScoreDialogViewModel.
 * The view model's callbacks are wired to the score notice popup and to closing the window. Record
 * loading starts once the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Models;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

public partial class ScoreDialog : Window
{
    private readonly ScoreDialogViewModel _vm;

    public bool Changed => _vm.Changed;
    public string? CreatedId => _vm.CreatedId;

    public ScoreDialog(StudentViewModel student, List<Rule> rules)
    {
        InitializeComponent();
        _vm = new ScoreDialogViewModel(student, rules);
        // Each score the view model reports is shown as a one-item notice. ShowNotice moves onto
        // the application dispatcher itself.
        _vm.OnScored = (name, score, reason) => { ScoreNoticeWindow.ShowNotice(new() { (name, score, reason) }); };
        // Close goes through the dispatcher so that OnDone can be raised from any thread.
        _vm.OnDone = () => Dispatcher.Invoke(Close);
        DataContext = _vm;
        Loaded += async (_, _) => await _vm.LoadRecordsAsync();
    }

    private void Appearance_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var menu = new ContextMenu
        {
            PlacementTarget = btn,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        var scoreItem = new MenuItem { Header = "加减分窗口设置" };
        // Each settings window is modal and owned by this dialog. The string argument selects
        // which card's settings it edits.
        scoreItem.Click += (_, _) => new CardSettingsWindow("score") { Owner = this }.ShowDialog();
        var noticeItem = new MenuItem { Header = "通知窗设置" };
        noticeItem.Click += (_, _) => new CardSettingsWindow("notice") { Owner = this }.ShowDialog();
        menu.Items.Add(scoreItem);
        menu.Items.Add(noticeItem);
        menu.IsOpen = true;
    }
}
