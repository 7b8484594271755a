/*
 * Static events connect the sign-in flow to the screens, and subscribers stay attached until they
 * remove themselves.
 */
namespace ClassMasterWPF.Services;

/// <summary>扫码签到的广播：签到开始、某学生已签到、签到结束（附未签到名单），主界面与座位表据此变暗/点亮。</summary>
public static class ScaninSignals
{
    public static event Action? SigninStarted;
    /// <summary>参数：学号、姓名；返回是否找到该学生。</summary>
    public static event Func<string, string, bool>? StudentSigned;
    public static event Action<IReadOnlyList<string>>? SigninStopped;

    public static void RaiseStarted() => SigninStarted?.Invoke();

    /// <summary>逐个通知订阅者，任一订阅者找到该学生即返回 true。</summary>
    public static bool RaiseStudentSigned(string studentNo, string studentName)
    {
        var matched = false;
        // Every handler runs, even after a match, because |= does not short-circuit. Invoking the
        // multicast delegate directly would return only the last handler's result. With no
        // subscribers the result is false.
        foreach (var h in StudentSigned?.GetInvocationList() ?? Array.Empty<Delegate>())
            matched |= ((Func<string, string, bool>)h)(studentNo, studentName);
        return matched;
    }

    public static void RaiseStopped(IReadOnlyList<string> missing) => SigninStopped?.Invoke(missing);
}
