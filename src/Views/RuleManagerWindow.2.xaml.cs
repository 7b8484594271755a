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
        // Rules load once the window is shown rather than in the constructor.
        Loaded += async (_, _) => await _vm.LoadAsync();
    }
}
