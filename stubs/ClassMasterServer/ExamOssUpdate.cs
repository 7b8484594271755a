// Stand-in for the school server, exam server, object storage and update host, used for tries and tests.
// The exam server (scan-in sessions, student check-in, appeals), object storage under /oss/, the update
// host (/version.json and its zips) and the two static pages.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static ClassMasterServer.StubServer;

namespace ClassMasterServer;

public static class ExamOssUpdate
{
    public const string UpdateVersion = "9.9.9";

    public static void Map(WebApplication app, Store st)
    {
        // Exam server errors carry "detail" instead of "message".
        void Exam(string m, string p, Func<Ctx, object> h) => Api(app, st, m, p, h, "detail");
        string Cfg(string k) => st.Exam[k]?.ToString() ?? "";
        void DeviceKey(Ctx c)
        {
            if (c.Req.Headers["X-Device-Key"].ToString() != Cfg("device_key")) throw new Fail(403, "设备密钥无效");
        }
        void Guard(Ctx c)
        {
            DeviceKey(c);
            if (!st.ExamTokens.Contains(c.Req.Headers["X-Exam-Token"].ToString())) throw new Fail(401, "未登录或登录已过期");
        }
        ExamSession Session(string token) => st.Sessions.TryGetValue(token, out var s) ? s : throw new Fail(404, "签到会话不存在");

        Exam("POST", "/api/auth/login", c =>
        {
            if (c.Q("username") != Cfg("username") || c.Q("password") != Cfg("password")) throw new Fail(401, "用户名或密码错误");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            st.ExamTokens.Add(token);
            c.Http.Response.Headers.Append("Set-Cookie", $"te_session={token}; Path=/; HttpOnly");
            return new JsonObject { ["token"] = token };
        });

        Exam("POST", "/api/exam/scanin/session", c =>
        {
            Guard(c);
            var names = c.Body["class_names"] is JsonArray a ? a.Select(x => x?.ToString() ?? "").Where(x => x != "").ToList() : new();
            if (names.Count == 0 && c.Q("class_name") is { Length: > 0 } one) names.Add(one);
            if (names.Count == 0) throw new Fail(400, "请选择班级");
            if (names.FirstOrDefault(n => st.Class(n) == null) is { } bad) throw new Fail(400, $"班级 {bad} 不存在");
            var text = c.Q("deadline");
            if (!DateTime.TryParse(text, out var deadline)) throw new Fail(400, "截止时间格式不正确");
            // "HH:mm" means today; one more than 12 hours back means tomorrow (e.g. 00:05 asked at 23:50).
            if (deadline < DateTime.Now.AddHours(-12)) deadline = deadline.AddDays(1);
            // A tier that is sent is used as sent, 0 included; a missing one takes its default.
            int Tier(string key, int dflt) => c.Q(key) == "" ? dflt : c.Int(key);
            var s = new ExamSession
            {
                Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                ClassNames = names, Owner = c.Q("owner_teacher"), OwnerId = c.Int("owner_teacher_id"), Deadline = deadline, DeadlineText = text,
                High = Tier("score_high", 3), Mid = Tier("score_mid", 2), Low = Tier("score_low", 1),
            };
            st.Sessions[s.Token] = s;
            return new JsonObject
            {
                ["token"] = s.Token, ["secret"] = s.Secret, ["class_name"] = names[0], ["class_names"] = new JsonArray(names.Select(n => (JsonNode)n).ToArray()),
                ["owner_teacher"] = s.Owner, ["deadline"] = text, ["slot_seconds"] = 5, ["prefix"] = s.Prefix,
            };
        });
        Exam("GET", "/api/exam/scanin/list", c =>
        {
            Guard(c);
            var s = Session(c.Q("token"));
            return new JsonObject
            {
                ["signed"] = s.Items.Count, ["total"] = s.Items.Sum(i => (int)i["score"]!),
                ["items"] = new JsonArray(s.Items.Select(i => i.DeepClone()).ToArray()),
            };
        });
        Exam("POST", "/api/exam/scanin/close", c =>
        {
            Guard(c);
            Session(c.Q("token")).Closed = true;
            return new JsonObject { ["ok"] = true };
        });
        // Student side: the code is prefix.token.slot.sig, sig = first 16 hex of HMAC-SHA256(secret, "token.slot").
        Exam("POST", "/api/exam/scanin/checkin", c =>
        {
            var parts = c.Q("code").Split('.');
            if (parts.Length != 4 || !int.TryParse(parts[2], out var slot)) throw new Fail(400, "签到码无效");
            if (!st.Sessions.TryGetValue(parts[1], out var s) || parts[0] != s.Prefix) throw new Fail(400, "签到码无效");
            var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(s.Secret), Encoding.UTF8.GetBytes($"{s.Token}.{slot}"));
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Convert.ToHexString(mac)[..16].ToLowerInvariant()), Encoding.ASCII.GetBytes(parts[3])))
                throw new Fail(400, "签到码无效");
            var now = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 5);
            if (slot != now && slot != now - 1) throw new Fail(400, "签到码已过期，请重新扫码");
            if (s.Closed) throw new Fail(400, "签到已结束");
            var left = (s.Deadline - DateTime.Now).TotalMinutes;
            if (left <= 0) throw new Fail(400, "已过签到截止时间");
            var no = c.Q("student_no").Trim();
            var stu = st.Students.FirstOrDefault(x => !x.Deleted && x.Get("student_number") == no && s.ClassNames.Contains(st.ClassName(x.ClassId)))
                      ?? throw new Fail(400, "学号不在本次签到的班级中");
            if (s.Items.Any(i => i["student_no"]?.ToString() == no)) throw new Fail(409, "已签到，请勿重复签到");
            var score = left >= 10 ? s.High : left >= 5 ? s.Mid : s.Low;
            var item = new JsonObject
            {
                ["student_name"] = stu.Name, ["student_no"] = no, ["score"] = score,
                ["reason"] = $"提前{(int)left}分钟签到", ["signed_at"] = DateTime.Now.ToString("HH:mm:ss"),
            };
            s.Items.Add(item);
            // The points go into the student's records under the teacher who opened the roll call.
            if (st.Teacher(s.OwnerId) != null)
                st.Records.Add(new Rec { Id = st.NextId(), StudentId = stu.Id, TeacherId = s.OwnerId, Score = score, Reason = (string)item["reason"]!, At = DateTime.Now, Source = "扫码签到" });
            return item.DeepClone();
        });

        // Appeals: the client sends only X-Device-Key here.
        JsonObject Appeal(Ctx c)
        {
            DeviceKey(c);
            var a = st.Appeals.FirstOrDefault(x => x["id"]?.ToString() == c.R("id")) ?? throw new Fail(404, "申诉不存在");
            if (a["teacher_name"]?.ToString() != c.Q("teacher_name")) throw new Fail(403, "只能处理自己的扣分申诉");
            if ((int)a["deleted"]! != 0) throw new Fail(400, "该记录已取消");
            return a;
        }
        Exam("GET", "/api/exam/record-appeal/classmaster", c =>
        {
            DeviceKey(c);
            var name = c.Q("teacher_name");
            return new JsonObject { ["items"] = new JsonArray(st.Appeals.Where(a => a["teacher_name"]?.ToString() == name).Select(a => a.DeepClone()).ToArray()) };
        });
        Exam("POST", "/api/exam/record-appeal/{id:int}/review", c =>
        {
            var a = Appeal(c);
            if (a["status"]?.ToString() != "pending") throw new Fail(400, "该申诉已处理");
            var result = c.Q("result");
            if (result is not ("accepted" or "rejected")) throw new Fail(400, "result 须为 accepted 或 rejected");
            a["status"] = result; a["status_text"] = result == "accepted" ? "申诉成立" : "已驳回"; a["review_note"] = c.Q("note");
            return new JsonObject { ["ok"] = true, ["status"] = result };
        });
        Exam("POST", "/api/exam/record-appeal/{id:int}/cancel", c =>
        {
            var a = Appeal(c);
            a["deleted"] = 1; a["status_text"] = "已取消"; a["review_note"] = c.Q("note");
            // Cancelling withdraws the appealed deduction itself.
            st.Records.RemoveAll(r => r.Id.ToString() == a["record_id"]?.ToString());
            return new JsonObject { ["ok"] = true };
        });

        // ---- object storage ---------------------------------------------------------------------
        app.MapGet("/oss/{**key}", (string key) =>
        {
            lock (st) return st.Oss.TryGetValue(key, out var o) ? Results.Bytes(o.Data, o.Type) : Results.NotFound(Msg("对象不存在"));
        });
        app.MapPut("/oss/{**key}", async (string key, HttpRequest req) =>
        {
            var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            lock (st) st.Oss[key] = (ms.ToArray(), req.ContentType ?? "application/octet-stream");
            return Results.Ok(Msg("已保存"));
        });
        app.MapDelete("/oss/{**key}", (string key) =>
        {
            lock (st) return st.Oss.Remove(key) ? Results.Ok(Msg("已删除")) : Results.NotFound(Msg("对象不存在"));
        });

        // ---- update host ------------------------------------------------------------------------
        var zips = new[] { "lite", "full", "slim" }.ToDictionary(p => $"ClassMasterWPF-{UpdateVersion}-{p}.zip", UpdateZip);
        app.MapGet("/version.json", (HttpRequest req) =>
        {
            var b = $"{req.Scheme}://{req.Host}/updates/";
            JsonObject Pkg(string p)
            {
                var file = $"ClassMasterWPF-{UpdateVersion}-{p}.zip";
                return new() { ["url"] = b + file, ["size"] = zips[file].Length };
            }
            var lite = Pkg("lite");
            lite["minVersion"] = "1.0.0";
            return Json(new JsonObject
            {
                ["version"] = UpdateVersion, ["releaseDate"] = DateTime.Today.ToString("yyyy-MM-dd"),
                ["notes"] = "修复若干问题，提升稳定性。", ["force"] = false,
                ["packages"] = new JsonObject { ["lite"] = lite, ["full"] = Pkg("full"), ["slim"] = Pkg("slim") },
            });
        });
        app.MapGet("/updates/{file}", (string file) =>
            zips.TryGetValue(file, out var z) ? Results.File(z, "application/zip") : Results.NotFound(Msg("更新包不存在")));
    }

    /// <summary>A zip holding ClassMasterWPF.dll (placeholder bytes) inside one top folder, as an installer would.</summary>
    static byte[] UpdateZip(string package)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var name in package == "lite" ? new[] { "ClassMasterWPF.dll" } : new[] { "ClassMasterWPF.dll", "ClassMasterWPF.exe" })
            {
                using var w = new StreamWriter(zip.CreateEntry("ClassMasterWPF/" + name).Open());
                w.Write($"placeholder {name} {UpdateVersion} ({package})");
            }
        }
        return ms.ToArray();
    }
}

