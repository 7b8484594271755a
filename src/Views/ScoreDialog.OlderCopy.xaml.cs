/*
 * Score dialog wrapping a ScoreDialogViewModel for one student and a list of rules; Changed and
 * CreatedId pass the view model's results on to the caller. Each score shows a one-entry notice
 * window, and the records load once the window has loaded. The appearance button builds a menu
 * that opens CardSettingsWindow modally for "score" or "notice".
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Models;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

public partial class ScoreDialog : Window
{
    private readonly ScoreDialogViewModel _vm;

    public bool Changed => _vm.Changed;
    public string CreatedId => _vm.CreatedId;

    public ScoreDialog(StudentViewModel student, List<Rule> rules)
    {
        InitializeComponent();
        _vm = new ScoreDialogViewModel(student, rules);
        _vm.OnScored = (name, score, reason) =>
            ScoreNoticeWindow.ShowNotice(new List<(string name, int score, string reason)> { (name, score, reason) });
        // Dispatcher.Invoke runs Close on the window's own thread, whichever thread calls OnDone.
        _vm.OnDone = () => Dispatcher.Invoke(Close);
        DataContext = _vm;
        Loaded += async (_, _) => await _vm.LoadRecordsAsync();
    }

    private void Appearance_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // A new menu is built on each click and opened below the button.
        var menu = new ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var score = new MenuItem { Header = "加减分窗口设置" };
        score.Click += (_, _) => new CardSettingsWindow("score") { Owner = this }.ShowDialog();
        var notice = new MenuItem { Header = "通知窗设置" };
        notice.Click += (_, _) => new CardSettingsWindow("notice") { Owner = this }.ShowDialog();
        menu.Items.Add(score);
        menu.Items.Add(notice);
        menu.IsOpen = true;
    }
}
