/*
 * Code-behind for a record-editing window that passes the record and rules to a view model,
 * selects the starting tab and closes itself when the view model reports it is done.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Models;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

/// <summary>记录编辑弹窗（匹配 / 自由输入两个 tab，按条目 type 默认开哪个）。</summary>
public partial class EditRecordDialog : Window
{
    private readonly EditRecordViewModel _vm;
    public bool Edited => _vm.Edited;

    public EditRecordDialog(RecordItem record, List<Rule> rules, bool defaultCustom)
    {
        InitializeComponent();
        _vm = new EditRecordViewModel(record, rules);
        // Dispatcher.Invoke runs the assignment on the window's thread, and setting DialogResult
        // to true closes a window opened with ShowDialog.
        _vm.OnDone = () => Dispatcher.Invoke(() => DialogResult = true);
        if (defaultCustom) TabCustom.IsSelected = true; else TabRule.IsSelected = true;
        DataContext = _vm;
    }
}
