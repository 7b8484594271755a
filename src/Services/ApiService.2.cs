using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Services;

public static class ApiService
{
    public static string BaseUrl = "http://classmaster.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // ---------------- JSON 辅助 ----------------
    public static string? S(JsonNode? node, string key)
        => node is JsonObject o && o.ContainsKey(key) && o[key] != null ? o[key]!.ToString() : "";

    public static int I(JsonNode? node, string key)
        => int.TryParse(S(node, key), out var v) ? v : (int)Math.Round(D(node, key));

    public static double D(JsonNode? node, string key)
        => double.TryParse(S(node, key), out var v) ? v : 0;

    public static JsonArray Arr(JsonNode? node, string? key = null)
    {
        if (node is JsonArray a) return a;
        if (node is JsonObject o)
        {
            if (key != null && o[key] is JsonArray a2) return a2;
            foreach (var kv in o) if (kv.Value is JsonArray a3) return a3;
        }
        return new JsonArray();
    }

    private static string Qs(Dictionary<string, object>? p)
    {
        if (p == null) return "";
        var parts = p.Where(kv => kv.Value != null).Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value.ToString()!)}");
        return "?" + string.Join("&", parts);
    }

    private static StringContent JsonBody(object? body)
        => new(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json");

    /// <summary>核心请求：发送请求并解析 JSON；网络错误或非成功状态码时抛出 ApiException。</summary>
    private static async Task<JsonNode?> SendAsync(HttpRequestMessage req)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req);
        }
        catch (Exception ex)
        {
            throw new ApiException("网络连接失败，请检查网络设置：" + ex.Message);
        }
        string text = await resp.Content.ReadAsStringAsync();
        JsonNode? json;
        try { json = JsonNode.Parse(text); }
        catch { json = new JsonObject { ["message"] = text }; }
        if (!resp.IsSuccessStatusCode)
        {
            string? msg = S(json, "message");
            throw new ApiException(string.IsNullOrEmpty(msg) ? $"请求失败（{(int)resp.StatusCode}）" : msg);
        }
        return json;
    }

    // ---------------- 通用请求 ----------------
    public static Task<JsonNode?> GetAsync(string path, Dictionary<string, object>? qs = null)
        => SendAsync(new HttpRequestMessage(HttpMethod.Get, BaseUrl + path + Qs(qs)));

    public static Task<JsonNode?> PostBodyAsync(string path, object body)
        => SendAsync(new HttpRequestMessage(HttpMethod.Post, BaseUrl + path) { Content = JsonBody(body) });

    public static Task<JsonNode?> PostQueryAsync(string path, Dictionary<string, object>? qs, object? body = null)
        => SendAsync(new HttpRequestMessage(HttpMethod.Post, BaseUrl + path + Qs(qs)) { Content = JsonBody(body) });

    public static Task<JsonNode?> PutQueryAsync(string path, Dictionary<string, object>? qs, object? body = null)
        => SendAsync(new HttpRequestMessage(HttpMethod.Put, BaseUrl + path + Qs(qs)) { Content = JsonBody(body) });

    public static Task<JsonNode?> DeleteAsync(string path, Dictionary<string, object>? qs = null)
        => SendAsync(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + path + Qs(qs)));

    private static Dictionary<string, object> Me()
        => new() { ["teacher_id"] = Session.TeacherId, ["role"] = Session.Role };

    // ---------------- 登录 ----------------
    public static async Task<(int teacherId, string username, string role)> LoginAsync(string username, string password)
    {
        var j = await PostBodyAsync("/api/login", new { username, password });
        int id = I(j, "teacher_id");
        string uname = S(j, "username") is { Length: > 0 } u ? u : username;
        string role = S(j, "role") is { Length: > 0 } r ? r : "teacher";
        return (id, uname, role);
    }

    // ---------------- 班级 ----------------
    public static async Task<List<ClassInfo>> GetClassesAsync()
    {
        var j = await GetAsync("/api/classes", Me());
        return Arr(j, "classes").OfType<JsonObject>().Select(o => new ClassInfo
        {
            Id = I(o, "id"),
            ClassName = S(o, "name")
        }).ToList();
    }

    public static async Task<(List<int>? displayClassIds, int preferredClassId)> GetPreferencesAsync()
    {
        try
        {
            var j = await GetAsync("/api/teacher/preferences", Me());
            if (j?["display_class_ids"] is not JsonArray arr) return (null, 0);
            var ids = arr.Select(n => int.TryParse(n?.ToString() ?? "", out var v) ? v : 0).Where(i => i > 0).ToList();
            int pref = int.TryParse(j?["preferred_class_id"]?.ToString(), out var p) ? p : 0;
            return (ids, pref);
        }
        catch { return (null, 0); }
    }

    public static Task<JsonNode?> SavePreferencesAsync(List<int> classIds, int preferredClassId)
        => PostQueryAsync("/api/teacher/preferences", Me(), new { class_ids = classIds, preferred_class_id = preferredClassId });

    // ---------------- 学生 ----------------
    public static async Task<List<Student>> GetStudentsAsync(string className)
    {
        var j = await GetAsync("/api/students/" + Uri.EscapeDataString(className),
            new Dictionary<string, object> { ["teacher_id"] = Session.TeacherId });
        var list = new List<Student>();
        foreach (var o in Arr(j, "students").OfType<JsonObject>())
        {
            var stu = new Student
            {
                Id = S(o, "id"), Name = S(o, "name"), ClassName = className,
                Gender = S(o, "gender"), IdNumber = S(o, "id_number"), Phone = S(o, "phone"),
                StudentNumber = S(o, "student_number"), NativePlace = S(o, "native_place"),
                ClassRoles = S(o, "class_roles"), Dormitory = S(o, "dormitory"),
                GroupName = S(o, "group_name"), Nickname = S(o, "nickname")
            };
            if (o["records"] is JsonArray recs)
                foreach (var r in recs.OfType<JsonObject>())
                {
                    stu.Records.Add(new RecordItem
                    {
                        Id = S(r, "id"), StudentId = stu.Id, StudentName = stu.Name, ClassName = className,
                        TeacherName = S(r, "teacher_name"), Reason = S(r, "reason"), Score = I(r, "score"), RuleId = S(r, "rule_id"),
                        CreatedAt = DateTime.TryParse(S(r, "timestamp"), out var ct) ? ct : DateTime.MinValue
                    });
                }
            list.Add(stu);
        }
        return list;
    }

    public static Task<JsonNode?> UpdateStudentAsync(string id, string name, string gender, string idNumber,
        string phone, string studentNumber, string nativePlace, string classRoles, string dormitory, string groupName, string nickname)
        => PutQueryAsync("/api/student/" + id, Me(), new
        {
            name, gender = gender ?? "", id_number = idNumber ?? "", phone = phone ?? "", student_number = studentNumber ?? "",
            native_place = nativePlace ?? "", class_roles = classRoles ?? "", dormitory = dormitory ?? "",
            group_name = groupName ?? "", nickname = nickname ?? ""
        });

    public static Task<JsonNode?> MoveStudentAsync(string studentId, string targetClassName)
        => PostQueryAsync("/api/student/move", new Dictionary<string, object>
        {
            ["student_id"] = studentId, ["target_class_name"] = targetClassName,
            ["teacher_id"] = Session.TeacherId, ["role"] = Session.Role
        });

    public static Task<JsonNode?> DeleteStudentAsync(string studentId)
        => DeleteAsync("/api/student", new Dictionary<string, object>
        {
            ["student_id"] = studentId, ["teacher_id"] = Session.TeacherId, ["role"] = Session.Role, ["soft"] = 1
        });

    // ---------------- 记录 ----------------
    public static async Task<string?> AddRecordByRuleAsync(string studentId, string? ruleId)
    {
        var j = await PostBodyAsync("/api/record", new { teacher_id = Session.TeacherId, student_id = studentId, rule_id = ruleId });
        return S(j, "record_id");
    }

    public static async Task<string?> AddRecordCustomAsync(string studentId, int score, string reason)
    {
        var j = await PostBodyAsync("/api/record", new { teacher_id = Session.TeacherId, student_id = studentId, score, reason });
        return S(j, "record_id");
    }

    public static async Task<List<string>> BatchAddByRuleAsync(List<string> studentIds, string? ruleId)
    {
        var j = await PostBodyAsync("/api/records/batch", new { teacher_id = Session.TeacherId, student_ids = studentIds, rule_id = ruleId });
        return ParseIds(j);
    }

    public static async Task<List<string>> BatchAddCustomAsync(List<string> studentIds, int score, string reason)
    {
        var j = await PostBodyAsync("/api/records/batch", new { teacher_id = Session.TeacherId, student_ids = studentIds, score, reason });
        return ParseIds(j);
    }

    private static List<string> ParseIds(JsonNode? j)
    {
        var ids = new List<string>();
        if (j is JsonObject o && o["record_ids"] is JsonArray arr)
            foreach (var n in arr) ids.Add(n?.ToString() ?? "");
        return ids;
    }

    public static Task<JsonNode?> DeleteRecordAsync(string recordId)
        => DeleteAsync("/api/record/" + recordId, new Dictionary<string, object> { ["teacher_id"] = Session.TeacherId });

    public static async Task<List<RecordItem>> GetRecentRecordsAsync(int days = 70, List<string>? classNames = null)
    {
        var qs = new List<string> { $"teacher_id={Session.TeacherId}", $"days={days}" };
        if (classNames != null && classNames.Count > 0)
            qs.AddRange(classNames.Select(c => "class_names=" + Uri.EscapeDataString(c)));
        var j = await GetAsync("/api/recent_records?" + string.Join("&", qs));
        var list = new List<RecordItem>();
        foreach (var o in Arr(j, "records").OfType<JsonObject>())
            list.Add(new RecordItem
            {
                Id = S(o, "record_id"), StudentId = S(o, "student_id"),
                StudentName = S(o, "student_name"), ClassName = S(o, "class_name"),
                TeacherName = S(o, "teacher_name"), Reason = S(o, "rule_name"), Score = I(o, "score"),
                CreatedAt = DateTime.TryParse(S(o, "timestamp"), out var dt) ? dt : DateTime.MinValue
            });
        return list.OrderByDescending(r => r.CreatedAt).ToList();
    }

    public static async Task<List<RecordItem>> GetStudentRecordsAsync(string studentId)
    {
        var j = await GetAsync("/api/student_records/" + Uri.EscapeDataString(studentId));
        var list = new List<RecordItem>();
        foreach (var o in Arr(j, "records").OfType<JsonObject>())
            list.Add(new RecordItem
            {
                Id = S(o, "record_id"), StudentId = studentId, TeacherId = I(o, "teacher_id"),
                TeacherName = S(o, "teacher_name"), Reason = S(o, "reason"), Score = I(o, "score"),
                CreatedAt = DateTime.TryParse(S(o, "timestamp"), out var dt) ? dt : DateTime.MinValue
            });
        return list.OrderByDescending(r => r.CreatedAt).ToList();
    }

    // ---------------- 规则 ----------------
    public static async Task<List<Models.Rule>> GetRulesAsync()
    {
        var j = await GetAsync("/api/rules");
        return Arr(j, "rules").OfType<JsonObject>().Select(o => new Models.Rule
        {
            Id = S(o, "id"), Name = S(o, "name"), Score = I(o, "score")
        }).ToList();
    }

    public static Task<JsonNode?> AddRuleAsync(string name, int score)
        => PostQueryAsync("/api/rules", Me(), new { name, score });

    public static Task<JsonNode?> UpdateRuleAsync(string id, string name, int score)
        => PutQueryAsync("/api/rules/" + id, Me(), new { name, score });

    public static Task<JsonNode?> DeleteRuleAsync(string id)
        => DeleteAsync("/api/rules/" + id, Me());

    // ---------------- 教师管理 ----------------
    public static async Task<List<Teacher>> GetTeachersAsync()
    {
        var j = await GetAsync("/api/teachers/all", Me());
        return Arr(j, "teachers").OfType<JsonObject>().Select(o => new Teacher
        {
            Id = I(o, "id"), Username = S(o, "username"), Role = S(o, "role")
        }).ToList();
    }

    public static async Task<List<int>> GetTeacherClassesAsync(int targetTeacherId)
    {
        var j = await GetAsync($"/api/teacher/{targetTeacherId}/classes", Me());
        var ids = new List<int>();
        if (j is JsonObject jo && jo["class_ids"] is JsonArray arr)
            foreach (var n in arr)
                if (int.TryParse(n?.ToString() ?? "", out var id) && id > 0) ids.Add(id);
        return ids;
    }

    public static Task<JsonNode?> SaveTeacherClassesAsync(int targetTeacherId, List<int> classIds)
        => PutQueryAsync($"/api/teacher/{targetTeacherId}/classes", Me(), new { class_ids = classIds });

    public static Task<JsonNode?> CreateTeacherAsync(string username, string password, string role, List<int> classIds)
        => PostQueryAsync("/api/teacher", Me(),
            new { username, password, role, class_ids = classIds });

    // ---------------- 个人资料 ----------------
    public static async Task<Teacher> GetProfileAsync()
    {
        var j = await GetAsync("/api/teacher/profile", Me());
        return new Teacher
        {
            Id = Session.TeacherId, Username = S(j, "username"),
            Phone = S(j, "phone"), Email = S(j, "email"), Role = S(j, "role")
        };
    }

    public static Task<JsonNode?> UpdateProfileAsync(string phone, string email)
        => PutQueryAsync("/api/teacher/profile", Me(), new { phone, email });

    public static Task<JsonNode?> ChangePasswordAsync(string oldPwd, string newPwd)
        => PutQueryAsync("/api/teacher/password", Me(), new { old_password = oldPwd, new_password = newPwd });

    // ---------------- 导出数据 ----------------
    public static async Task<(List<(string id, string name)>, List<string>, Dictionary<string, string>)> ExportLogAsync(
        string className, string startDate, string endDate)
    {
        var j = await GetAsync("/api/export/log", new Dictionary<string, object>
        {
            ["class_name"] = className, ["start_date"] = startDate, ["end_date"] = endDate,
            ["teacher_id"] = Session.TeacherId
        });

        var students = Arr(j, "students").OfType<JsonObject>().Select(n => (S(n, "id"), S(n, "name"))).ToList();
        var dates = Arr(j, "dates").Select(n => NodeToStr(n)).ToList();

        var data = new Dictionary<string, string>();
        if (j is JsonObject jo && jo["data"] is JsonObject d)
            foreach (var kv in d) data[kv.Key] = NodeToStr(kv.Value);

        return (students, dates, data);
    }

    private static string NodeToStr(JsonNode? node)
    {
        if (node is JsonArray a) return string.Join("、", a.Select(e => NodeToStr(e)).Where(s => !string.IsNullOrEmpty(s)));
        return node is JsonValue v ? (v.TryGetValue<string>(out var s) ? s! : v.ToString() ?? "") : (node?.ToString() ?? "");
    }

    public static async Task<List<(string name, int plus, int minus, int total)>> ExportScoresAsync(
        string className, string startDate, string endDate)
    {
        var j = await GetAsync("/api/export/scores", new Dictionary<string, object>
        {
            ["class_name"] = className, ["start_date"] = startDate, ["end_date"] = endDate,
            ["teacher_id"] = Session.TeacherId
        });
        var list = new List<(string, int, int, int)>();
        foreach (var o in Arr(j, "summary").OfType<JsonObject>())
            list.Add((S(o, "name"), I(o, "plus"), I(o, "minus"), I(o, "total")));
        return list;
    }

    // ---------------- 二维码登录 ----------------
    public static async Task<string?> GetQrTokenAsync()
    {
        var j = await GetAsync("/api/qrcode/login");
        return S(j, "token");
    }

    public static string GetQrLoginUrl(string token) => $"{BaseUrl}/static/mobile_login.html?token={token}";

    public static Task<JsonNode?> GetQrStatusAsync(string token)
        => GetAsync("/api/qrcode/status", new Dictionary<string, object> { ["token"] = token });

    // ---------------- 家长查询 ----------------
    public static string GetParentQueryUrl() => $"{BaseUrl}/static/parent_query.html";
}
