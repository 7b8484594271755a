/*
 * Calls a remote JSON-over-HTTP API for classes, students, score records, honors, rules, teacher
 * accounts, exports and QR login, and turns the replies into model objects or tuples. Every call
 * goes through one of the GetAsync, PostBodyAsync, PostQueryAsync, PutQueryAsync or DeleteAsync
 * helpers into SendAsync, which uses a single shared HttpClient and turns transport failures and
 * non-success statuses into ApiException. Replies are read leniently with S, I, D and Arr, which
 * give empty text, zero or an empty array instead of throwing when a key is missing. Identity
 * travels two ways: SetAuthToken puts a token header on the shared client, and most calls also add
 * teacher_id and role from Session to the query string through Me().
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClassMasterWPF.Helpers;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Services;

/// <summary>班级小助手 API 服务（HTTP JSON）。</summary>
public static partial class ApiService
{
    /// <summary>
    /// The header name is removed and re-added on the shared client's default headers, so once set
    /// it rides on every later request from any caller.
    /// </summary>
    private const string AuthHeader = "X-Auth-Token";
    public const int MaxCustomScore = 5;

    public static string BaseUrl = "http://classmaster.example";

    /// <summary>
    /// The client is static and shared, so a header change in SetAuthToken affects all later
    /// requests. A 30-second timeout surfaces as an exception from SendAsync and is converted
    /// there.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static void SetAuthToken(string token)
    {
        // Null becomes an empty string so the Length check below cannot throw, and Session never
        // holds null.
        Session.Token = token ?? "";
        // The header is removed first because Add would append a second value to an existing
        // header. An empty token therefore leaves no header at all.
        Http.DefaultRequestHeaders.Remove(AuthHeader);
        if (Session.Token.Length > 0)
            Http.DefaultRequestHeaders.Add(AuthHeader, Session.Token);
    }

    #region JSON 帮助

    /// <summary>
    /// Gives the value's text form: a JSON string comes back without quotes, and a nested object or
    /// array as JSON text. A missing key, a JSON null or a non-object node all give "".
    /// </summary>
    public static string S(JsonNode node, string key)
    {
        if (node is JsonObject o && o.ContainsKey(key) && o[key] != null)
            return o[key]!.ToString();
        return "";
    }

    public static int I(JsonNode node, string key)
    {
        // The exact integer parse is tried first, so "7" stays 7. Otherwise the text goes through
        // D and Math.Round, which rounds halves to even: "3.6" gives 4 and "2.5" gives 2. Missing
        // or non-numeric values end as 0.
        if (int.TryParse(S(node, key), out var v)) return v;
        return (int)Math.Round(D(node, key));
    }

    public static double D(JsonNode node, string key)
    {
        // Anything double.TryParse rejects, including booleans and missing keys, becomes 0.
        return double.TryParse(S(node, key), out var v) ? v : 0d;
    }

    /// <summary>
    /// Looks for an array in this order: the node itself, the named property, then the first
    /// array-valued property in the object. For example, with key "records", the object
    /// {"total":3,"items":[…]} yields the "items" array.
    /// </summary>
    public static JsonArray Arr(JsonNode node, string? key = null)
    {
        if (node is JsonArray a) return a;
        if (node is JsonObject o)
        {
            if (key != null && o[key] is JsonArray arr) return arr;
            foreach (var kv in o)
                if (kv.Value is JsonArray a2) return a2;
        }
        // A fresh empty array is returned when nothing matches, so callers can enumerate the
        // result without null checks.
        return new JsonArray();
    }

    private static string Qs(Dictionary<string, object?>? p)
    {
        // A null dictionary means no query string at all. An empty dictionary, or one whose values
        // are all null, still yields a lone "?".
        if (p == null) return "";
        // Null values are dropped and values are escaped with EscapeDataString, but keys are used
        // as written. For example, {teacher_id=5, role="admin"} gives "?teacher_id=5&role=admin".
        var parts = p.Where(kv => kv.Value != null).Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value!.ToString()!)}");
        return "?" + string.Join("&", parts);
    }

    /// <summary>
    /// A null body is serialized as {}, so every POST and PUT sends a JSON object. The anonymous
    /// types built by callers keep their snake_case property names in the JSON.
    /// </summary>
    private static StringContent JsonBody(object? body) =>
        new(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json");

    #endregion

    #region HTTP 底层

    /// <summary>
    /// Sends one request and returns the parsed JSON. It throws ApiException on a transport failure
    /// or a non-success status, with the message taken from the body when possible.
    /// </summary>
    private static async Task<JsonNode> SendAsync(HttpRequestMessage req)
    {
        HttpResponseMessage resp;
        // Any exception from the send, including a timeout, is rethrown as ApiException carrying
        // only the original message text.
        try { resp = await Http.SendAsync(req); }
        catch (Exception ex) { throw new ApiException($"网络连接失败，请检查网络设置：{ex.Message}"); }

        // The body is read before the status is checked so that error responses can supply their
        // own message.
        var body = await resp.Content.ReadAsStringAsync();
        JsonNode data;
        // A body that is not valid JSON, such as an HTML error page or an empty body, is wrapped
        // as {"message": body}. Its text then becomes the error message below.
        try { data = JsonNode.Parse(body)!; }
        catch { data = new JsonObject { ["message"] = body }; }

        if (!resp.IsSuccessStatusCode)
        {
            // The error message is chosen in order: "message", then "detail", then a generic text
            // with the status code.
            var msg = S(data, "message");
            if (msg.Length == 0)
            {
                // detail 为数组时给出通用提示
                var detail = S(data, "detail");
                // A "detail" that is a JSON array renders as text starting with "[". It is
                // replaced by a generic parameter error with the status code, such as 422, rather
                // than showing raw JSON.
                msg = detail.StartsWith("[") ? $"请求参数有误（{(int)resp.StatusCode}）" : detail;
            }
            // This is the last fallback, used when both fields are empty, for example a bare 500
            // with no body.
            if (msg.Length == 0) msg = $"请求失败（{(int)resp.StatusCode}）";
            throw new ApiException(msg);
        }
        return data;
    }

    /// <summary>
    /// The path is appended verbatim, so callers must escape any path segment themselves. Several
    /// methods below do this with Uri.EscapeDataString.
    /// </summary>
    public static Task<JsonNode> GetAsync(string path, Dictionary<string, object?>? qs = null) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Get, BaseUrl + path + Qs(qs)));

    /// <summary>
    /// No query string is added, so identity for these calls goes only in the body or the auth
    /// header.
    /// </summary>
    public static Task<JsonNode> PostBodyAsync(string path, object? body) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, BaseUrl + path) { Content = JsonBody(body) });

    /// <summary>
    /// Sends a query string and a JSON body together; with a null body the server still receives
    /// {}.
    /// </summary>
    public static Task<JsonNode> PostQueryAsync(string path, Dictionary<string, object?> qs, object? body = null) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, BaseUrl + path + Qs(qs)) { Content = JsonBody(body) });

    public static Task<JsonNode> PutQueryAsync(string path, Dictionary<string, object?> qs, object? body = null) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Put, BaseUrl + path + Qs(qs)) { Content = JsonBody(body) });

    /// <summary>
    /// DELETE carries no body, so all parameters must go in the query string.
    /// </summary>
    public static Task<JsonNode> DeleteAsync(string path, Dictionary<string, object?>? qs = null) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Delete, BaseUrl + path + Qs(qs)));

    #endregion

    #region 低层请求封装

    /// <summary>
    /// A new dictionary is built on every call, so callers may add keys without affecting others.
    /// Session values are read at call time, not cached.
    /// </summary>
    private static Dictionary<string, object?> Me() =>
        new() { ["teacher_id"] = Session.TeacherId, ["role"] = Session.Role };

    #endregion

    #region 登录与会话

    /// <summary>
    /// Logs in and returns the server's identity. This method does not call SetAuthToken, so
    /// installing the returned token is left to the caller.
    /// </summary>
    public static async Task<(int teacherId, string username, string role, string token)> LoginAsync(string username, string password)
    {
        var data = await PostBodyAsync("/api/login", new { username, password });
        var id = I(data, "teacher_id");
        var name = S(data, "username");
        var role = S(data, "role");
        // An empty username falls back to the one typed, and an empty role falls back to
        // "teacher". A missing teacher_id gives 0 and a missing token gives "".
        return (id, string.IsNullOrEmpty(name) ? username : name,
                string.IsNullOrEmpty(role) ? "teacher" : role, S(data, "token"));
    }

    public static Task<JsonNode> RegisterAsync(string username, string password) =>
        PostBodyAsync("/api/register", new { username, password });

    #endregion

    #region 班级

    /// <summary>
    /// Entries that are not objects are skipped by OfType. A class with a missing id gets 0.
    /// </summary>
    public static async Task<List<ClassInfo>> GetClassesAsync()
    {
        var data = await GetAsync("/api/classes", Me());
        var list = new List<ClassInfo>();
        foreach (var c in Arr(data, "classes").OfType<JsonObject>())
            list.Add(new ClassInfo { Id = I(c, "id"), ClassName = S(c, "name") });
        // The ordering comes from ClassOrder.Compare on class names, not from the server's order.
        list.Sort((a, b) => ClassOrder.Compare(a.ClassName, b.ClassName));
        return list;
    }

    /// <summary>
    /// Any failure, network and ApiException included, is swallowed and returns (null, 0). Null is
    /// returned when display_class_ids is not an array, while an empty array gives an empty list.
    /// </summary>
    public static async Task<(List<int>? classIds, int preferredClassId)> GetPreferencesAsync()
    {
        try
        {
            var data = await GetAsync("/api/teacher/preferences", Me());
            if (data?["display_class_ids"] is not JsonArray arr) return (null, 0);
            // Unparsable and non-positive ids are dropped. For example, ["3","x",0,7] gives [3,
            // 7].
            var ids = arr.Select(n => int.TryParse(n?.ToString() ?? "", out var v) ? v : 0).Where(i => i > 0).ToList();
            // The preferred class is 0 when the key is absent or not an integer.
            var pid = int.TryParse(data?["preferred_class_id"]?.ToString(), out var p) ? p : 0;
            return (ids, pid);
        }
        catch { return (null, 0); }
    }

    public static Task<JsonNode> SavePreferencesAsync(List<int> classIds, int preferredClassId) =>
        PostQueryAsync("/api/teacher/preferences", Me(), new { display_class_ids = classIds, preferred_class_id = preferredClassId });

    #endregion

    #region 学生

    /// <summary>
    /// The class name is escaped as a path segment. Only teacher_id is sent here, without role.
    /// </summary>
    public static async Task<List<Student>> GetStudentsAsync(string className)
    {
        var data = await GetAsync($"/api/students/{Uri.EscapeDataString(className)}", new() { ["teacher_id"] = Session.TeacherId });
        var list = new List<Student>();
        foreach (var n in Arr(data, "students").OfType<JsonObject>())
        {
            // Every text field falls back to "" when missing, and an empty status becomes
            // "normal". Honor counts go through I, so fractional values are rounded.
            var st = new Student
            {
                Id = S(n, "id"), Name = S(n, "name"), ClassName = className,
                Gender = S(n, "gender"), IdNumber = S(n, "id_number"), Phone = S(n, "phone"),
                StudentNumber = S(n, "student_number"), NativePlace = S(n, "native_place"),
                PoliticalStatus = S(n, "political_status"), Ethnicity = S(n, "ethnicity"),
                SourcePlace = S(n, "source_place"), Religion = S(n, "religion"),
                RuralHousehold = S(n, "rural_household"), OnlyChild = S(n, "only_child"),
                ClassRoles = S(n, "class_roles"), Dormitory = S(n, "dormitory"),
                GroupName = S(n, "group_name"), Nickname = S(n, "nickname"),
                Status = S(n, "status") == "" ? "normal" : S(n, "status"),
                StatusUntil = S(n, "status_until"),
                HonorScore = I(n, "honor_score"),
                HonorSun = I(n, "honor_sun"), HonorMoon = I(n, "honor_moon"), HonorStar = I(n, "honor_star"),
            };
            // Embedded records are optional. Each one copies the student's id and name and the
            // class name from the parent, since the record JSON is not read for them.
            if (n["records"] is JsonArray records)
            {
                foreach (var r in records.OfType<JsonObject>())
                {
                    st.Records.Add(new RecordItem
                    {
                        Id = S(r, "id"), StudentId = st.Id, StudentName = st.Name, ClassName = className,
                        TeacherName = S(r, "teacher_name"), Reason = S(r, "reason"), Score = I(r, "score"),
                        RuleId = S(r, "rule_id"),
                        CreatedAt = DateTime.TryParse(S(r, "timestamp"), out var ts) ? ts : DateTime.MinValue,
                    });
                }
            }
            list.Add(st);
        }
        return list;
    }

    /// <summary>
    /// The id is placed in the path without escaping. Every optional text field other than name is
    /// sent as "" when null, so the body always has the full set of keys.
    /// </summary>
    public static Task<JsonNode> UpdateStudentAsync(string id, string name, string gender, string idNumber,
        string phone, string studentNumber, string nativePlace, string classRoles, string dormitory,
        string groupName, string nickname, string politicalStatus = "", string ethnicity = "",
        string sourcePlace = "", string religion = "", string ruralHousehold = "", string onlyChild = "") =>
        PutQueryAsync($"/api/student/{id}", Me(), new
        {
            name, gender = gender ?? "", id_number = idNumber ?? "", phone = phone ?? "",
            student_number = studentNumber ?? "", native_place = nativePlace ?? "",
            class_roles = classRoles ?? "", dormitory = dormitory ?? "",
            group_name = groupName ?? "", nickname = nickname ?? "",
            political_status = politicalStatus ?? "", ethnicity = ethnicity ?? "",
            source_place = sourcePlace ?? "", religion = religion ?? "",
            rural_household = ruralHousehold ?? "", only_child = onlyChild ?? "",
        });

    /// <summary>
    /// All fields travel in the query string, and the body is the default {}. Because every value
    /// is coalesced to "", empty fields are still sent as "key=" rather than dropped by Qs.
    /// </summary>
    public static Task<JsonNode> AddStudentAsync(string className, string studentName, string gender,
        string studentNumber = "", string idNumber = "", string nativePlace = "", string phone = "",
        string classRoles = "", string dormitory = "", string groupName = "", string nickname = "",
        // 信息补录（增补）
        string politicalStatus = "", string ethnicity = "", string sourcePlace = "", string religion = "",
        string ruralHousehold = "", string onlyChild = "") =>
        PostQueryAsync("/api/student", new()
        {
            ["class_name"] = className, ["student_name"] = studentName,
            ["gender"] = string.IsNullOrEmpty(gender) ? "男" : gender,
            ["student_number"] = studentNumber ?? "", ["id_number"] = idNumber ?? "",
            ["native_place"] = nativePlace ?? "",
            ["political_status"] = politicalStatus ?? "", ["ethnicity"] = ethnicity ?? "",
            ["source_place"] = sourcePlace ?? "", ["religion"] = religion ?? "",
            ["rural_household"] = ruralHousehold ?? "", ["only_child"] = onlyChild ?? "",
            ["phone"] = phone ?? "",
            ["class_roles"] = classRoles ?? "", ["dormitory"] = dormitory ?? "",
            ["group_name"] = groupName ?? "", ["nickname"] = nickname ?? "",
            ["teacher_id"] = Session.TeacherId, ["role"] = Session.Role,
        });

    public static Task<JsonNode> MoveStudentAsync(string studentId, string targetClassName) =>
        PostQueryAsync("/api/student/move", new()
        {
            ["student_id"] = studentId, ["target_class_name"] = targetClassName,
            ["teacher_id"] = Session.TeacherId, ["role"] = Session.Role,
        });

    /// <summary>
    /// The status and its duration in hours (default 2) are sent as query values, and how long the
    /// status lasts is left to the server.
    /// </summary>
    public static Task<JsonNode> SetStudentStatusAsync(string studentId, string status, int hours = 2) =>
        PostQueryAsync("/api/student/status", new()
        {
            ["student_id"] = studentId, ["status"] = status, ["hours"] = hours,
            ["teacher_id"] = Session.TeacherId, ["role"] = Session.Role,
        });

    /// <summary>
    /// The soft flag of 1 travels in the query string next to the identity keys.
    /// </summary>
    public static Task<JsonNode> DeleteStudentAsync(string studentId) =>
        DeleteAsync("/api/student", new()
        {
            ["student_id"] = studentId, ["teacher_id"] = Session.TeacherId,
            ["role"] = Session.Role, ["soft"] = 1,           // 软删
        });

    #endregion

    #region 荣誉

    /// <summary>
    /// Builds the honor options. Levels and grades are lists of key, label and weight, and the
    /// matrix maps level key to grade key to an integer.
    /// </summary>
    public static async Task<HonorMeta> GetHonorsMetaAsync()
    {
        var data = await GetAsync("/api/honors/meta", Me());
        var meta = new HonorMeta();
        foreach (var l in Arr(data, "levels").OfType<JsonObject>())
            meta.Levels.Add(new HonorOption { Key = S(l, "key"), Label = S(l, "label"), Weight = I(l, "weight") });
        foreach (var g in Arr(data, "grades").OfType<JsonObject>())
            meta.Grades.Add(new HonorOption { Key = S(g, "key"), Label = S(g, "label"), Weight = I(g, "weight") });
        if (data["matrix"] is JsonObject mx)
        {
            foreach (var lv in mx)
            {
                var inner = new Dictionary<string, int>();
                // A level whose value is not an object still gets an empty inner dictionary, and
                // values that will not parse as integers become 0.
                if (lv.Value is JsonObject o)
                    foreach (var kv in o)
                        inner[kv.Key] = int.TryParse(kv.Value?.ToString(), out var v) ? v : 0;
                meta.Matrix[lv.Key] = inner;
            }
        }
        return meta;
    }

    /// <summary>
    /// Accepts any node; a node that is not an object gives a Honor whose fields are all empty or
    /// zero.
    /// </summary>
    private static Honor ParseHonor(JsonNode n) => new()
    {
        Id = S(n, "id"), StudentId = S(n, "student_id"), Title = S(n, "title"),
        Level = S(n, "level"), Grade = S(n, "grade"),
        LevelLabel = S(n, "level_label"), GradeLabel = S(n, "grade_label"),
        Score = I(n, "score"), AwardedDate = S(n, "awarded_date"),
        Issuer = S(n, "issuer"), CertNo = S(n, "cert_no"), Note = S(n, "note"),
        ImageEntry = S(n, "image_entry"), ImageCert = S(n, "image_cert"), ImageHold = S(n, "image_hold"),
    };

    public static async Task<(List<Honor> honors, int total, int sun, int moon, int star)> GetStudentHonorsAsync(string studentId)
    {
        var data = await GetAsync($"/api/student/{Uri.EscapeDataString(studentId)}/honors", Me());
        var list = new List<Honor>();
        foreach (var h in Arr(data, "honors").OfType<JsonObject>())
            list.Add(ParseHonor(h));
        // The totals and the sun, moon and star counts are read from the top level of the reply,
        // not summed from the list.
        return (list, I(data, "total_score"), I(data, "sun"), I(data, "moon"), I(data, "star"));
    }

    /// <summary>
    /// Creation sends student_id, while updates pass false so student_id is sent as JSON null. Null
    /// text fields become "".
    /// </summary>
    private static object HonorBody(Honor h, bool includeStudent) => new
    {
        student_id = includeStudent ? h.StudentId : null,
        title = h.Title ?? "", level = h.Level ?? "", grade = h.Grade ?? "",
        awarded_date = h.AwardedDate ?? "", issuer = h.Issuer ?? "",
        cert_no = h.CertNo ?? "", note = h.Note ?? "",
        image_entry = h.ImageEntry ?? "", image_cert = h.ImageCert ?? "", image_hold = h.ImageHold ?? "",
    };

    public static async Task<Honor> CreateHonorAsync(Honor h)
    {
        var data = await PostBodyAsync("/api/honors", HonorBody(h, true));
        // The created honor is read from the "honor" property when present, otherwise from the
        // reply itself.
        return ParseHonor(data["honor"] ?? data);
    }

    public static async Task<Honor> UpdateHonorAsync(Honor h)
    {
        var data = await PutQueryAsync($"/api/honors/{Uri.EscapeDataString(h.Id)}", Me(), HonorBody(h, false));
        return ParseHonor(data["honor"] ?? data);
    }

    public static Task<JsonNode> DeleteHonorAsync(string honorId) =>
        DeleteAsync($"/api/honors/{Uri.EscapeDataString(honorId)}", Me());

    /// <summary>
    /// The query is built by hand because class_names repeats once per class. A dictionary passed
    /// to Qs could hold that key only once.
    /// </summary>
    public static async Task<List<HonorExportRow>> GetHonorsSummaryAsync(List<string>? classNames)
    {
        var qs = new List<string> { $"teacher_id={Session.TeacherId}" };
        if (classNames is { Count: > 0 })
            qs.AddRange(classNames.Select(c => "class_names=" + Uri.EscapeDataString(c)));
        // GetAsync is given no dictionary, so Qs adds nothing and the hand-built "?" stays the
        // only one.
        var data = await GetAsync("/api/honors/summary?" + string.Join("&", qs));
        var list = new List<HonorExportRow>();
        foreach (var n in Arr(data, "honors").OfType<JsonObject>())
        {
            list.Add(new HonorExportRow
            {
                Honor = ParseHonor(n), StudentName = S(n, "student_name"),
                StudentNumber = S(n, "student_number"), ClassName = S(n, "class_name")
            });
        }
        return list;
    }

    #endregion

    #region 班干部 / 记录

    /// <summary>
    /// Uses the same endpoint as UpdateStudentAsync but sends only class_roles in the body. The id
    /// is not escaped.
    /// </summary>
    public static Task<JsonNode> UpdateStudentDutyAsync(string studentId, string classRoles) =>
        PutQueryAsync($"/api/student/{studentId}", Me(), new { class_roles = classRoles ?? "" });

    public static async Task<string> AddRecordByRuleAsync(string studentId, string ruleId)
    {
        // The teacher id goes in the JSON body here rather than the query, and the returned
        // record_id is "" if the reply lacks it.
        var data = await PostBodyAsync("/api/record", new { teacher_id = Session.TeacherId, student_id = studentId, rule_id = ruleId });
        return S(data, "record_id");
    }

    public static async Task<string> AddRecordCustomAsync(string studentId, int score, string reason)
    {
        var data = await PostBodyAsync("/api/record", new { teacher_id = Session.TeacherId, student_id = studentId, custom_score = score, custom_reason = reason });
        return S(data, "record_id");
    }

    /// <summary>去重学生 ID（保持顺序，忽略空值）。</summary>
    private static List<string> DedupIds(List<string>? studentIds)
    {
        // Keeps first occurrences in order and drops null or empty ids. Matching is
        // case-sensitive, so ["a","","b","a"] gives ["a","b"].
        var seen = new HashSet<string>();
        var list = new List<string>();
        foreach (var id in studentIds ?? new List<string>())
            if (!string.IsNullOrEmpty(id) && seen.Add(id)) list.Add(id);
        return list;
    }

    public static async Task<List<string>> BatchAddByRuleAsync(List<string> studentIds, string ruleId)
    {
        // Duplicates are removed before sending, so repeated selections send each student only
        // once.
        var data = await PostBodyAsync("/api/records/batch", new { teacher_id = Session.TeacherId, student_ids = DedupIds(studentIds), rule_id = ruleId });
        return ParseIds(data);
    }

    public static async Task<List<string>> BatchAddCustomAsync(List<string> studentIds, int score, string reason)
    {
        var data = await PostBodyAsync("/api/records/batch", new { teacher_id = Session.TeacherId, student_ids = DedupIds(studentIds), custom_score = score, custom_reason = reason });
        return ParseIds(data);
    }

    private static List<string> ParseIds(JsonNode j)
    {
        var list = new List<string>();
        // A missing or non-array record_ids gives an empty list, and JSON null entries become "".
        if (j is JsonObject o && o["record_ids"] is JsonArray a)
            foreach (var n in a) list.Add(n?.ToString() ?? "");
        return list;
    }

    /// <summary>
    /// Only teacher_id is sent, without role, and the record id goes into the path unescaped.
    /// </summary>
    public static Task<JsonNode> DeleteRecordAsync(string recordId) =>
        DeleteAsync($"/api/record/{recordId}", new() { ["teacher_id"] = Session.TeacherId });

    public static async Task<JsonNode> UpdateRecordAsync(string recordId, string? ruleId, int? customScore, string? customReason)
    {
        // A non-null ruleId wins, even an empty one. Otherwise the custom branch sends score 0 and
        // reason "" when its values are null.
        object body = ruleId != null ? new { rule_id = ruleId } : new { custom_score = customScore ?? 0, custom_reason = customReason ?? "" };
        return await PutQueryAsync($"/api/record/{recordId}", Me(), body);
    }

    /// <summary>按筛选取回的一页记录。</summary>
    public class RecordPage
    {
        /// <summary>服务端是否已按筛选返回（否则由客户端筛全量）。</summary>
        public bool ServerFiltered { get; set; }
        public List<RecordItem> Records { get; set; } = new();
        /// <summary>
        /// -1 means the reply carried no "total" key; 0 is a real count.
        /// </summary>
        public int Total { get; set; } = -1;
    }

    /// <summary>按筛选取近期记录（含汇总总数）。filter：all（默认）/ deduction / atleast2 / atleast3 / custom。</summary>
    public static async Task<RecordPage> GetRecentRecordsPageAsync(int days = 70, List<string>? classNames = null,
                                                                   RecordFilterKind filter = RecordFilterKind.All)
    {
        // The filter key and day window are always sent, and with All the filter key is "all".
        var qs = new List<string> { $"teacher_id={Session.TeacherId}", $"days={days}", $"record_filter={FilterKey(filter)}" };
        if (classNames is { Count: > 0 })
            qs.AddRange(classNames.Select(c => "class_names=" + Uri.EscapeDataString(c)));
        var data = await GetAsync("/api/recent_records?" + string.Join("&", qs));
        // ServerFiltered depends only on whether a "filter" key exists, not on its value. Total is
        // read only when "total" exists, so a missing total stays -1.
        var page = new RecordPage { Total = (data is JsonObject dj && dj.ContainsKey("total")) ? I(data, "total") : -1,
                                     ServerFiltered = data is JsonObject dj2 && dj2.ContainsKey("filter") };
        foreach (var r in Arr(data, "records").OfType<JsonObject>())
        {
            page.Records.Add(new RecordItem
            {
                Id = S(r, "record_id"), StudentId = S(r, "student_id"), StudentName = S(r, "student_name"), ClassName = S(r, "class_name"),
                TeacherName = S(r, "teacher_name"), Reason = S(r, "rule_name"), Score = I(r, "score"),
                RuleId = S(r, "rule_id"),
                HasRuleIdField = r.ContainsKey("rule_id"),
                CreatedAt = DateTime.TryParse(S(r, "timestamp"), out var ts) ? ts : DateTime.MinValue,
            });
        }
        return page;
    }

    /// <summary>RecordFilterKind 转 API query 参数。</summary>
    public static string FilterKey(RecordFilterKind kind) => kind switch
    {
        RecordFilterKind.Deduction => "deduction",
        RecordFilterKind.AtLeast2 => "atleast2",
        RecordFilterKind.AtLeast3 => "atleast3",
        RecordFilterKind.Custom => "custom",
        _ => "all",
    };

    /// <summary>取近期全部记录（不筛选）。</summary>
    public static async Task<List<RecordItem>> GetRecentRecordsAsync(int days = 70, List<string>? classNames = null) =>
        (await GetRecentRecordsPageAsync(days, classNames, RecordFilterKind.All)).Records;

    /// <summary>
    /// No query parameters are sent; the student id is escaped into the path.
    /// </summary>
    public static async Task<List<RecordItem>> GetStudentRecordsAsync(string studentId)
    {
        var data = await GetAsync($"/api/student_records/{Uri.EscapeDataString(studentId)}");
        var list = new List<RecordItem>();
        foreach (var r in Arr(data, "records").OfType<JsonObject>())
        {
            list.Add(new RecordItem
            {
                Id = S(r, "record_id"), StudentId = studentId, TeacherId = I(r, "teacher_id"),
                TeacherName = S(r, "teacher_name"), Reason = S(r, "reason"), Score = I(r, "score"),
                RuleId = S(r, "rule_id"),
                HasRuleIdField = r.ContainsKey("rule_id"),
                CreatedAt = DateTime.TryParse(S(r, "timestamp"), out var ts) ? ts : DateTime.MinValue,
            });
        }
        // Newest first; records with unparsable timestamps (MinValue) end up last, and equal
        // timestamps keep their server order.
        return list.OrderByDescending(r => r.CreatedAt).ToList();
    }

    #endregion

    #region 规则

    public static async Task<List<Rule>> GetRulesAsync()
    {
        // No identity is added to the query for rules, unlike the add, update and delete calls
        // below.
        var data = await GetAsync("/api/rules");
        var list = new List<Rule>();
        foreach (var n in Arr(data, "rules").OfType<JsonObject>())
            list.Add(new Rule { Id = S(n, "id"), Name = S(n, "name"), Score = I(n, "score") });
        return list;
    }

    public static Task<JsonNode> AddRuleAsync(string name, int score) =>
        PostQueryAsync($"/api/rules", Me(), new { name, score });

    /// <summary>
    /// The rule id is interpolated into the path unescaped.
    /// </summary>
    public static Task<JsonNode> UpdateRuleAsync(string id, string name, int score) =>
        PutQueryAsync($"/api/rules/{id}", Me(), new { name, score });

    public static Task<JsonNode> DeleteRuleAsync(string id) =>
        DeleteAsync($"/api/rules/{id}", Me());

    #endregion

    #region 账号管理（管理员）

    public static async Task<List<Teacher>> GetTeachersAsync()
    {
        var data = await GetAsync("/api/teachers/all", Me());
        var list = new List<Teacher>();
        // A missing last login or last active time is shown as "—" instead of an empty cell.
        foreach (var n in Arr(data, "teachers").OfType<JsonObject>())
            list.Add(new Teacher
            {
                Id = I(n, "id"), Username = S(n, "username"), Role = S(n, "role"),
                LastLogin = string.IsNullOrEmpty(S(n, "last_login")) ? "—" : S(n, "last_login"),
                LastActive = string.IsNullOrEmpty(S(n, "last_active")) ? "—" : S(n, "last_active"),
            });
        return list;
    }

    public static async Task<(string teacherName, List<TeacherActivity> records)> GetTeacherActivityAsync(int targetTeacherId, int limit = 100)
    {
        // The target teacher is in the path, the caller's identity in the query, and limit caps
        // the rows at 100 by default.
        var data = await GetAsync($"/api/teacher/{targetTeacherId}/activity",
            new() { ["teacher_id"] = Session.TeacherId, ["role"] = Session.Role, ["limit"] = limit });
        var list = new List<TeacherActivity>();
        foreach (var n in Arr(data, "records").OfType<JsonObject>())
            list.Add(new TeacherActivity
            {
                RecordId = S(n, "record_id"), Time = S(n, "timestamp"),
                ClassName = S(n, "class_name"), StudentName = S(n, "student_name"), StudentNumber = S(n, "student_number"),
                Score = I(n, "score"), Reason = S(n, "reason"), Source = S(n, "source"),
                StudentDeleted = n["student_deleted"] is JsonValue v && bool.TryParse(v.ToString(), out var b) && b,
            });
        return (S(data, "teacher_name"), list);
    }

    public static async Task<List<int>> GetTeacherClassesAsync(int targetTeacherId)
    {
        var data = await GetAsync($"/api/teacher/{targetTeacherId}/classes", Me());
        var list = new List<int>();
        // Only positive integer ids are kept; a missing array yields an empty list.
        if (data is JsonObject o && o["class_ids"] is JsonArray arr)
            foreach (var n in arr)
                if (int.TryParse(n?.ToString() ?? "", out var v) && v > 0) list.Add(v);
        return list;
    }

    public static Task<JsonNode> SaveTeacherClassesAsync(int targetTeacherId, List<int> classIds) =>
        PutQueryAsync($"/api/teacher/{targetTeacherId}/classes", Me(), new { class_ids = classIds });

    public static Task<JsonNode> CreateTeacherAsync(string username, string password, string role, List<int> classIds) =>
        PostQueryAsync("/api/teacher", Me(), new { username, password, role, class_ids = classIds });

    #endregion

    #region 个人中心

    public static async Task<Teacher> GetProfileAsync()
    {
        var data = await GetAsync("/api/teacher/profile", Me());
        // The id comes from Session, not from the reply, so the profile always carries the
        // logged-in teacher's id.
        return new Teacher { Id = Session.TeacherId, Username = S(data, "username"), Phone = S(data, "phone"), Email = S(data, "email"), Role = S(data, "role") };
    }

    public static Task<JsonNode> UpdateProfileAsync(string phone, string email) =>
        PutQueryAsync("/api/teacher/profile", Me(), new { phone, email });

    public static Task<JsonNode> ChangePasswordAsync(string oldPwd, string newPwd) =>
        PutQueryAsync("/api/teacher/password", Me(), new { old_password = oldPwd, new_password = newPwd });

    #endregion

    #region 导出

    public static async Task<(List<(string id, string name)> students, List<string> dates, Dictionary<string, string> data)> ExportLogAsync(string className, string startDate, string endDate)
    {
        var data = await GetAsync("/api/export/log",
            new() { ["class_name"] = className, ["start_date"] = startDate, ["end_date"] = endDate, ["teacher_id"] = Session.TeacherId });
        var students = Arr(data, "students").OfType<JsonObject>()
            .Select(n => (S(n, "id"), S(n, "name"))).ToList();
        // Each date entry is turned into text through NodeToStr, so dates are kept as strings and
        // never parsed.
        var dates = Arr(data, "dates").Select(n => NodeToStr(n)).ToList();
        var grid = new Dictionary<string, string>();
        // The grid keeps the server's keys as they are, and each cell value is flattened to text.
        if (data is JsonObject root && root["data"] is JsonObject g)
            foreach (var kv in g)
                grid[kv.Key] = NodeToStr(kv.Value);
        return (students, dates, grid);
    }

    /// <summary>把记录单元格（字符串或聚合数组）转字符串。</summary>
    private static string NodeToStr(JsonNode? node)
    {
        if (node == null) return "";
        // Arrays are flattened recursively and empty parts dropped. For example, ["a", null, "b"]
        // gives "a、b".
        if (node is JsonArray a)
            // 同日多条用顿号连接
            return string.Join("、", a.Select(e => NodeToStr(e)).Where(s => !string.IsNullOrEmpty(s)));
        if (node is JsonValue v)
        {
            // GetValue<string> throws for numbers and booleans, so those fall back to ToString,
            // and 3 becomes "3".
            try { return v.GetValue<string>(); }
            catch { return v.ToString(); }
        }
        // Objects fall through to their JSON text.
        return node.ToString();
    }

    public static async Task<List<(string name, int plus, int minus, int total)>> ExportScoresAsync(string className, string startDate, string endDate)
    {
        var data = await GetAsync("/api/export/scores",
            new() { ["class_name"] = className, ["start_date"] = startDate, ["end_date"] = endDate, ["teacher_id"] = Session.TeacherId });
        var list = new List<(string, int, int, int)>();
        // Plus, minus and total are taken from the reply as given, not computed here.
        foreach (var n in Arr(data, "summary").OfType<JsonObject>())
            list.Add((S(n, "name"), I(n, "plus"), I(n, "minus"), I(n, "total")));
        return list;
    }

    #endregion

    #region 扫码登录

    public static async Task<string> GetQrTokenAsync()
    {
        var data = await GetAsync("/api/qrcode/login");
        return S(data, "token");
    }

    /// <summary>
    /// The token is appended without escaping, so this relies on the token from GetQrTokenAsync
    /// being URL-safe text.
    /// </summary>
    public static string GetQrLoginUrl(string token) => BaseUrl + "/static/mobile_login.html?token=" + token;

    /// <summary>
    /// The token goes through Qs and is escaped there, unlike in GetQrLoginUrl.
    /// </summary>
    public static Task<JsonNode> GetQrStatusAsync(string token) =>
        GetAsync("/api/qrcode/status", new() { ["token"] = token });

    #endregion
}
