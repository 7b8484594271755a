using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;
using Xunit;

namespace ClassMasterWPF.Tests;

/// <summary>The start path without WPF: LoginWindow's view model against the server stand-in.</summary>
[Collection("stand-in")]
public class StartTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this re-points the static service URLs before
    /// every test in case another test changed them.
    /// </summary>
    public StartTests(StandIn server) => server.PointServices();

    private static LoginViewModel Vm(string user, string password, bool remember, Action onSuccess) =>
        new() { Username = user, Password = password, RememberPassword = remember, OnSuccess = onSuccess };

    [Fact]
    public async Task Login_FillsSessionSetsToken_RemembersPasswordOrForgetsIt()
    {
        int opened = 0;
        // Clearing the token first means the NotEmpty check proves this login set it.
        Session.Token = "";
        await Vm("teacher1", "teacher123", true, () => opened++).LoginCommand.ExecuteAsync(null);
        Assert.Equal(1, opened);
        Assert.Equal((2, "teacher1", "teacher"), (Session.TeacherId, Session.Username, Session.Role));
        Assert.NotEmpty(Session.Token);
        Assert.Equal(("teacher1", "teacher123"), LoginViewModel.LoadSaved());

        // Logging in again with remember off must clear what the first login saved, so LoadSaved
        // returns empty strings.
        await Vm("teacher1", "teacher123", false, () => opened++).LoginCommand.ExecuteAsync(null);
        Assert.Equal(2, opened);
        Assert.Equal(("", ""), LoginViewModel.LoadSaved());
    }

    [Fact]
    public async Task Login_EmptyFieldOrWrongPassword_ShowsMessageAndOpensNothing()
    {
        int opened = 0;
        var saved = Path.Combine(Environment.CurrentDirectory, "login_settings.json");
        // Deleting the file first lets the last assert show that neither failed attempt wrote it.
        File.Delete(saved);
        var empty = Vm(" ", "teacher123", true, () => opened++);
        await empty.LoginCommand.ExecuteAsync(null);
        Assert.Equal("请输入用户名和密码", empty.StatusText);

        var wrong = Vm("teacher1", "nope", true, () => opened++);
        await wrong.LoginCommand.ExecuteAsync(null);
        Assert.Equal("用户名或密码错误", wrong.StatusText);
        Assert.Equal(0, opened);
        Assert.False(File.Exists(saved));
    }

    [Fact]
    public async Task Register_NewNameLogsIn_SameNameAgainShowsServerMessage()
    {
        int opened = 0;
        var vm = Vm("teacher9", "pass1234", false, () => opened++);
        await vm.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("注册成功，请登录", vm.StatusText);
        Assert.Equal(0, opened);

        // Registering does not call OnSuccess, and the same view model still holds the name and
        // password, so it can log in right after.
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(1, opened);
        Assert.Equal(("teacher9", "teacher"), (Session.Username, Session.Role));

        var again = Vm("teacher9", "pass1234", false, () => opened++);
        await again.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("用户名 teacher9 已存在", again.StatusText);
    }
}
