/*
 * Opens the parent QR window as a modal dialog owned by the main window, through a
 * toolkit-generated command.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Views;

namespace ClassMasterWPF.ViewModels;

public partial class MainViewModel
{
    [RelayCommand]
    private void OpenParentQr()
    {
        new ParentQrWindow { Owner = Application.Current.MainWindow }.ShowDialog();
    }
}
