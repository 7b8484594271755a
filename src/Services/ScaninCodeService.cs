/*
 * Computes the time-slotted sign-in code that the server checks; the caller supplies the slot.
 */
using System.Security.Cryptography;
using System.Text;

namespace ClassMasterWPF.Services;

/// <summary>
/// 签到动态码：每 5 秒一个时段。码为 "前缀.会话令牌.时段.签名"，
/// 签名取 HMAC-SHA256(密钥 = secret, 内容 = "令牌.时段") 的小写十六进制前 16 位，服务端据此校验。
/// </summary>
public static class ScaninCodeService
{
    public const int SlotSeconds = 5;

    /// <summary>
    /// The Unix time in seconds is divided by 5 and truncated; e.g. seconds 1000 to 1004 all give
    /// slot 200.
    /// </summary>
    public static int CurrentSlot() => (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / SlotSeconds);

    public static string BuildCode(string prefix, string token, string secret, int slot)
    {
        // A null secret is treated as empty. ToHexString returns uppercase, so the first 16
        // characters (8 MAC bytes) are lowered to match the lowercase form.
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret ?? ""), Encoding.UTF8.GetBytes($"{token}.{slot}"));
        return $"{prefix}.{token}.{slot}.{Convert.ToHexString(mac)[..16].ToLowerInvariant()}";
    }
}
