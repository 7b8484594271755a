// Stand-in for the school server, exam server, object storage and update host, used for tries and tests.
// The in-memory store: loaded from seed.json, changed by the endpoints' writes, never saved.
using System.Text.Json.Nodes;

namespace ClassMasterServer;

public sealed class Cls { public int Id; public string Name = ""; }

public sealed class Tch
{
    public int Id; public string Username = "", Password = "", Role = "teacher", Phone = "", Email = "";
    public List<int> ClassIds = new();
    public List<int>? DisplayClassIds; public int PreferredClassId;
    public DateTime? LastLogin;
    public bool IsAdmin => Role == "admin";
}

public sealed class Stu
{
    public int Id, ClassId; public bool Deleted;
    public JsonObject P = new();   // profile fields as the API names them
    public string Name => Get("name");
    public string Get(string k) => P[k]?.ToString() ?? "";
}

public sealed class Rec
{
    public int Id, StudentId, TeacherId, Score; public int? RuleId;
    public string Reason = "", Source = "单个"; public DateTime At;
}

public sealed class RuleItem { public int Id, Score; public string Name = ""; }

public sealed class QrLogin { public string Status = "pending"; public int TeacherId; public DateTime Created = DateTime.Now; }

public sealed class ExamSession
{
    public string Token = "", Secret = "", Prefix = "EZS1", Owner = "", DeadlineText = "";
    public List<string> ClassNames = new(); public DateTime Deadline; public bool Closed; public int OwnerId;
    public int High = 3, Mid = 2, Low = 1;
    public List<JsonObject> Items = new();
}

public sealed class Store
{
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    public JsonObject Exam = new(), HonorMeta = new();
    public List<Cls> Classes = new();
    public List<Tch> Teachers = new();
    public List<Stu> Students = new();
    public List<RuleItem> Rules = new();
    public List<Rec> Records = new();
    public List<JsonObject> Honors = new(), Appeals = new();
    public Dictionary<string, QrLogin> Qr = new();
    public Dictionary<string, ExamSession> Sessions = new();
    public HashSet<string> ExamTokens = new();
    public Dictionary<string, (byte[] Data, string Type)> Oss = new();
    private int _next = 1000;
    public int NextId() => ++_next;

    static int I(JsonNode? n) => n == null ? 0 : int.Parse(n.ToString());
    static string S(JsonNode? n) => n?.ToString() ?? "";
    public static string Ts(DateTime t) => t.ToString(TimeFormat);

    public static Store Load(string path)
    {
        var seed = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var st = new Store { Exam = seed["exam"]!.AsObject(), HonorMeta = seed["honor_meta"]!.AsObject() };
        foreach (var c in seed["classes"]!.AsArray()) st.Classes.Add(new Cls { Id = I(c!["id"]), Name = S(c["name"]) });
        foreach (var t in seed["teachers"]!.AsArray())
            st.Teachers.Add(new Tch
            {
                Id = I(t!["id"]), Username = S(t["username"]), Password = S(t["password"]), Role = S(t["role"]),
                Phone = S(t["phone"]), Email = S(t["email"]),
                ClassIds = t["class_ids"]!.AsArray().Select(I).ToList(),
                DisplayClassIds = t["display_class_ids"]?.AsArray().Select(I).ToList(), PreferredClassId = I(t["preferred_class_id"]),
            });
        foreach (var r in seed["rules"]!.AsArray()) st.Rules.Add(new RuleItem { Id = I(r!["id"]), Name = S(r["name"]), Score = I(r["score"]) });
        foreach (var s in seed["students"]!.AsArray())
        {
            var p = s!.DeepClone().AsObject();
            int id = I(p["id"]), cls = I(p["class_id"]);
            p.Remove("id"); p.Remove("class_id");
            st.Students.Add(new Stu { Id = id, ClassId = cls, P = p });
        }
        // Record times are kept relative to now: days_ago days and `minutes` minutes back.
        var now = DateTime.Now;
        int rid = 0;
        foreach (var r in seed["records"]!.AsArray())
        {
            var rec = new Rec
            {
                Id = ++rid, StudentId = I(r!["student_id"]), TeacherId = I(r["teacher_id"]),
                At = now.AddDays(-I(r["days_ago"])).AddMinutes(-I(r["minutes"])),
            };
            if (r["rule_id"] != null)
            {
                var rule = st.Rules.First(x => x.Id == I(r["rule_id"]));
                rec.RuleId = rule.Id; rec.Score = rule.Score; rec.Reason = rule.Name;
            }
            else { rec.Score = I(r["custom_score"]); rec.Reason = S(r["custom_reason"]); }
            st.Records.Add(rec);
        }
        foreach (var h in seed["honors"]!.AsArray()) st.Honors.Add(h!.DeepClone().AsObject());
        foreach (var a in seed["appeals"]!.AsArray())
        {
            var rec = st.Records.First(x => x.Id == I(a!["record_id"]));
            var stu = st.Student(rec.StudentId)!;
            st.Appeals.Add(new JsonObject
            {
                ["id"] = I(a!["id"]), ["source"] = "classmaster", ["record_id"] = rec.Id.ToString(),
                ["student_name"] = stu.Name, ["student_no"] = stu.Get("student_number"),
                ["class_name"] = st.ClassName(stu.ClassId), ["score"] = rec.Score,
                ["record_time"] = Ts(rec.At), ["record_reason"] = rec.Reason,
                ["teacher_name"] = st.Teacher(rec.TeacherId)!.Username, ["reason"] = S(a["reason"]),
                ["status"] = "pending", ["status_text"] = "待核实", ["review_note"] = "",
                ["created_at"] = Ts(now.AddDays(-I(a["days_ago"]))), ["deleted"] = 0,
            });
        }
        st.Oss["photos/刘亦菲.png"] = (Images.Png(), "image/png");
        st.Oss["photos/彭于晏.jpg"] = (Images.Jpeg(), "image/jpeg");
        return st;
    }

