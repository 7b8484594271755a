/*
 * Personal centre dialog over a PersonalCenterViewModel built from the main view model. On load it
 * starts the profile load, awaits the class list, and then checks the room radio button whose Tag
 * matches PreferredClassroom. Password boxes copy their text into the view model on every change.
 * Room and class radio buttons write their Tag back as the preferred room (string) or class id
 * (int).
 */
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.ViewModels;

namespace ClassMasterWPF.Views;

public partial class PersonalCenterWindow : Window
{
    private readonly PersonalCenterViewModel _vm;

    public PersonalCenterWindow(MainViewModel main)
    {
        InitializeComponent();
        _vm = new PersonalCenterViewModel(main);
        DataContext = _vm;
        Loaded += async (_, _) =>
        {
            _vm.LoadProfileAsync();
            await _vm.LoadClassesAsync();
            // 按偏好教室同步高亮按钮
            foreach (RadioButton rb in RoomPanel.Children)
            {
                if (rb.Tag is string r && r == _vm.PreferredClassroom)
                {
                    rb.IsChecked = true;
                    break;
                }
            }
        };
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied into the view model by hand.
    /// </summary>
    private void OldPwd_PasswordChanged(object sender, RoutedEventArgs e) => _vm.OldPassword = OldPwd.Password;
    private void NewPwd_PasswordChanged(object sender, RoutedEventArgs e) => _vm.NewPassword = NewPwd.Password;
    private void ConfirmPwd_PasswordChanged(object sender, RoutedEventArgs e) => _vm.ConfirmPassword = ConfirmPwd.Password;
    private void Room_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string room)
            _vm.PreferredClassroom = room;
    }

    private void PreferredClass_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is int id)
            _vm.PreferredClassId = id;
    }
}