public static class Pages
{
    public static string MobileLogin(string token) => $$"""
        <!DOCTYPE html>
        <html lang="zh-CN"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
        <title>扫码登录</title></head>
        <body style="font-family:sans-serif;max-width:360px;margin:40px auto">
        <h3>确认登录班级小助手</h3>
        <form id="f">
          <p><input name="username" placeholder="用户名" required></p>
          <p><input name="password" type="password" placeholder="密码" required></p>
          <p><button type="submit">确认登录</button></p>
        </form>
        <p id="msg"></p>
        <script>
        document.getElementById('f').onsubmit = async e => {
          e.preventDefault();
          const f = new FormData(e.target);
          const r = await fetch('/api/qrcode/confirm', { method: 'POST', headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ token: {{System.Text.Json.JsonSerializer.Serialize(token)}}, username: f.get('username'), password: f.get('password') }) });
          document.getElementById('msg').textContent = (await r.json()).message;
        };
        </script>
        </body></html>
        """;

    public const string ParentQuery = """
        <!DOCTYPE html>
        <html lang="zh-CN"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
        <title>家长查询</title></head>
        <body style="font-family:sans-serif;max-width:360px;margin:40px auto">
        <h3>家长查询</h3>
        <p>请向班主任索取学生的查询方式。此页为测试环境的占位页面。</p>
        </body></html>
        """;
}
