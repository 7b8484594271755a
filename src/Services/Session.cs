/*
 * Process-wide static login state shared by all readers. IsAdmin compares Role exactly, so case
 * matters.
 */
namespace ClassMasterWPF.Services;

/// <summary>当前登录教师的会话信息（登录成功后填写）。</summary>
public static class Session
{
    public static int TeacherId { get; set; }
    public static string Username { get; set; } = "";
    public static string Role { get; set; } = "";
    public static string Token { get; set; } = "";
    public static bool IsAdmin => Role == "admin";
}
