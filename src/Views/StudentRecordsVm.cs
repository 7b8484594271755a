/*
 * Backs the records window. _allItems keeps every record passed in, and Records is the filtered
 * copy the view binds to, rebuilt by ApplyFilter whenever SetRecords runs or RecordsFilter
 * changes. The commands hold no logic of their own: they check each row's CanDelete or CanEdit
 * flag and pass the row to the async callbacks the window supplies.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

/// <summary>积分明细窗的视图模型（默认展示近 20 条）。</summary>
public class StudentRecordsVm : System.ComponentModel.INotifyPropertyChanged
{
    public ObservableCollection<RecordRow> Records { get; } = new();
    public System.Windows.Input.ICommand DeleteCommand { get; }
    public System.Windows.Input.ICommand DeleteSelectedCommand { get; }
    public System.Windows.Input.ICommand EditByRuleCommand { get; }
    public System.Windows.Input.ICommand EditCustomCommand { get; }
    private string _statusText = "";
    public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Unfiltered source list. ApplyFilter never changes it, so switching back to a wider filter
    /// brings hidden rows back.
    /// </summary>
    private List<RecordItem> _allItems = new();
    public StudentRecordsVm(Func<RecordRow, Task> onDelete, Func<Task> onDeleteSelected, Func<RecordRow, Task> onEditByRule, Func<RecordRow, Task> onEditCustom)
    {
        DeleteCommand = new SimpleCommand(p => p is RecordRow r && r.CanDelete,
            async p => { if (p is RecordRow r) await onDelete(r); });
        // Bulk delete is always enabled and ignores its parameter; the callback decides which rows
        // it acts on.
        DeleteSelectedCommand = new SimpleCommand(_ => true, async _ => await onDeleteSelected());
        EditByRuleCommand = new SimpleCommand(p => p is RecordRow r && r.CanEdit,
            async p => { if (p is RecordRow r) await onEditByRule(r); });
        EditCustomCommand = new SimpleCommand(p => p is RecordRow r && r.CanEdit,
            async p => { if (p is RecordRow r) await onEditCustom(r); });
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = "") =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

    private RecordFilterKind _recordsFilter;
    /// <summary>积分记录范围筛选，变更后立即重新过滤列表。</summary>
    public RecordFilterKind RecordsFilter
    {
        get => _recordsFilter;
        // The equality check skips the refilter and the change notice when the same filter is set
        // again.
        set { if (_recordsFilter != value) { _recordsFilter = value; OnPropertyChanged(); ApplyFilter(); } }
    }

    private bool _canFilterCustom;
    /// <summary>是否能用"自定义赋分"筛选（后端是否已经能区分规则积分和自定义赋分）。</summary>
    public bool CanFilterCustom
    {
        get => _canFilterCustom;
        // CustomFilterTip is derived from this flag, so its change is raised here as well.
        private set { if (_canFilterCustom != value) { _canFilterCustom = value; OnPropertyChanged(); OnPropertyChanged(nameof(CustomFilterTip)); } }
    }

    public string CustomFilterTip => CanFilterCustom
        ? "自定义赋分 = 不是用规则打的，而是老师自己填的分值与理由"
        : "需要先把后端更新到最新版，才能按「自定义赋分」筛选";

    public void SetRecords(List<RecordItem> all)
    {
        // A null list is treated as empty, which clears Records and turns the custom filter off.
        _allItems = all ?? new();
        // The custom filter becomes available once at least one record carries the rule-id field.
        CanFilterCustom = _allItems.Any(i => i.HasRuleIdField);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Records is cleared and refilled with new RecordRow wrappers, so every filter change
        // produces new row objects.
        Records.Clear();
        foreach (var r in RecordFilter.Apply(_allItems, RecordsFilter))
            Records.Add(new RecordRow(r));
    }
}
