using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

public class StudentRecordsVm : INotifyPropertyChanged
{
    public ObservableCollection<RecordRow> Records { get; } = new();
    private string _statusText = "";
    public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    public ICommand DeleteCommand { get; }
    public ICommand DeleteSelectedCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Deletion logic is supplied by the owner; the view model only gates and forwards it.
    /// </summary>
    public StudentRecordsVm(Func<RecordRow, Task> onDelete, Func<Task> onDeleteSelected)
    {
        // Deleting one row is allowed only for rows flagged CanDelete and only when the parameter
        // is a RecordRow.
        DeleteCommand = new SimpleCommand(p => p is RecordRow r && r.CanDelete, async p =>
        {
            if (p is RecordRow r) await onDelete(r);
        });
        DeleteSelectedCommand = new SimpleCommand(_ => true, async _ => await onDeleteSelected());
    }
}

public class SimpleCommand : ICommand
{
    private readonly Func<object?, bool>? _canExecute;
    private readonly Action<object?> _execute;
    public SimpleCommand(Func<object?, bool>? canExecute, Action<object?> execute)
    {
        _canExecute = canExecute;
        _execute = execute;
    }
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    /// <summary>
    /// Async lambdas passed in run as async void, so an exception thrown after their first await is
    /// not caught here.
    /// </summary>
    public void Execute(object? parameter) => _execute(parameter);
    /// <summary>
    /// CanExecuteChanged is never raised, so bound buttons do not re-check CanExecute on their own
    /// when a row's CanDelete changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
}
