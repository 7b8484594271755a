/*
 * Backs a personal-center screen where the user views and edits their profile, changes their
 * password, and sets class and classroom preferences. Profile, password and class-preference work
 * goes through ApiService, and each call is wrapped so that a failure shows the exception message
 * in a message box instead of propagating. The classroom preference is kept locally through
 * CardSettingsService. Saving class preferences sends the selection read back from Classes, which
 * LoadClassesAsync fills, and then asks the owning MainViewModel to reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

/// <summary>
/// 个人中心：个人资料、密码、班级偏好。
/// </summary>
public partial class PersonalCenterViewModel : ObservableObject
{
    private readonly MainViewModel? _main;

    /// <summary>
    /// One entry per class returned by the server; the view toggles IsSelected, and
    /// SavePreferencesAsync reads those flags back.
    /// </summary>
    public ObservableCollection<ClassItemViewModel> Classes { get; } = new();

    [ObservableProperty] private string username = "";
    [ObservableProperty] private string role = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string email = "";

    [ObservableProperty] private string oldPassword = "";
    [ObservableProperty] private string newPassword = "";
    [ObservableProperty] private string confirmPassword = "";

    /// <summary>
    /// This class only sets it from the loaded preferences, and sends it unchanged alongside the
    /// selection on save.
    /// </summary>
    [ObservableProperty] private int preferredClassId;

    // 教室偏好

    [ObservableProperty] private string preferredClassroom = "";

    /// <summary>
    /// Fixed choices offered for PreferredClassroom.
    /// </summary>
    public List<string> RoomOptions { get; } = new()
    {
        "明礼楼教室", "实训室", "大礼堂", "知行楼教室"
    };

    public PersonalCenterViewModel(MainViewModel main)
    {
        _main = main;
        // Starts from the locally stored setting, not from the server.
        PreferredClassroom = CardSettingsService.Current.PreferredClassroom;
    }

    public async Task LoadClassesAsync()
    {
        try
        {
            var all = await ApiService.GetClassesAsync();
            var (selected, preferredId) = await ApiService.GetPreferencesAsync();
            // Cleared only after both requests succeed, so a failed load keeps the previous list and
            // shows the error.
            Classes.Clear();
            PreferredClassId = preferredId;
            foreach (var c in all)
            {
                Classes.Add(new ClassItemViewModel
                {
                    Id = c.Id,
                    Name = c.ClassName,
                    IsSelected = selected == null || selected.Contains(c.Id),
                    IsPreferred = c.Id == preferredId
                });
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "加载班级失败"); }
    }

    [RelayCommand]
    public async Task LoadProfileAsync()
    {
        try
        {
            var t = await ApiService.GetProfileAsync();
            // Falls back to the session's username when the profile returns a null or empty one.
            Username = string.IsNullOrEmpty(t.Username) ? Session.Username : t.Username;
            Role = t.Role;
            Phone = t.Phone;
            Email = t.Email;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "加载资料失败"); }
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        try
        {
            // Only phone and email are sent; username and role are display-only here.
            await ApiService.UpdateProfileAsync(Phone, Email);
            MessageBox.Show("资料已保存", "成功");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "保存失败"); }
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // Checked before any request, so incomplete input never reaches the server.
        if (string.IsNullOrEmpty(OldPassword) || string.IsNullOrEmpty(NewPassword))
        {
            MessageBox.Show("请填写旧密码和新密码");
            return;
        }
        if (NewPassword != ConfirmPassword)
        {
            MessageBox.Show("两次输入的新密码不一致");
            return;
        }
        try
        {
            await ApiService.ChangePasswordAsync(OldPassword, NewPassword);
            // Fields are cleared only on success; after a failure the typed values stay for a
            // retry.
            OldPassword = NewPassword = ConfirmPassword = "";
            MessageBox.Show("密码修改成功", "成功");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "修改失败"); }
    }

    [RelayCommand]
    private async Task SavePreferencesAsync()
    {
        try
        {
            // IDs of the ticked classes, in list order.
            var sel = Classes.Where(c => c.IsSelected).Select(c => c.Id).ToList();
            await ApiService.SavePreferencesAsync(sel, PreferredClassId);
            // Runs only after the save succeeded; if the reload throws, the success box is skipped
            // and the error appears under the save-failure title.
            if (_main != null) await _main.LoadAsync();
            MessageBox.Show("班级偏好已保存", "成功");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "保存失败"); }
    }

    [RelayCommand]
    private void SaveClassroomPreference()
    {
        // Null becomes empty so the setting never holds null; Save is then called to store it.
        CardSettingsService.Current.PreferredClassroom = PreferredClassroom ?? "";
        CardSettingsService.Save();
        MessageBox.Show("教室偏好已保存", "成功");
    }
}
