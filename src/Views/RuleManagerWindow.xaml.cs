/*
 * Hosts the rule manager bound to a RuleManagerViewModel, whose data loads asynchronously once the
 * window has loaded.
 */
using System.Windows;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

public partial class RuleManagerWindow : Window
{
    private readonly RuleManagerViewModel _vm = new();
    public RuleManagerWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        Loaded += async (_, _) => await _vm.LoadAsync();   // 初始由 ViewModel 统一加载
    }
}
