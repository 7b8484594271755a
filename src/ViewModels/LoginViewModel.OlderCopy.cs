/*
 * Handles teacher login. LoginAsync checks the entered username and password, calls
 * ApiService.LoginAsync, stores the returned id, name and role in Session, then saves or removes
 * remembered credentials and invokes OnSuccess. Remembered credentials are kept in a JSON file,
 * with the password encrypted by Windows DPAPI for the current user and Base64-encoded. The static
 * LoadSaved reads them back without needing an instance.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;

namespace ClassMasterWPF.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    [ObservableProperty] private string username = "";
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private bool rememberPassword;

    public Action? OnSuccess { get; set; }

    /// <summary>
    /// Resolved against the process working directory on each access, so starting from a different
    /// directory reads and writes a different file.
    /// </summary>
    private static string SavedPath => Path.Combine(Environment.CurrentDirectory, "login_settings.json");

    public sealed class SavedCredentials
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }

    public static (string username, string password) LoadSaved()
    {
        try
        {
            if (File.Exists(SavedPath))
            {
                var sc = JsonSerializer.Deserialize<SavedCredentials>(File.ReadAllText(SavedPath));
                // A missing file, unparseable JSON, a null result or an empty username all end in
                // the ("", "") return below.
                if (sc is { Username.Length: > 0 })
                {
                    string pwd = "";
                    try
                    {
                        // If Base64 decoding fails, the outer empty catch leaves pwd empty, but
                        // the username is still returned.
                        var raw = Convert.FromBase64String(sc.Password);
                        try
                        {
                            pwd = System.Text.Encoding.UTF8.GetString(
                                ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser));
                        }
                        catch (CryptographicException)
                        {
                            // Bytes that DPAPI cannot decrypt are read as UTF-8 text instead.
                            pwd = System.Text.Encoding.UTF8.GetString(raw);
                        }
                    }
                    catch { }
                    return (sc.Username, pwd);
                }
            }
        }
        catch { }
        return ("", "");
    }

    private void SaveOrClear()
    {
        // Any file or encryption error is swallowed, so a failed save does not stop the login that
        // called it.
        try
        {
            // Unticking the option deletes the file, so an earlier saved login is forgotten too.
            if (RememberPassword)
            {
                var sc = new SavedCredentials
                {
                    Username = Username,
                    Password = Convert.ToBase64String(ProtectedData.Protect(
                        System.Text.Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser))
                };
                File.WriteAllText(SavedPath, JsonSerializer.Serialize(sc,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            else
            {
                if (File.Exists(SavedPath)) File.Delete(SavedPath);
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task LoginAsync()
    {
        // The username needs at least one non-whitespace character, while any non-empty password
        // passes, even one made only of spaces.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password)) { StatusText = "请输入用户名和密码"; return; }
        StatusText = "正在登录...";
        try
        {
            var (id, name, role) = await ApiService.LoginAsync(Username, Password);
            // Session is filled before SaveOrClear and OnSuccess, so the callback can read the
            // logged-in user. If the API call throws, none of these run and the exception message
            // goes to StatusText.
            Session.TeacherId = id;
            Session.Username = name;
            Session.Role = role;
            SaveOrClear();
            OnSuccess?.Invoke();
        }
        catch (Exception ex) { StatusText = ex.Message; }
    }
    /// <summary>
    /// A plain property without change notification, so setting it from code does not update
    /// bindings; SaveOrClear and LoginAsync read it directly.
    /// </summary>
    public string Password { get; set; } = "";
}