    public Tch? Teacher(int id) => Teachers.FirstOrDefault(t => t.Id == id);
    public Stu? Student(int id) => Students.FirstOrDefault(s => s.Id == id && !s.Deleted);
    public RuleItem? Rule(int id) => Rules.FirstOrDefault(r => r.Id == id);
    public Cls? Class(string name) => Classes.FirstOrDefault(c => c.Name == name);
    public string ClassName(int id) => Classes.FirstOrDefault(c => c.Id == id)?.Name ?? "";
    public List<int> Visible(Tch t) => t.IsAdmin ? Classes.Select(c => c.Id).ToList() : t.ClassIds;

    /// <summary>Honour with its score and labels computed from the meta.</summary>
    public JsonObject HonorOut(JsonObject h)
    {
        var o = h.DeepClone().AsObject();
        string lv = S(h["level"]), gr = S(h["grade"]);
        o["score"] = HonorMeta["matrix"]?[lv]?[gr] is JsonNode n ? I(n) : 0;
        o["level_label"] = Label("levels", lv);
        o["grade_label"] = Label("grades", gr);
        return o;
    }

    string Label(string list, string key) =>
        S(HonorMeta[list]!.AsArray().FirstOrDefault(x => S(x!["key"]) == key)?["label"]) is { Length: > 0 } l ? l : key;

    /// <summary>Sum of honour scores and badge counts (sun/moon/star by level).</summary>
    public (int score, int sun, int moon, int star) HonorTotals(int studentId)
    {
        int score = 0, sun = 0, moon = 0, star = 0;
        foreach (var h in Honors.Where(h => I(h["student_id"]) == studentId).Select(HonorOut))
        {
            score += I(h["score"]);
            switch (S(HonorMeta["badges"]?[S(h["level"])]))
            {
                case "sun": sun++; break;
                case "moon": moon++; break;
                case "star": star++; break;
            }
        }
        return (score, sun, moon, star);
    }
}

/// <summary>Tiny valid images made in code for the default avatars.</summary>
public static class Images
{
    /// <summary>1x1 RGB PNG of the given colour.</summary>
    public static byte[] Png(byte r = 233, byte g = 30, byte b = 99)
    {
        var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(ms, "IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0 });
        var z = new MemoryStream();
        using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true))
            zs.Write(new byte[] { 0, r, g, b });
        Chunk(ms, "IDAT", z.ToArray());
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(BE((uint)data.Length)); s.Write(body); s.Write(BE(Crc(body)));
    }

    static byte[] BE(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    static uint Crc(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (var x in data)
        {
            c ^= x;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    /// <summary>1x1 grey baseline JPEG: one 8x8 block whose coefficients are all zero.</summary>
    public static byte[] Jpeg()
    {
        var b = new List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0, 67, 0 };
        b.AddRange(Enumerable.Repeat((byte)1, 64));                                   // quantisation table
        b.AddRange(new byte[] { 0xFF, 0xC0, 0, 11, 8, 0, 1, 0, 1, 1, 1, 0x11, 0 });    // 1x1, one component
        foreach (var cls in new byte[] { 0x00, 0x10 })                                 // DC and AC tables: one 1-bit code for symbol 0
        {
            b.AddRange(new byte[] { 0xFF, 0xC4, 0, 20, cls, 1 });
            b.AddRange(new byte[16]);                                                 // 15 empty lengths + the symbol
        }
        b.AddRange(new byte[] { 0xFF, 0xDA, 0, 8, 1, 1, 0x00, 0, 63, 0 });
        b.AddRange(new byte[] { 0x3F, 0xFF, 0xD9 });                                   // DC diff 0, EOB, padding; end
        return b.ToArray();
    }
}
