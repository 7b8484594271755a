// Stand-in for the school server, exam server, object storage and update host, used for tries and tests.
// The school API under /api/ (fields as the client's ApiService reads and sends them) and the QR login pages.
using System.Text.Json.Nodes;
using static ClassMasterServer.StubServer;

namespace ClassMasterServer;

public static class SchoolApi
{
    static readonly string[] ProfileFields =
    {
        "name", "gender", "id_number", "phone", "student_number", "native_place", "political_status", "ethnicity",
        "source_place", "religion", "rural_household", "only_child", "class_roles", "dormitory", "group_name", "nickname",
    };
    static readonly string[] HonorFields =
        { "title", "level", "grade", "awarded_date", "issuer", "cert_no", "note", "image_entry", "image_cert", "image_hold" };

    static string Ts(DateTime t) => Store.Ts(t);

    static JsonArray Arr<T>(IEnumerable<T> items, Func<T, JsonNode?> f) => new(items.Select(f).ToArray());

    static List<int> Ints(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => int.TryParse(x?.ToString(), out var v) ? v : 0).Where(v => v > 0).ToList() : new();

    public static void Map(WebApplication app, Store st)
    {
        void Api(string m, string p, Func<Ctx, object> h) => StubServer.Api(app, st, m, p, h);

        // ---- login -------------------------------------------------------------------------
        Tch CheckLogin(string user, string pwd)
        {
            var t = st.Teachers.FirstOrDefault(x => x.Username == user);
            if (t == null || t.Password != pwd) throw new Fail(401, "用户名或密码错误");
            t.LastLogin = DateTime.Now;
            return t;
        }

        Api("POST", "/api/login", c =>
        {
            var t = CheckLogin(c.Q("username"), c.Q("password"));
            return new JsonObject { ["teacher_id"] = t.Id, ["username"] = t.Username, ["role"] = t.Role, ["token"] = Guid.NewGuid().ToString("N") };
        });

        QrLogin Qr(string token)
        {
            if (!st.Qr.TryGetValue(token, out var q)) throw new Fail(404, "二维码不存在");
            if (q.Status is "pending" or "scanned" && DateTime.Now - q.Created > TimeSpan.FromMinutes(5)) q.Status = "expired";
            return q;
        }

        Api("GET", "/api/qrcode/login", c =>
        {
            var token = Guid.NewGuid().ToString("N");
            st.Qr[token] = new QrLogin();
            return new JsonObject { ["token"] = token };
        });
        Api("GET", "/api/qrcode/status", c =>
        {
            var q = Qr(c.Q("token"));
            var t = st.Teacher(q.TeacherId);
            return new JsonObject { ["status"] = q.Status, ["teacher_id"] = t?.Id ?? 0, ["username"] = t?.Username ?? "", ["role"] = t?.Role ?? "" };
        });
        Api("POST", "/api/qrcode/confirm", c =>
        {
            var q = Qr(c.Q("token"));
            if (q.Status is "expired" or "confirmed") throw new Fail(400, "二维码已失效，请在电脑上刷新");
            q.TeacherId = CheckLogin(c.Q("username"), c.Q("password")).Id;
            q.Status = "confirmed";
            return Msg("已确认登录，请回到电脑端");
        });
        Api("GET", "/static/mobile_login.html", c =>
        {
            var token = c.Q("token");
            if (st.Qr.TryGetValue(token, out var q) && q.Status == "pending") q.Status = "scanned";
            return Results.Content(Pages.MobileLogin(token), "text/html; charset=utf-8");
        });
        Api("GET", "/static/parent_query.html", c => Results.Content(Pages.ParentQuery, "text/html; charset=utf-8"));

        // ---- classes and preferences --------------------------------------------------------
        Cls VisibleClass(Ctx c, string name)
        {
            var cls = st.Class(name) ?? throw new Fail(404, $"班级 {name} 不存在");
            if (!st.Visible(c.Me).Contains(cls.Id)) throw new Fail(403, "无权访问该班级");
            return cls;
        }
        Stu VisibleStudent(Ctx c, int id)
        {
            var s = st.Student(id) ?? throw new Fail(404, "学生不存在");
            if (!st.Visible(c.Me).Contains(s.ClassId)) throw new Fail(403, "无权操作该学生");
            return s;
        }

        Api("GET", "/api/classes", c =>
            new JsonObject { ["classes"] = Arr(st.Classes.Where(x => st.Visible(c.Me).Contains(x.Id)), x => new JsonObject { ["id"] = x.Id, ["name"] = x.Name }) });
        Api("GET", "/api/teacher/preferences", c => new JsonObject
        {
            ["display_class_ids"] = c.Me.DisplayClassIds == null ? null : Arr(c.Me.DisplayClassIds, i => i),
            ["preferred_class_id"] = c.Me.PreferredClassId,
        });
        Api("POST", "/api/teacher/preferences", c =>
        {
            var t = c.Me;
            t.DisplayClassIds = Ints(c.Body["display_class_ids"]).Where(st.Visible(t).Contains).ToList();
            t.PreferredClassId = c.Int("preferred_class_id");
            return Msg("已保存");
        });

        // ---- students -----------------------------------------------------------------------
        Api("GET", "/api/students/{cls}", c =>
        {
            var cls = VisibleClass(c, c.R("cls"));
            return new JsonObject { ["students"] = Arr(st.Students.Where(s => s.ClassId == cls.Id && !s.Deleted), StudentOut) };
        });
        JsonNode StudentOut(Stu s)
        {
            var o = s.P.DeepClone().AsObject();
            o["id"] = s.Id;
            // A leave whose end has passed reads as normal.
            if (s.Get("status") == "leave" && DateTime.TryParse(s.Get("status_until"), out var until) && until <= DateTime.Now)
            { o["status"] = "normal"; o["status_until"] = ""; }
            var (score, sun, moon, star) = st.HonorTotals(s.Id);
            o["honor_score"] = score; o["honor_sun"] = sun; o["honor_moon"] = moon; o["honor_star"] = star;
            o["records"] = Arr(st.Records.Where(r => r.StudentId == s.Id), r => new JsonObject
            {
                ["id"] = r.Id, ["teacher_name"] = st.Teacher(r.TeacherId)?.Username ?? "", ["reason"] = r.Reason,
                ["score"] = r.Score, ["rule_id"] = r.RuleId, ["timestamp"] = Ts(r.At),
            });
            return o;
        }
        Api("POST", "/api/student", c =>
        {
            var cls = VisibleClass(c, c.Q("class_name"));
            var name = c.Q("student_name").Trim();
            if (name.Length == 0) throw new Fail(400, "学生姓名不能为空");
            if (st.Students.Any(s => !s.Deleted && s.ClassId == cls.Id && s.Name == name)) throw new Fail(400, $"{cls.Name} 已有学生 {name}");
            var s = new Stu { Id = st.NextId(), ClassId = cls.Id };
            foreach (var f in ProfileFields) s.P[f] = c.Q(f);
            s.P["name"] = name; s.P["status"] = "normal"; s.P["status_until"] = "";
            st.Students.Add(s);
            return new JsonObject { ["message"] = "添加成功", ["student_id"] = s.Id };
        });
        Api("PUT", "/api/student/{id:int}", c =>
        {
            var s = VisibleStudent(c, c.RInt("id"));
            if (c.Body.ContainsKey("name") && string.IsNullOrWhiteSpace(c.Body["name"]?.ToString())) throw new Fail(400, "学生姓名不能为空");
            foreach (var f in ProfileFields.Where(c.Body.ContainsKey)) s.P[f] = c.Body[f]?.ToString() ?? "";
            return Msg("已保存");
        });
        Api("POST", "/api/student/move", c =>
        {
            var s = VisibleStudent(c, c.Int("student_id"));
            var target = VisibleClass(c, c.Q("target_class_name"));
            if (target.Id == s.ClassId) throw new Fail(400, "学生已在该班级");
            s.ClassId = target.Id;
            return Msg($"已转入 {target.Name}");
        });
        Api("POST", "/api/student/status", c =>
        {
            var s = VisibleStudent(c, c.Int("student_id"));
            var status = c.Q("status");
            if (status is not ("normal" or "leave" or "suspend" or "enlisted")) throw new Fail(400, "未知状态");
            s.P["status"] = status;
            s.P["status_until"] = status == "leave" ? DateTime.Now.AddHours(Math.Max(1, c.Int("hours"))).ToString("yyyy-MM-ddTHH:mm:ss") : "";
            return Msg("状态已更新");
        });
        Api("DELETE", "/api/student", c =>
        {
            var s = VisibleStudent(c, c.Int("student_id"));
            if (c.Q("soft") == "1") s.Deleted = true; else st.Students.Remove(s);
            return Msg("已删除");
        });

        // ---- records ------------------------------------------------------------------------
        // Fills score and reason from rule_id, or from custom_score + custom_reason.
        void ScoreFrom(Ctx c, Rec r)
        {
            if (c.Q("rule_id") is { Length: > 0 } rid)
            {
                var rule = st.Rule(int.TryParse(rid, out var v) ? v : 0) ?? throw new Fail(404, "规则不存在");
                r.RuleId = rule.Id; r.Score = rule.Score; r.Reason = rule.Name;
                return;
            }
            var score = c.Int("custom_score");
            var reason = c.Q("custom_reason").Trim();
            if (score == 0 || Math.Abs(score) > 5) throw new Fail(400, "自定义分值须在 ±1 到 ±5 之间");
            if (reason.Length == 0) throw new Fail(400, "请填写自定义原因");
            r.RuleId = null; r.Score = score; r.Reason = reason;
        }
        Rec NewRecord(Ctx c, Tch t, int studentId, string source)
        {
            var s = VisibleStudent(c, studentId);
            var r = new Rec { Id = st.NextId(), StudentId = s.Id, TeacherId = t.Id, At = DateTime.Now, Source = source };
            ScoreFrom(c, r);
            st.Records.Add(r);
            return r;
        }
        Api("POST", "/api/record", c => new JsonObject { ["record_id"] = NewRecord(c, c.Me, c.Int("student_id"), "单个").Id, ["message"] = "记录成功" });
        Api("POST", "/api/records/batch", c =>
        {
            var ids = Ints(c.Body["student_ids"]);
            if (ids.Count == 0) throw new Fail(400, "请选择学生");
            foreach (var id in ids) VisibleStudent(c, id);   // all or none
            return new JsonObject { ["record_ids"] = Arr(ids.Select(id => NewRecord(c, c.Me, id, "批量").Id).ToList(), i => i) };
        });
        Rec OwnRecord(Ctx c, string verb, bool adminToo)
        {
            var r = st.Records.FirstOrDefault(x => x.Id == c.RInt("id")) ?? throw new Fail(404, "记录不存在");
            var me = c.Me;
            if (r.TeacherId != me.Id && !(adminToo && me.IsAdmin)) throw new Fail(403, $"只能{verb}自己的记录");
            return r;
        }
        Api("PUT", "/api/record/{id:int}", c => { ScoreFrom(c, OwnRecord(c, "修改", true)); return Msg("已修改"); });
        Api("DELETE", "/api/record/{id:int}", c => { st.Records.Remove(OwnRecord(c, "删除", false)); return Msg("已删除"); });

        Api("GET", "/api/recent_records", c =>
        {
            var visible = st.Visible(c.Me);
            var names = c.Req.Query["class_names"].Where(n => !string.IsNullOrEmpty(n)).ToHashSet();
            var since = DateTime.Now.AddDays(-(c.Int("days") > 0 ? c.Int("days") : 70));
            var filter = c.Q("record_filter") is { Length: > 0 } f ? f : "all";
            var rows = (from r in st.Records
                        let s = st.Student(r.StudentId)
                        where s != null && visible.Contains(s.ClassId) && r.At >= since
                              && (names.Count == 0 || names.Contains(st.ClassName(s.ClassId)))
                              && filter switch
                              {
                                  "deduction" => r.Score < 0, "atleast2" => r.Score >= 2, "atleast3" => r.Score >= 3,
                                  "custom" => r.RuleId == null, _ => true,
                              }
                        orderby r.At descending
                        select new JsonObject
                        {
                            ["record_id"] = r.Id, ["student_id"] = s.Id, ["student_name"] = s.Name, ["class_name"] = st.ClassName(s.ClassId),
                            ["teacher_name"] = st.Teacher(r.TeacherId)?.Username ?? "", ["rule_name"] = r.Reason, ["score"] = r.Score,
                            ["rule_id"] = r.RuleId, ["timestamp"] = Ts(r.At),
                        }).ToList();
            return new JsonObject { ["records"] = Arr(rows, x => x), ["total"] = rows.Count, ["filter"] = filter };
        });
        Api("GET", "/api/student_records/{id:int}", c =>
        {
            var s = st.Student(c.RInt("id")) ?? throw new Fail(404, "学生不存在");
            return new JsonObject
            {
                ["records"] = Arr(st.Records.Where(r => r.StudentId == s.Id).OrderBy(r => r.At), r => new JsonObject
                {
                    ["record_id"] = r.Id, ["teacher_id"] = r.TeacherId, ["teacher_name"] = st.Teacher(r.TeacherId)?.Username ?? "",
                    ["reason"] = r.Reason, ["score"] = r.Score, ["rule_id"] = r.RuleId, ["timestamp"] = Ts(r.At),
                }),
            };
        });

        // ---- rules --------------------------------------------------------------------------
        RuleItem RuleFrom(Ctx c, RuleItem r)
        {
            var name = c.Q("name").Trim();
            if (name.Length == 0) throw new Fail(400, "规则名称不能为空");
            if (st.Rules.Any(x => x.Name == name && x != r)) throw new Fail(400, $"规则 {name} 已存在");
            r.Name = name; r.Score = c.Int("score");
            return r;
        }
        RuleItem RuleOf(Ctx c) => st.Rule(c.RInt("id")) ?? throw new Fail(404, "规则不存在");
        Api("GET", "/api/rules", c => new JsonObject { ["rules"] = Arr(st.Rules, r => new JsonObject { ["id"] = r.Id, ["name"] = r.Name, ["score"] = r.Score }) });
        Api("POST", "/api/rules", c =>
        {
            var r = RuleFrom(c, new RuleItem { Id = st.NextId() });
            st.Rules.Add(r);
            return new JsonObject { ["message"] = "已添加", ["id"] = r.Id };
        });
        Api("PUT", "/api/rules/{id:int}", c => { RuleFrom(c, RuleOf(c)); return Msg("已修改"); });
        Api("DELETE", "/api/rules/{id:int}", c => { st.Rules.Remove(RuleOf(c)); return Msg("已删除"); });

        // ---- teachers -----------------------------------------------------------------------
        Tch Target(Ctx c) => st.Teacher(c.RInt("id")) ?? throw new Fail(404, "教师不存在");
        Api("GET", "/api/teachers/all", c =>
        {
            _ = c.Admin;
            return new JsonObject
            {
                ["teachers"] = Arr(st.Teachers, t =>
                {
                    var last = st.Records.Where(r => r.TeacherId == t.Id).Select(r => (DateTime?)r.At).Max();
                    return new JsonObject
                    {
                        ["id"] = t.Id, ["username"] = t.Username, ["role"] = t.Role,
                        ["last_login"] = t.LastLogin is { } l ? Ts(l) : "", ["last_active"] = last is { } a ? Ts(a) : "",
                    };
                }),
            };
        });
        Api("GET", "/api/teacher/{id:int}/activity", c =>
        {
            var t = Target(c);
            if (c.Me.Id != t.Id) _ = c.Admin;
            var limit = c.Int("limit") > 0 ? c.Int("limit") : 100;
            return new JsonObject
            {
                ["teacher_name"] = t.Username,
                ["records"] = Arr(st.Records.Where(r => r.TeacherId == t.Id).OrderByDescending(r => r.At).Take(limit), r =>
                {
                    var s = st.Students.FirstOrDefault(x => x.Id == r.StudentId);
                    return new JsonObject
                    {
                        ["record_id"] = r.Id, ["timestamp"] = Ts(r.At), ["class_name"] = s == null ? "" : st.ClassName(s.ClassId),
                        ["student_name"] = s?.Name ?? "", ["student_number"] = s?.Get("student_number") ?? "",
                        ["score"] = r.Score, ["reason"] = r.Reason, ["source"] = r.Source, ["student_deleted"] = s == null || s.Deleted,
                    };
                }),
            };
        });
        Api("GET", "/api/teacher/{id:int}/classes", c => { _ = c.Admin; return new JsonObject { ["class_ids"] = Arr(Target(c).ClassIds, i => i) }; });
        List<int> ClassIdsFrom(Ctx c)
        {
            var ids = Ints(c.Body["class_ids"]);
            if (ids.Any(i => st.Classes.All(x => x.Id != i))) throw new Fail(400, "班级不存在");
            return ids.Distinct().ToList();
        }
        Api("PUT", "/api/teacher/{id:int}/classes", c => { _ = c.Admin; Target(c).ClassIds = ClassIdsFrom(c); return Msg("已保存"); });
        // Shared by the admin's 新建教师 and the login window's 注册 (role teacher, no classes).
        Tch AddTeacher(Ctx c, string role, Func<List<int>> classIds)
        {
            var name = c.Body["username"]?.ToString().Trim() ?? "";
            var pwd = c.Body["password"]?.ToString() ?? "";
            if (name.Length == 0 || pwd.Length < 6) throw new Fail(400, "用户名不能为空，密码至少 6 位");
            if (role is not ("admin" or "teacher" or "counselor")) throw new Fail(400, "未知角色");
            if (st.Teachers.Any(t => t.Username == name)) throw new Fail(400, $"用户名 {name} 已存在");
            var t = new Tch { Id = st.NextId(), Username = name, Password = pwd, Role = role, ClassIds = classIds() };
            st.Teachers.Add(t);
            return t;
        }
        Api("POST", "/api/teacher", c =>
        {
            _ = c.Admin;
            var t = AddTeacher(c, c.Body["role"]?.ToString() ?? "teacher", () => ClassIdsFrom(c));
            return new JsonObject { ["message"] = $"已创建教师 {t.Username}", ["id"] = t.Id };
        });
        Api("POST", "/api/register", c =>
        {
            var t = AddTeacher(c, "teacher", () => new());
            return new JsonObject { ["message"] = "注册成功", ["id"] = t.Id };
        });
        Api("GET", "/api/teacher/profile", c => new JsonObject { ["username"] = c.Me.Username, ["phone"] = c.Me.Phone, ["email"] = c.Me.Email, ["role"] = c.Me.Role });
        Api("PUT", "/api/teacher/profile", c =>
        {
            var t = c.Me;
            t.Phone = c.Body["phone"]?.ToString() ?? t.Phone;
            t.Email = c.Body["email"]?.ToString() ?? t.Email;
            return Msg("已保存");
        });
        Api("PUT", "/api/teacher/password", c =>
        {
            var t = c.Me;
            if (c.Body["old_password"]?.ToString() != t.Password) throw new Fail(400, "原密码错误");
            var pwd = c.Body["new_password"]?.ToString() ?? "";
            if (pwd.Length < 6) throw new Fail(400, "新密码至少 6 位");
            t.Password = pwd;
            return Msg("密码已修改");
        });

        // ---- export: the calling teacher's own records of one class in a date range -----------------
        (List<Stu> students, List<Rec> recs, DateTime from, DateTime to) Export(Ctx c)
        {
            var cls = VisibleClass(c, c.Q("class_name"));
            if (!DateTime.TryParse(c.Q("start_date"), out var from) || !DateTime.TryParse(c.Q("end_date"), out var to) || from > to)
                throw new Fail(400, "日期范围不正确");
            var students = st.Students.Where(s => s.ClassId == cls.Id && !s.Deleted).ToList();
            var me = c.Me.Id;
            var recs = st.Records.Where(r => r.TeacherId == me && r.At >= from && r.At < to.AddDays(1) && students.Any(s => s.Id == r.StudentId)).ToList();
            return (students, recs, from, to);
        }
        Api("GET", "/api/export/log", c =>
        {
            var (students, recs, from, to) = Export(c);
            var data = new JsonObject();
            foreach (var g in recs.OrderBy(r => r.At).GroupBy(r => $"{students.First(s => s.Id == r.StudentId).Name}_{r.At:yyyy-MM-dd}"))
            {
                var cells = g.Select(r => $"{r.Reason}({r.Score:+0;-0;0})").ToList();
                data[g.Key] = cells.Count == 1 ? cells[0] : Arr(cells, x => x);
            }
            var dates = new List<string>();
            for (var d = from.Date; d <= to.Date; d = d.AddDays(1)) dates.Add(d.ToString("yyyy-MM-dd"));
            return new JsonObject
            {
                ["students"] = Arr(students, s => new JsonObject { ["id"] = s.Id, ["name"] = s.Name }),
                ["dates"] = Arr(dates, x => x), ["data"] = data,
            };
        });
        Api("GET", "/api/export/scores", c =>
        {
            var (students, recs, _, _) = Export(c);
            return new JsonObject
            {
                ["summary"] = Arr(students, s =>
                {
                    var mine = recs.Where(r => r.StudentId == s.Id).ToList();
                    int plus = mine.Where(r => r.Score > 0).Sum(r => r.Score), minus = mine.Where(r => r.Score < 0).Sum(r => r.Score);
                    return new JsonObject { ["name"] = s.Name, ["plus"] = plus, ["minus"] = minus, ["total"] = plus + minus };
                }),
            };
        });

        // ---- honours ------------------------------------------------------------------------
        JsonObject HonorOf(Ctx c) => st.Honors.FirstOrDefault(h => h["id"]?.ToString() == c.R("id")) ?? throw new Fail(404, "荣誉不存在");
        void HonorFrom(Ctx c, JsonObject h)
        {
            foreach (var f in HonorFields.Where(c.Body.ContainsKey)) h[f] = c.Body[f]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(h["title"]?.ToString())) throw new Fail(400, "荣誉名称不能为空");
            if (st.HonorMeta["matrix"]?[h["level"]?.ToString() ?? ""]?[h["grade"]?.ToString() ?? ""] == null) throw new Fail(400, "级别或等级不正确");
        }
        Api("GET", "/api/honors/meta", c => st.HonorMeta.DeepClone());
        Api("GET", "/api/student/{id:int}/honors", c =>
        {
            var s = VisibleStudent(c, c.RInt("id"));
            var (score, sun, moon, star) = st.HonorTotals(s.Id);
            return new JsonObject
            {
                ["honors"] = Arr(st.Honors.Where(h => h["student_id"]?.ToString() == s.Id.ToString()), st.HonorOut),
                ["total_score"] = score, ["sun"] = sun, ["moon"] = moon, ["star"] = star,
            };
        });
        Api("POST", "/api/honors", c =>
        {
            var s = st.Student(c.Int("student_id")) ?? throw new Fail(404, "学生不存在");
            var h = new JsonObject { ["id"] = st.NextId(), ["student_id"] = s.Id };
            HonorFrom(c, h);
            st.Honors.Add(h);
            return new JsonObject { ["honor"] = st.HonorOut(h) };
        });
        Api("PUT", "/api/honors/{id:int}", c =>
        {
            var h = HonorOf(c);
            var copy = h.DeepClone().AsObject();
            HonorFrom(c, copy);   // validate before changing the stored one
            foreach (var f in HonorFields) h[f] = copy[f]?.DeepClone();
            return new JsonObject { ["honor"] = st.HonorOut(h) };
        });
        Api("DELETE", "/api/honors/{id:int}", c => { st.Honors.Remove(HonorOf(c)); return Msg("已删除"); });
        Api("GET", "/api/honors/summary", c =>
        {
            var visible = st.Visible(c.Me);
            var names = c.Req.Query["class_names"].Where(n => !string.IsNullOrEmpty(n)).ToHashSet();
            var rows = from h in st.Honors
                       let s = st.Student(int.Parse(h["student_id"]!.ToString()))
                       where s != null && visible.Contains(s.ClassId) && (names.Count == 0 || names.Contains(st.ClassName(s.ClassId)))
                       select (JsonNode)Tap(st.HonorOut(h), o =>
                       {
                           o["student_name"] = s.Name; o["student_number"] = s.Get("student_number"); o["class_name"] = st.ClassName(s.ClassId);
                       });
            return new JsonObject { ["honors"] = new JsonArray(rows.ToArray()) };
        });
    }

    static JsonObject Tap(JsonObject o, Action<JsonObject> f) { f(o); return o; }
}
