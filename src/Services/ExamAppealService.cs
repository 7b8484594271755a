/*
 * Client for exam record appeals on the exam server: it lists a teacher's appeals, posts a review
 * result or a cancellation for one appeal by id, and turns error responses into exceptions. Every
 * request is built by Req, which joins the configured ExamBaseUrl to the path and adds the device
 * key header, with settings read fresh on each call. Response JSON is read field by field through
 * Str and Int, so absent or null fields become empty strings or zero. Error bodies are shortened
 * by Trim before going into exception messages.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace ClassMasterWPF.Services;

public static class ExamAppealService
{
    /// <summary>
    /// One client is shared by all calls; a request running longer than 20 seconds is cancelled and
    /// surfaces as an exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public class AppealItem
    {
        public int Id { get; set; }
        public string Source { get; set; } = "";
        public string RecordId { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string StudentNo { get; set; } = "";
        public string ClassName { get; set; } = "";
        public int Score { get; set; }
        public string RecordTime { get; set; } = "";
        public string RecordReason { get; set; } = "";
        public string TeacherName { get; set; } = "";
        public string Reason { get; set; } = "";
        public string Status { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string ReviewNote { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public bool Deleted { get; set; }
        /// <summary>
        /// Precomputed for UI binding; both default to Collapsed and are set by ListAsync from the
        /// deleted flag and status.
        /// </summary>
        public Visibility PendingVisible { get; set; } = Visibility.Collapsed;
        public Visibility CancelVisible { get; set; } = Visibility.Collapsed;
    }

    private static HttpRequestMessage Req(HttpMethod method, string url, string teacherName, object? body = null)
    {
        var settings = ScaninSettings.Load();
        // A trailing '/' is removed from the base because every path passed in starts with '/'; a
        // null base gives a bare path.
        var req = new HttpRequestMessage(method, (settings.ExamBaseUrl ?? "").TrimEnd('/') + url);
        req.Headers.Add("X-Device-Key", settings.DeviceSecret ?? "");
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return req;
    }

    private static string Str(JsonElement root, string key)
    {
        return root.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.GetString() ?? ""
            : "";
    }

    private static int Int(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number) return value.GetInt32();
        // A numeric string such as "12" also parses to 12; any other string yields 0.
        return int.TryParse(value.GetString(), out var n) ? n : 0;
    }

    public static async Task<List<AppealItem>> ListAsync(string teacherName)
    {
        // A blank teacher name returns an empty list without contacting the server.
        if (string.IsNullOrWhiteSpace(teacherName)) return new();
        var url = "/api/exam/record-appeal/classmaster?teacher_name=" + Uri.EscapeDataString(teacherName);
        var resp = await Http.SendAsync(Req(HttpMethod.Get, url, teacherName));
        var txt = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception("读取申诉失败：" + Trim(txt));
        using var doc = JsonDocument.Parse(txt);
        var list = new List<AppealItem>();
        // A body with no items array yields an empty list. An item counts as deleted when its
        // deleted field is a nonzero number; PendingVisible is set only for non-deleted items
        // whose status is exactly "pending", and CancelVisible for every non-deleted item.
        if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var x in items.EnumerateArray())
                list.Add(new AppealItem
                {
                    Id = Int(x, "id"),
                    Source = Str(x, "source"),
                    RecordId = Str(x, "record_id"),
                    StudentName = Str(x, "student_name"),
                    StudentNo = Str(x, "student_no"),
                    ClassName = Str(x, "class_name"),
                    Score = Int(x, "score"),
                    RecordTime = Str(x, "record_time"),
                    RecordReason = Str(x, "record_reason"),
                    TeacherName = Str(x, "teacher_name"),
                    Reason = Str(x, "reason"),
                    Status = Str(x, "status"),
                    StatusText = Str(x, "status_text"),
                    ReviewNote = Str(x, "review_note"),
                    CreatedAt = Str(x, "created_at"),
                    Deleted = x.TryGetProperty("deleted", out var del) && del.GetInt32() != 0,
                    PendingVisible = !(x.TryGetProperty("deleted", out var d0) && d0.GetInt32() != 0) && Str(x, "status") == "pending" ? Visibility.Visible : Visibility.Collapsed,
                    CancelVisible = !(x.TryGetProperty("deleted", out var d1) && d1.GetInt32() != 0) ? Visibility.Visible : Visibility.Collapsed,
                });
        return list;
    }

    public static async Task<string> ReviewAsync(int id, string teacherName, string result, string note)
    {
        // A null note is sent as an empty string; the raw response body is returned for the caller
        // to read.
        var body = new { id, teacher_name = teacherName, result, note = note ?? "" };
        var resp = await Http.SendAsync(Req(HttpMethod.Post, $"/api/exam/record-appeal/{id}/review", teacherName, body));
        var txt = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception("核实失败：" + Trim(txt));
        return txt;
    }

    public static async Task<string> CancelAsync(int id, string teacherName, string note)
    {
        var body = new { id, teacher_name = teacherName, note = note ?? "" };
        var resp = await Http.SendAsync(Req(HttpMethod.Post, $"/api/exam/record-appeal/{id}/cancel", teacherName, body));
        var txt = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception("取消失败：" + Trim(txt));
        return txt;
    }

    private static string Trim(string txt)
    {
        txt = (txt ?? "").Replace("\r", " ").Replace("\n", " ");
        // The cut to 240 characters happens before the JSON parse, so a longer JSON error body
        // fails to parse and the cut text is returned instead of its detail.
        if (txt.Length > 240) txt = txt[..240];
        try
        {
            using var doc = JsonDocument.Parse(txt);
            // For a body like {"detail":"not found"} the message becomes just "not found"; a
            // detail that is not a string throws and falls back to the text.
            if (doc.RootElement.TryGetProperty("detail", out var d)) return d.GetString() ?? txt;
        }
        catch { }
        return txt;
    }
}
