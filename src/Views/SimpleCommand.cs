/*
 * Adapts a pair of delegates to WPF's ICommand, so a view can bind a button or gesture to plain
 * lambdas.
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

public class SimpleCommand : System.Windows.Input.ICommand
{
    private readonly Func<object?, bool> _canExecute;
    private readonly Action<object?> _execute;
    public SimpleCommand(Func<object?, bool> canExecute, Action<object?> execute) { _canExecute = canExecute; _execute = execute; }
    /// <summary>
    /// A null predicate makes the command always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    /// <summary>
    /// Handlers are discarded, so this command never raises the event.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
}
