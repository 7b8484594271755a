/*
 * Backs the login screen. LoginAsync checks the fields and calls ApiService, then stores the
 * returned identity in Session and the token on ApiService. It then saves or removes the
 * remembered credentials before invoking OnSuccess. RegisterAsync only creates the account, and
 * the user still has to log in afterwards. The static LoadSaved reads the same JSON file that
 * SaveOrClear writes, so the view can prefill the fields.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    [ObservableProperty] private string username = "";
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private bool rememberPassword;

    /// <summary>
    /// Password is a plain property that raises no change notification, and the commands read
    /// whatever value it holds when they run.
    /// </summary>
    public string Password { get; set; } = "";
    public Action? OnSuccess { get; set; }

    /// <summary>
    /// The path is built from the process's current directory, so the file's location follows the
    /// working directory.
    /// </summary>
    private static string SavedPath =>
        Path.Combine(Environment.CurrentDirectory, "login_settings.json");

    public static (string Username, string Password) LoadSaved()
    {
        try
        {
            if (File.Exists(SavedPath))
            {
                // A missing or unreadable file, or an entry with no username, yields ("", ""). A
                // password that cannot be decoded keeps the username and returns an empty
                // password.
                var saved = JsonSerializer.Deserialize<SavedCredentials>(File.ReadAllText(SavedPath));
                if (saved != null && !string.IsNullOrEmpty(saved.Username))
                {
                    var pwd = "";
                    try { pwd = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(saved.Password)); } catch {}
                    return (saved.Username, pwd);
                }
            }
        }
        catch { }
        return ("", "");
    }

    private void SaveOrClear()
    {
        try
        {
            // Unchecking RememberPassword deletes any earlier file, so a later LoadSaved returns
            // empty fields. Write and delete failures are ignored.
            if (RememberPassword)
            {
                var saved = new SavedCredentials
                {
                    Username = Username,
                    Password = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Password))
                };
                File.WriteAllText(SavedPath,
                    JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
            }
            else if (File.Exists(SavedPath))
            {
                File.Delete(SavedPath);
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            StatusText = "请输入用户名和密码"; return;
        }
        StatusText = "正在登录...";
        try
        {
            var (tid, username, role, token) = await ApiService.LoginAsync(Username, Password);

            Session.TeacherId = tid;
            Session.Username = username;
            Session.Role = role;
            ApiService.SetAuthToken(token);
            // Saving runs only after the login call returns, so credentials that fail to log in
            // never replace the stored ones.
            SaveOrClear();

            OnSuccess?.Invoke();
        }
        catch (Exception ex)
        {
            // Any failure from the API call is shown as its message, and OnSuccess is not invoked.
            StatusText = ex.Message;
        }
    }

    /// <summary>
    /// Registers the typed user name and password as a plain teacher account; 登录 then logs in
    /// with the same fields.
    /// </summary>
    [RelayCommand]
    private async Task RegisterAsync()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            StatusText = "请输入用户名和密码"; return;
        }
        StatusText = "正在注册...";
        try
        {
            await ApiService.RegisterAsync(Username, Password);
            StatusText = "注册成功，请登录";
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    public sealed class SavedCredentials
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
