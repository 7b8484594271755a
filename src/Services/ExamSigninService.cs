/*
 * Talks to the exam server's scan-in endpoints for a teacher device: it logs in with the
 * configured exam account to get a token, then creates a sign-in session for one or more classes,
 * polls who has signed and closes the session. The login token and the base URL it belongs to are
 * static fields shared by all calls. Each of the three request methods first calls EnsureBase,
 * logs in only when no token is held, and puts the token on the shared HttpClient through Auth;
 * each also sends the device secret header. A 401 from any of them clears the token so the
 * following call logs in again.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ClassMasterWPF.Services;

public static class ExamSigninService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Login token for the server in _base; an empty value means the next call must log in.
    /// </summary>
    private static string _token = "";
    private static string _base = "";

    private static void EnsureBase(ScaninSettings s)
    {
        var b = (s.ExamBaseUrl ?? "").TrimEnd('/');
        // A different base URL means a different server, so the token held for the old one is
        // dropped.
        if (_base != b) { _base = b; _token = ""; }
    }

    private static void Auth(string token)
    {
        // The header is removed first so setting a new token never leaves two values, and an empty
        // token leaves no token header. Because it sits on DefaultRequestHeaders, it applies to
        // every later request from this client, including the login.
        Http.DefaultRequestHeaders.Remove("X-Exam-Token");
        if (!string.IsNullOrEmpty(token))
            Http.DefaultRequestHeaders.Add("X-Exam-Token", token);
    }

    private static async Task<string> LoginAndGetTokenAsync(ScaninSettings s)
    {
        EnsureBase(s);
        var body = JsonSerializer.Serialize(new { username = s.ExamUser, password = s.ExamPass });
        var req = new HttpRequestMessage(HttpMethod.Post, _base + "/api/auth/login")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        var resp = await Http.SendAsync(req);
        var txt = await resp.Content.ReadAsStringAsync();
        // Only the first 150 characters of the error body go into the message.
        if (!resp.IsSuccessStatusCode) throw new Exception("登录失败：" + txt[..Math.Min(150, txt.Length)]);
        var token = "";
        if (resp.Headers.TryGetValues("Set-Cookie", out var cookies))
            foreach (var c in cookies)
            {
                // Only the name=value part before the first ';' is kept, so "te_session=ab%3D;
                // Path=/" gives the token "ab=" after unescaping; if several such cookies arrive,
                // the last one wins.
                var kv = c.Split(';')[0];
                if (kv.StartsWith("te_session=", StringComparison.OrdinalIgnoreCase))
                    token = Uri.UnescapeDataString(kv.Substring("te_session=".Length));
            }
        // The JSON body's token field is consulted only when no session cookie was found.
        if (string.IsNullOrEmpty(token))
            try { var j = JsonDocument.Parse(txt).RootElement; if (j.TryGetProperty("token", out var jt)) token = jt.GetString() ?? ""; } catch { }
        if (string.IsNullOrEmpty(token)) throw new Exception("登录成功但未取到令牌");
        return token;
    }

    public class SessionResult
    {
        public string Token { get; set; } = "";
        public string Secret { get; set; } = "";
        public string ClassName { get; set; } = "";
        public List<string> ClassNames { get; set; } = new();
        public string OwnerTeacher { get; set; } = "";
        public string Deadline { get; set; } = "";
        /// <summary>
        /// These defaults match the fallbacks CreateSessionAsync applies when the server omits
        /// slot_seconds or prefix.
        /// </summary>
        public int SlotSeconds { get; set; } = 5;
        public string Prefix { get; set; } = "EZS1";
    }

    public class CheckinItem
    {
        public int Score { get; set; }
        public string StudentName { get; set; } = "";
        public string StudentNo { get; set; } = "";
        public string Reason { get; set; } = "";
        public string SignedAt { get; set; } = "";
    }

    public class SessionStatus
    {
        public int Signed { get; set; }
        public int Total { get; set; }
        public List<CheckinItem> Items { get; set; } = new();
    }

    public static async Task<SessionResult> CreateSessionAsync(ScaninSettings s, List<string> classNames, string deadline, string note,
        int teacherId, string teacherName, int scoreHigh = 3, int scoreMid = 2, int scoreLow = 1)
    {
        EnsureBase(s);
        // A cached token is reused as is. A new login happens only when none is held, or EnsureBase
        // or a 401 has cleared it.
        if (string.IsNullOrEmpty(_token)) _token = await LoginAndGetTokenAsync(s);
        Auth(_token);
        // The first class is sent alone as class_name alongside the full class_names list; an
        // empty or null list sends an empty class_name and an empty array. client_ts is Unix time
        // in fractional seconds, so 12345 ms becomes 12.345.
        var payload = new
        {
            class_name = classNames != null && classNames.Count > 0 ? classNames[0] : "",
            class_names = classNames ?? new List<string>(),
            deadline = deadline,
            note = note ?? "",
            owner_teacher = teacherName ?? "",
            owner_teacher_id = teacherId,
            score_high = scoreHigh,
            score_mid = scoreMid,
            score_low = scoreLow,
            client_ts = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0),
        };
        var body = JsonSerializer.Serialize(payload);
        var req = new HttpRequestMessage(HttpMethod.Post, _base + "/api/exam/scanin/session");
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // The secret is set on each request rather than as a default header, so only these scan-in
        // calls carry it.
        req.Headers.Remove("X-Device-Key");
        req.Headers.Add("X-Device-Key", s.DeviceSecret ?? "");
        var resp = await Http.SendAsync(req);
        var txt = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            var det = txt;
            try
            {
                var j = JsonDocument.Parse(txt).RootElement;
                if (j.TryGetProperty("detail", out var detProp)) det = detProp.ToString();
            }
            catch { }
            // A 401 means the cached login has expired: it is dropped so the next call logs in again.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) _token = "";
            // A 403 is reported as a device secret mismatch with the server instead of the
            // server's detail text.
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                throw new Exception("设备密钥无效，请检查 scanin_settings.json 的 DeviceSecret 与服务器一致");
            throw new Exception(det);
        }
        var j2 = JsonDocument.Parse(txt).RootElement;
        var list = new List<string>();
        // Empty entries in class_names are skipped; when none remain, a non-empty class_name
        // becomes the only entry.
        if (j2.TryGetProperty("class_names", out var cnArr) && cnArr.ValueKind == JsonValueKind.Array)
            foreach (var it in cnArr.EnumerateArray())
            {
                var v = it.GetString() ?? "";
                if (v != "") list.Add(v);
            }
        if (list.Count == 0 && GetStr(j2, "class_name") != "") list.Add(GetStr(j2, "class_name"));
        return new SessionResult
        {
            Token = GetStr(j2, "token"),
            Secret = GetStr(j2, "secret"),
            ClassName = GetStr(j2, "class_name"),
            ClassNames = list,
            OwnerTeacher = GetStr(j2, "owner_teacher"),
            Deadline = GetStr(j2, "deadline"),
            SlotSeconds = GetInt(j2, "slot_seconds", 5),
            Prefix = GetStr(j2, "prefix") == "" ? "EZS1" : GetStr(j2, "prefix"),
        };
    }

    public static async Task<SessionStatus> GetStatusAsync(ScaninSettings s, string token)
    {
        EnsureBase(s);
        if (string.IsNullOrEmpty(_token)) _token = await LoginAndGetTokenAsync(s);
        Auth(_token);
        // The token parameter is the scan-in session token returned by CreateSessionAsync and goes
        // in the query string; the login token travels in the header.
        var req = new HttpRequestMessage(HttpMethod.Get, _base + "/api/exam/scanin/list?token=" + Uri.EscapeDataString(token));
        req.Headers.Remove("X-Device-Key");
        req.Headers.Add("X-Device-Key", s.DeviceSecret ?? "");
        var resp = await Http.SendAsync(req);
        var txt = await resp.Content.ReadAsStringAsync();
        // The token is cleared before the status check below throws, so a 401 still forces a new
        // login next time.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) _token = "";
        if (!resp.IsSuccessStatusCode) throw new Exception("查询签到状态失败：" + txt[..Math.Min(120, txt.Length)]);
        var root = JsonDocument.Parse(txt).RootElement;
        // Missing counts default to 0.
        var ss = new SessionStatus { Signed = GetInt(root, "signed", 0), Total = GetInt(root, "total", 0) };
        if (root.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
            foreach (var it in its.EnumerateArray())
                ss.Items.Add(new CheckinItem
                {
                    StudentName = GetStr(it, "student_name"),
                    StudentNo = GetStr(it, "student_no"),
                    Score = GetInt(it, "score", 0),
                    Reason = GetStr(it, "reason"),
                    SignedAt = GetStr(it, "signed_at"),
                });
        return ss;
    }

    public static async Task CloseSessionAsync(ScaninSettings s, string token)
    {
        EnsureBase(s);
        if (string.IsNullOrEmpty(_token)) _token = await LoginAndGetTokenAsync(s);
        Auth(_token);
        var body = JsonSerializer.Serialize(new { token });
        var req = new HttpRequestMessage(HttpMethod.Post, _base + "/api/exam/scanin/close");
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Remove("X-Device-Key");
        req.Headers.Add("X-Device-Key", s.DeviceSecret ?? "");
        // Only an expired login (401) is looked at, and dropped; otherwise the response status is not
        // checked, so only transport errors and timeouts surface to the caller.
        if ((await Http.SendAsync(req)).StatusCode == HttpStatusCode.Unauthorized) _token = "";
    }

    public static string GetStr(JsonElement j, string key)
    {
        // A non-object element, an absent key or a JSON null all give an empty string.
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var p) && p.ValueKind != JsonValueKind.Null
            ? (p.GetString() ?? "")
            : "";
    }

    public static int GetInt(JsonElement j, string key, int def = 0)
    {
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var p))
        {
            // Numbers that fit in Int32 are returned directly and a numeric string such as "10"
            // parses to 10. An unparsable string or an absent key gives def, so a missing
            // slot_seconds yields 5.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v)) return v;
            if (int.TryParse(p.GetString(), out var v2)) return v2;
        }
        return def;
    }
}
