/*
 * Runs the program's service classes end to end against the StandIn server, which PointServices
 * aims them at for each test instance. Most tests first sign in through As, which copies the login
 * result into the static Session and sets the API token, so later calls run as that user. All
 * tests share one server's data, so expectations come from server.Seed or allow for records that
 * other tests add. The Phone client acts as the user's phone for QR login and exam check-in,
 * posting straight to the server.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using Xunit;

namespace ClassMasterWPF.Tests;

/// <summary>The program's jobs through its own service classes, against the server stand-in.</summary>
[Collection("stand-in")]
public class ServiceJobTests
{
    private readonly StandIn server;
    public ServiceJobTests(StandIn server) { this.server = server; server.PointServices(); }

    /// <summary>
    /// As the tests below show, teacher1 is assigned Cs1 and Cs2 (class ids 1 and 2), and
    /// counselor1 Cs2 and Sw1 (ids 2 and 3).
    /// </summary>
    private const string Cs1 = "计科2301", Cs2 = "计科2302", Sw1 = "软件2301";
    private static readonly HttpClient Phone = new();

    private static async Task As(string user, string password)
    {
        var (id, name, role, token) = await ApiService.LoginAsync(user, password);
        Session.TeacherId = id; Session.Username = name; Session.Role = role;
        ApiService.SetAuthToken(token);
    }
    private static Task AsAdmin() => As("admin", "admin123");
    private static Task AsTeacher1() => As("teacher1", "teacher123");
    private static Task AsCounselor() => As("counselor1", "counselor123");

    private static async Task<Student> StudentOf(string cls, string name) => (await ApiService.GetStudentsAsync(cls)).Single(s => s.Name == name);

    [Fact]
    public async Task Login_ByPassword_WrongPasswordGivesServerMessage()
    {
        var (id, name, role, token) = await ApiService.LoginAsync("teacher1", "teacher123");
        // teacher1 is seeded with id 2. A wrong password surfaces the server's own error text as
        // the ApiException message.
        Assert.Equal((2, "teacher1", "teacher"), (id, name, role));
        Assert.NotEmpty(token);
        var ex = await Assert.ThrowsAsync<ApiException>(() => ApiService.LoginAsync("teacher1", "nope"));
        Assert.Equal("用户名或密码错误", ex.Message);
    }

    [Fact]
    public async Task QrLogin_TokenScannedConfirmedOnPhone()
    {
        // The token goes from pending to scanned once the phone opens the login page. It becomes
        // confirmed, carrying the confirming account's id, name and role, after the phone posts
        // that account's credentials.
        var token = await ApiService.GetQrTokenAsync();
        Assert.Equal("pending", ApiService.S(await ApiService.GetQrStatusAsync(token), "status"));
        var page = await Phone.GetStringAsync(ApiService.GetQrLoginUrl(token));
        Assert.Contains("/api/qrcode/confirm", page);
        Assert.Equal("scanned", ApiService.S(await ApiService.GetQrStatusAsync(token), "status"));
        var resp = await Phone.PostAsJsonAsync(server.Base + "/api/qrcode/confirm", new { token, username = "counselor1", password = "counselor123" });
        Assert.True(resp.IsSuccessStatusCode);
        var st = await ApiService.GetQrStatusAsync(token);
        Assert.Equal(("confirmed", 3, "counselor1", "counselor"), (ApiService.S(st, "status"), ApiService.I(st, "teacher_id"), ApiService.S(st, "username"), ApiService.S(st, "role")));
    }

    [Fact]
    public async Task Classes_ScopedByTeacher_PreferencesSavedAndRead()
    {
        await AsTeacher1();
        Assert.Equal(new[] { Cs1, Cs2 }, (await ApiService.GetClassesAsync()).Select(c => c.ClassName));
        // Seeded preferences are class ids 1 and 2 with 1 preferred; saving replaces both the id
        // list and the preferred id.
        var (seeded, seededPreferred) = await ApiService.GetPreferencesAsync();
        Assert.Equal(new[] { 1, 2 }, seeded);
        Assert.Equal(1, seededPreferred);
        await ApiService.SavePreferencesAsync(new List<int> { 2 }, 2);
        var (ids, preferred) = await ApiService.GetPreferencesAsync();
        Assert.Equal(new[] { 2 }, ids);
        Assert.Equal(2, preferred);
        await AsAdmin();
        Assert.Equal(3, (await ApiService.GetClassesAsync()).Count);
        await AsTeacher1();
        // teacher1 is refused the students of Sw1, a class outside its assignment.
        await Assert.ThrowsAsync<ApiException>(() => ApiService.GetStudentsAsync(Sw1));
    }

    [Fact]
    public async Task StudentsOfClass_CarryProfileHonoursAndRecords_StudentRecordsNewestFirst()
    {
        await AsAdmin();
        var zw = await StudentOf(Cs1, "张伟");
        Assert.Equal(("男", "2301101", "1号楼201", "班长", "浙江杭州", "normal"), (zw.Gender, zw.StudentNumber, zw.Dormitory, zw.ClassRoles, zw.NativePlace, zw.Status));
        Assert.Equal(18, zw.IdNumber.Length);
        Assert.Equal((11, 1, 0, 1), (zw.HonorScore, zw.HonorSun, zw.HonorMoon, zw.HonorStar));   // national second 4×2 + school first 1×3
        Assert.Equal("suspend", (await StudentOf(Cs1, "赵敏")).Status);

        // Other tests add records for this student, so the fetched list may hold more than the
        // seed, hence >= instead of equality.
        var seeded = server.Seed["records"]!.AsArray().Count(r => (int)r!["student_id"]! == int.Parse(zw.Id));
        Assert.True(zw.Records.Count >= seeded && seeded > 0);
        var recs = await ApiService.GetStudentRecordsAsync(zw.Id);
        Assert.Equal(zw.Records.Select(r => r.Id).Order(), recs.Select(r => r.Id).Order());
        // The per-student list holds the same records as the class listing, ordered newest first.
        Assert.Equal(recs.OrderByDescending(r => r.CreatedAt).Select(r => r.Id), recs.Select(r => r.Id));
        Assert.True(recs[0].CreatedAt > recs[^1].CreatedAt);
    }

    [Fact]
    public async Task Record_SingleAndBatch_ByRuleAndCustomScore()
    {
        await AsTeacher1();
        var a = await StudentOf(Cs1, "王强");
        var b = await StudentOf(Cs1, "刘洋");
        var byRule = await ApiService.AddRecordByRuleAsync(a.Id, "2");
        var custom = await ApiService.AddRecordCustomAsync(a.Id, -2, "课堂讲话");
        var mine = await ApiService.GetStudentRecordsAsync(a.Id);
        var r1 = mine.Single(r => r.Id == byRule);
        // Rule 2 carries score 3, and the record keeps the rule id and the acting teacher's id 2.
        // A custom score of 9 is refused.
        Assert.Equal((3, "作业优秀", "2", 2), (r1.Score, r1.Reason, r1.RuleId, r1.TeacherId));
        var r2 = mine.Single(r => r.Id == custom);
        Assert.Equal((-2, "课堂讲话", true), (r2.Score, r2.Reason, r2.IsCustomScore));
        await Assert.ThrowsAsync<ApiException>(() => ApiService.AddRecordCustomAsync(a.Id, 9, "太多"));

        // a.Id appears twice but only two record ids come back, one per distinct student.
        var batch = await ApiService.BatchAddByRuleAsync(new List<string> { a.Id, b.Id, a.Id }, "1");
        Assert.Equal(2, batch.Count);
        var batchCustom = await ApiService.BatchAddCustomAsync(new List<string> { a.Id, b.Id }, 4, "合作完成实验");
        Assert.Equal(2, batchCustom.Count);
        var bRecs = await ApiService.GetStudentRecordsAsync(b.Id);
        Assert.Contains(bRecs, r => batch.Contains(r.Id) && r.Score == 2 && r.Reason == "回答问题");
        Assert.Contains(bRecs, r => batchCustom.Contains(r.Id) && r.Score == 4 && r.Reason == "合作完成实验");
        Assert.Contains((await StudentOf(Cs1, "王强")).Records, r => r.Id == byRule);
    }

    [Fact]
    public async Task Record_UpdateAndDelete_OnlyByItsTeacher()
    {
        await AsTeacher1();
        var s = await StudentOf(Cs2, "周杰");   // class shared by teacher1 and counselor1
        var id = await ApiService.AddRecordByRuleAsync(s.Id, "1");
        // An update takes either a rule id or a custom score with a reason; switching to rule 4
        // gives -2, and switching to a custom score marks the record custom.
        await ApiService.UpdateRecordAsync(id, "4", null, null);
        Assert.Equal((-2, "迟到"), (await ApiService.GetStudentRecordsAsync(s.Id)).Where(r => r.Id == id).Select(r => (r.Score, r.Reason)).Single());
        await ApiService.UpdateRecordAsync(id, null, 3, "改判加分");
        var r = (await ApiService.GetStudentRecordsAsync(s.Id)).Single(x => x.Id == id);
        Assert.Equal((3, "改判加分", true), (r.Score, r.Reason, r.IsCustomScore));

        await AsCounselor();
        // counselor1 shares the class but did not make the record, so both delete and update are
        // refused and the record stays.
        await Assert.ThrowsAsync<ApiException>(() => ApiService.DeleteRecordAsync(id));
        await Assert.ThrowsAsync<ApiException>(() => ApiService.UpdateRecordAsync(id, "1", null, null));
        Assert.Contains(await ApiService.GetStudentRecordsAsync(s.Id), x => x.Id == id);
        await AsTeacher1();
        await ApiService.DeleteRecordAsync(id);
        Assert.DoesNotContain(await ApiService.GetStudentRecordsAsync(s.Id), x => x.Id == id);
    }

    [Fact]
    public async Task RecentRecords_FilteredByKindAndClass_WithTotal()
    {
        await AsTeacher1();
        var all = await ApiService.GetRecentRecordsPageAsync(60, new List<string> { Cs1 });
        Assert.NotEmpty(all.Records);
        Assert.All(all.Records, r => Assert.Equal(Cs1, r.ClassName));
        Assert.Equal(all.Records.Count, all.Total);
        var ded = await ApiService.GetRecentRecordsPageAsync(60, new List<string> { Cs1 }, RecordFilterKind.Deduction);
        // The deduction filter is applied by the server, and its Total counts only negative
        // records, matching the unfiltered page's count of negatives.
        Assert.True(ded.ServerFiltered);
        Assert.All(ded.Records, r => Assert.True(r.Score < 0));
        Assert.Equal(all.Records.Count(r => r.Score < 0), ded.Total);
        Assert.Equal(ded.Records.Count, ded.Total);
        var custom = await ApiService.GetRecentRecordsPageAsync(60, null, RecordFilterKind.Custom);
        Assert.NotEmpty(custom.Records);
        Assert.All(custom.Records, r => Assert.True(r.IsCustomScore && r.HasRuleIdField));
        Assert.DoesNotContain(custom.Records, r => r.ClassName == Sw1);   // not teacher1's class
        var week = await ApiService.GetRecentRecordsAsync(7);
        // The one-minute slack allows for time passing between the request and this check.
        Assert.All(week, r => Assert.True(r.CreatedAt >= DateTime.Now.AddDays(-7).AddMinutes(-1)));
    }

    [Fact]
    public async Task Rules_AddUpdateDelete()
    {
        await AsAdmin();
        await ApiService.AddRuleAsync("实验室卫生", 2);
        var rule = (await ApiService.GetRulesAsync()).Single(r => r.Name == "实验室卫生");
        // A positive score makes the rule a bonus, and a second rule with the same name is
        // refused.
        Assert.True(rule.IsBonus);
        await Assert.ThrowsAsync<ApiException>(() => ApiService.AddRuleAsync("实验室卫生", 1));
        await ApiService.UpdateRuleAsync(rule.Id, "实验室脏乱", -2);
        var changed = (await ApiService.GetRulesAsync()).Single(r => r.Id == rule.Id);
        Assert.Equal(("实验室脏乱", -2), (changed.Name, changed.Score));
        await ApiService.DeleteRuleAsync(rule.Id);
        Assert.DoesNotContain(await ApiService.GetRulesAsync(), r => r.Id == rule.Id);
        Assert.Contains(await ApiService.GetRulesAsync(), r => r.IsRecord);
    }

    [Fact]
    public async Task Teachers_ListActivityClassesCreate_AdminOnly()
    {
        await AsAdmin();
        var list = await ApiService.GetTeachersAsync();
        Assert.Equal("counselor", list.Single(t => t.Username == "counselor1").Role);
        // admin has just logged in, so its LastLogin is filled rather than the dash.
        Assert.NotEqual("—", list.Single(t => t.Username == "admin").LastLogin);
        var (name, acts) = await ApiService.GetTeacherActivityAsync(2, 5);
        Assert.Equal("teacher1", name);
        Assert.InRange(acts.Count, 1, 5);
        // Activity comes back newest first and at most as many entries as the limit of 5.
        Assert.Equal(acts.Select(a => a.Time).OrderDescending(), acts.Select(a => a.Time));
        Assert.Equal(new[] { 2, 3 }, await ApiService.GetTeacherClassesAsync(3));

        await ApiService.CreateTeacherAsync("teacher2", "pass1234", "teacher", new List<int> { 1 });
        // Creating the same username again fails even with an empty class list.
        await Assert.ThrowsAsync<ApiException>(() => ApiService.CreateTeacherAsync("teacher2", "pass1234", "teacher", new List<int>()));
        var t2 = (await ApiService.GetTeachersAsync()).Single(t => t.Username == "teacher2");
        Assert.Equal(new[] { 1 }, await ApiService.GetTeacherClassesAsync(t2.Id));
        await ApiService.SaveTeacherClassesAsync(t2.Id, new List<int> { 1, 3 });
        Assert.Equal(new[] { 1, 3 }, await ApiService.GetTeacherClassesAsync(t2.Id));

        await As("teacher2", "pass1234");
        // After reassignment to class ids 1 and 3, teacher2 sees Cs1 and Sw1, and as a non-admin
        // it cannot list teachers.
        Assert.Equal(new[] { Cs1, Sw1 }, (await ApiService.GetClassesAsync()).Select(c => c.ClassName));
        await Assert.ThrowsAsync<ApiException>(ApiService.GetTeachersAsync);
    }

    [Fact]
    public async Task Profile_SavedAndPasswordChanged_WrongOldRefused()
    {
        await AsAdmin();
        await ApiService.CreateTeacherAsync("pwuser", "old-pass1", "counselor", new List<int> { 3 });
        await As("pwuser", "old-pass1");
        await ApiService.UpdateProfileAsync("13911112222", "pw@school.example");
        var p = await ApiService.GetProfileAsync();
        Assert.Equal(("pwuser", "13911112222", "pw@school.example", "counselor"), (p.Username, p.Phone, p.Email, p.Role));
        // A wrong old password brings the server's message; after the change only the new password
        // logs in.
        var ex = await Assert.ThrowsAsync<ApiException>(() => ApiService.ChangePasswordAsync("wrong", "new-pass1"));
        Assert.Equal("原密码错误", ex.Message);
        await ApiService.ChangePasswordAsync("old-pass1", "new-pass1");
        await Assert.ThrowsAsync<ApiException>(() => ApiService.LoginAsync("pwuser", "old-pass1"));
        Assert.Equal("pwuser", (await ApiService.LoginAsync("pwuser", "new-pass1")).username);
    }

    [Fact]
    public async Task Student_AddEditMoveStatusDelete()
    {
        await AsCounselor();
        // The class, name and gender are enough to add a student, as the refused duplicate below
        // shows; adding the same name to the same class again fails.
        await ApiService.AddStudentAsync(Sw1, "孔明", "男", "2301399", "320102200501013999", "山东临沂", "13700000000",
            "", "3号楼301", "第9组", "卧龙", politicalStatus: "群众", ethnicity: "汉族", onlyChild: "否");
        var s = await StudentOf(Sw1, "孔明");
        Assert.Equal(("2301399", "山东临沂", "3号楼301", "卧龙", "群众", "否"), (s.StudentNumber, s.NativePlace, s.Dormitory, s.Nickname, s.PoliticalStatus, s.OnlyChild));
        await Assert.ThrowsAsync<ApiException>(() => ApiService.AddStudentAsync(Sw1, "孔明", "男"));

        await ApiService.UpdateStudentAsync(s.Id, "孔明", "男", s.IdNumber, "13700000001", s.StudentNumber, s.NativePlace,
            "班长", s.Dormitory, s.GroupName, "孔明", ethnicity: "汉族");
        // The duty update replaces the ClassRoles value set by UpdateStudentAsync just before.
        await ApiService.UpdateStudentDutyAsync(s.Id, "班长,团支书");
        s = await StudentOf(Sw1, "孔明");
        Assert.Equal(("13700000001", "班长,团支书", "孔明", "2301399"), (s.Phone, s.ClassRoles, s.Nickname, s.StudentNumber));

        await ApiService.SetStudentStatusAsync(s.Id, "leave", 2);
        s = await StudentOf(Sw1, "孔明");
        Assert.Equal("leave", s.Status);
        // A leave of 2 sets StatusUntilTime about two hours ahead; the window of ±0.1 hours allows
        // for timing.
        Assert.InRange(s.StatusUntilTime!.Value, DateTime.Now.AddHours(1.9), DateTime.Now.AddHours(2.1));
        await ApiService.SetStudentStatusAsync(s.Id, "normal");
        Assert.Equal("normal", (await StudentOf(Sw1, "孔明")).Status);

        var rec = await ApiService.AddRecordByRuleAsync(s.Id, "3");
        await ApiService.MoveStudentAsync(s.Id, Cs2);
        Assert.DoesNotContain(await ApiService.GetStudentsAsync(Sw1), x => x.Id == s.Id);
        // Moving keeps the student's records, and counselor1 cannot move a student into Cs1.
        Assert.Contains((await StudentOf(Cs2, "孔明")).Records, r => r.Id == rec);
        await Assert.ThrowsAsync<ApiException>(() => ApiService.MoveStudentAsync(s.Id, Cs1));   // not counselor1's class

        await ApiService.DeleteStudentAsync(s.Id);
        Assert.DoesNotContain(await ApiService.GetStudentsAsync(Cs2), x => x.Id == s.Id);
        var (_, acts) = await ApiService.GetTeacherActivityAsync(3, 100);
        // Deleting the student keeps the activity entry but flags it StudentDeleted.
        Assert.True(acts.Single(a => a.RecordId == rec).StudentDeleted);
    }

    [Fact]
    public async Task Export_LogAndScores_FromSeededRecords()
    {
        await AsTeacher1();
        string from = DateTime.Today.AddDays(-60).ToString("yyyy-MM-dd"), to = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        // Expected: teacher1's seeded records of 计科2301 up to yesterday (records made by other tests are today's).
        var rules = server.Seed["rules"]!.AsArray().ToDictionary(r => (int)r!["id"]!, r => ((int)r!["score"]!, (string)r["name"]!));
        var names = server.Seed["students"]!.AsArray().Where(s => (int)s!["class_id"]! == 1).ToDictionary(s => (int)s!["id"]!, s => (string)s!["name"]!);
        var mine = server.Seed["records"]!.AsArray().Select(r => r!.AsObject())
            .Where(r => (int)r["teacher_id"]! == 2 && names.ContainsKey((int)r["student_id"]!))
            .Select(r => (name: names[(int)r["student_id"]!],
                          at: server.LoadedAt.AddDays(-(int)r["days_ago"]!).AddMinutes(-(int)r["minutes"]!),
                          score: r["rule_id"] is { } id ? rules[(int)id].Item1 : (int)r["custom_score"]!,
                          reason: r["rule_id"] is { } id2 ? rules[(int)id2].Item2 : (string)r["custom_reason"]!))
            .Where(r => r.at.Date <= DateTime.Today.AddDays(-1)).ToList();
        Assert.NotEmpty(mine);

        var scores = await ApiService.ExportScoresAsync(Cs1, from, to);
        Assert.Equal(names.Values.Order(), scores.Select(s => s.name).Order());
        // Plus sums the positive scores, minus the negatives and total all of them; scores 3, -2
        // and 2 give (5, -2, 3).
        foreach (var (name, plus, minus, total) in scores)
        {
            var own = mine.Where(r => r.name == name).Select(r => r.score).ToList();
            Assert.Equal((own.Where(x => x > 0).Sum(), own.Where(x => x < 0).Sum(), own.Sum()), (plus, minus, total));
        }

        var (students, dates, data) = await ApiService.ExportLogAsync(Cs1, from, to);
        // The 60 dates run from 60 days ago through yesterday. Entries are keyed name_date, and
        // each holds reason(score) with an explicit sign, such as 迟到(-2) or 作业优秀(+3).
        Assert.Equal(8, students.Count);
        Assert.Equal(60, dates.Count);
        Assert.Equal(mine.Select(r => $"{r.name}_{r.at:yyyy-MM-dd}").Distinct().Order(), data.Keys.Order());
        foreach (var r in mine)
            Assert.Contains($"{r.reason}({r.score:+0;-0;0})", data[$"{r.name}_{r.at:yyyy-MM-dd}"]);
    }

    [Fact]
    public async Task Honours_MetaCreateUpdateSummaryDelete()
    {
        await AsAdmin();
        var meta = await ApiService.GetHonorsMetaAsync();
        // There are four levels and three grades, and a national second-grade award scores 8.
        Assert.Equal((4, 3, 8), (meta.Levels.Count, meta.Grades.Count, meta.Score("national", "second")));
        var stu = await StudentOf(Cs1, "李娜");
        var h = await ApiService.CreateHonorAsync(new Honor { StudentId = stu.Id, Title = "省职业技能大赛", Level = "provincial", Grade = "first", AwardedDate = "2025-05-01" });
        // A provincial first-grade award scores 9 and counts as one moon, and the student's
        // HonorScore and HonorMoon reflect it.
        Assert.Equal((9, "省级", "一等奖"), (h.Score, h.LevelLabel, h.GradeLabel));
        var (honors, total, sun, moon, star) = await ApiService.GetStudentHonorsAsync(stu.Id);
        Assert.Equal((1, 9, 0, 1, 0), (honors.Count, total, sun, moon, star));
        Assert.Equal((9, 1), ((await StudentOf(Cs1, "李娜")).HonorScore, (await StudentOf(Cs1, "李娜")).HonorMoon));

        h.Level = "city"; h.Grade = "third"; h.Note = "改为市级";
        var u = await ApiService.UpdateHonorAsync(h);
        // Changing to city third rescores the award to 2, and an unknown level is refused.
        Assert.Equal((2, "市级", "改为市级"), (u.Score, u.LevelLabel, u.Note));
        h.Level = "galactic";
        await Assert.ThrowsAsync<ApiException>(() => ApiService.UpdateHonorAsync(h));

        var sum = await ApiService.GetHonorsSummaryAsync(new List<string> { Cs1 });
        var row = sum.Single(x => x.Honor.Id == h.Id);
        Assert.Equal(("李娜", Cs1, 2), (row.StudentName, row.ClassName, row.Honor.Score));
        // The summary holds only honours of the requested classes.
        Assert.DoesNotContain(sum, x => x.ClassName != Cs1);

        await ApiService.DeleteHonorAsync(h.Id);
        Assert.Empty((await ApiService.GetStudentHonorsAsync(stu.Id)).honors);
    }

    [Fact]
    public async Task Avatar_OwnPhotoElseGenderDefault()
    {
        await AsAdmin();
        var boy = await StudentOf(Cs1, "黄磊");
        var girl = await StudentOf(Cs1, "陈静");
        CacheService.EnsureDirs();
        // Deleting the cached default images makes the next lookups fetch them again from storage.
        foreach (var f in new[] { "default_彭于晏.jpg", "default_刘亦菲.png" })
            File.Delete(Path.Combine(CacheService.CacheDir, f));

        var boyDefault = await AvatarService.GetAvatarBytesAsync(boy, forceReload: true);
        // Without an own photo this boy gets the JPEG default, starting FF D8, which is the same
        // bytes as the stored photos/ object. The girl gets the PNG default.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, boyDefault![..2]);
        Assert.Equal(await OssService.GetObjectAsync("photos/彭于晏.jpg"), boyDefault);
        var girlDefault = await AvatarService.GetAvatarBytesAsync(girl, forceReload: true);
        Assert.Equal("PNG"u8.ToArray(), girlDefault![1..4]);

        var own = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // An own photo at photos/<class>_<name>.png takes priority; once it is deleted, the
        // default comes back.
        Assert.True(await OssService.PutObjectAsync($"photos/{Cs1}_黄磊.png", own, "image/png"));
        Assert.Equal(own, await AvatarService.GetAvatarBytesAsync(boy, forceReload: true));
        await OssService.DeleteObjectAsync($"photos/{Cs1}_黄磊.png");
        await OssService.DeleteObjectAsync($"photos/{Cs1}_黄磊.png");   // missing key is no error
        Assert.Null(await OssService.GetObjectAsync($"photos/{Cs1}_黄磊.png"));
        Assert.Equal(boyDefault, await AvatarService.GetAvatarBytesAsync(boy, forceReload: true));
    }

    /// <summary>
    /// CheckIn posts as a phone, building the code from the session's prefix, token and secret for
    /// the given time slot.
    /// </summary>
    private async Task<HttpResponseMessage> CheckIn(ExamSigninService.SessionResult s, int slot, string no) =>
        await Phone.PostAsJsonAsync(server.Base + "/api/exam/scanin/checkin",
            new { code = ScaninCodeService.BuildCode(s.Prefix, s.Token, s.Secret, slot), student_no = no, student_name = "" });

    [Fact]
    public async Task ExamSignin_CreateCheckInListClose()
    {
        var deadline = DateTime.Now.AddMinutes(20).ToString("HH:mm");
        var s = await ExamSigninService.CreateSessionAsync(server.Exam, new List<string> { Cs1, Cs2 }, deadline, "", 2, "teacher1", 4, 2, 1);
        Assert.Equal(new[] { Cs1, Cs2 }, s.ClassNames);
        // The session comes back with the deadline as given, 5-second slots and prefix EZS1.
        Assert.Equal((deadline, 5, "EZS1"), (s.Deadline, s.SlotSeconds, s.Prefix));
        Assert.NotEmpty(s.Secret);

        // Codes from the current or the previous slot are accepted. A second check-in, a code four
        // slots old, a wrong secret and any check-in after closing are refused.
        Assert.True((await CheckIn(s, ScaninCodeService.CurrentSlot(), "2301103")).IsSuccessStatusCode);
        Assert.True((await CheckIn(s, ScaninCodeService.CurrentSlot() - 1, "2302201")).IsSuccessStatusCode);
        Assert.False((await CheckIn(s, ScaninCodeService.CurrentSlot(), "2301103")).IsSuccessStatusCode);   // twice
        Assert.False((await CheckIn(s, ScaninCodeService.CurrentSlot() - 4, "2301104")).IsSuccessStatusCode);   // stale code
        var forged = new ExamSigninService.SessionResult { Prefix = s.Prefix, Token = s.Token, Secret = "not-the-secret" };
        Assert.False((await CheckIn(forged, ScaninCodeService.CurrentSlot(), "2301104")).IsSuccessStatusCode);

        var status = await ExamSigninService.GetStatusAsync(server.Exam, s.Token);
        Assert.Equal((2, 8), (status.Signed, status.Total));
        // Signed counts only the two accepted check-ins, each scoring 4 in this session.
        Assert.Equal(new[] { ("2301103", "王强", 4), ("2302201", "周杰", 4) }, status.Items.Select(i => (i.StudentNo, i.StudentName, i.Score)));
        await AsTeacher1();   // the check-in's points stand in the student's records under the owner teacher
        Assert.Contains(await ApiService.GetStudentRecordsAsync((await StudentOf(Cs1, "王强")).Id),
            r => r.TeacherId == 2 && r.Score == 4 && r.Reason == status.Items[0].Reason);

        await ExamSigninService.CloseSessionAsync(server.Exam, s.Token);
        Assert.False((await CheckIn(s, ScaninCodeService.CurrentSlot(), "2301104")).IsSuccessStatusCode);
        Assert.Equal(2, (await ExamSigninService.GetStatusAsync(server.Exam, s.Token)).Signed);

        var badKey = new ScaninSettings { ExamBaseUrl = server.Base, DeviceSecret = "wrong" };
        // A wrong DeviceSecret makes session creation fail.
        await Assert.ThrowsAnyAsync<Exception>(() => ExamSigninService.CreateSessionAsync(badKey, new List<string> { Cs1 }, deadline, "", 2, "teacher1"));
    }

    [Fact]
    public async Task ExamSignin_LoginForgottenByServer_RefusedOnceThenLogsInAgain()
    {
        // An exam server of its own, started again on the same address: it no longer knows the login.
        var app = ClassMasterServer.StubServer.Build("http://127.0.0.1:0");
        await app.StartAsync();
        var exam = new ScaninSettings { ExamBaseUrl = app.Urls.First() };
        var deadline = DateTime.Now.AddMinutes(20).ToString("HH:mm");
        var s = await ExamSigninService.CreateSessionAsync(exam, new List<string> { Cs1 }, deadline, "", 2, "teacher1");
        await app.DisposeAsync();
        app = ClassMasterServer.StubServer.Build(exam.ExamBaseUrl);
        await app.StartAsync();
        try
        {
            // The restarted server refuses the first call made with the old login; the next
            // CreateSessionAsync logs in again and works.
            await Assert.ThrowsAnyAsync<Exception>(() => ExamSigninService.GetStatusAsync(exam, s.Token));
            s = await ExamSigninService.CreateSessionAsync(exam, new List<string> { Cs1 }, deadline, "", 2, "teacher1");
            Assert.Equal(0, (await ExamSigninService.GetStatusAsync(exam, s.Token)).Signed);
        }
        finally { await app.DisposeAsync(); }
    }

    [Fact]
    public async Task ExamSignin_LateCheckInScoresLow()
    {
        var s = await ExamSigninService.CreateSessionAsync(server.Exam, new List<string> { Sw1 }, DateTime.Now.AddMinutes(4).ToString("HH:mm"), "", 3, "counselor1");
        Assert.True((await CheckIn(s, ScaninCodeService.CurrentSlot(), "2301301")).IsSuccessStatusCode);
        // The deadline is only four minutes away, and the check-in scores just 1.
        Assert.Equal(1, (await ExamSigninService.GetStatusAsync(server.Exam, s.Token)).Items.Single().Score);
    }

    [Fact]
    public async Task Appeals_ReviewAndCancel()
    {
        // Appeal 1 can be reviewed once only, and only teacher1 may cancel appeal 2. Cancelling
        // removes the appealed record from both the student's list and the recent list, and a
        // second cancel fails with a message containing 已取消.
        Assert.Contains("\"status\":\"rejected\"", await ExamAppealService.ReviewAsync(1, "teacher1", "rejected", "核实无误"));
        await Assert.ThrowsAnyAsync<Exception>(() => ExamAppealService.ReviewAsync(1, "teacher1", "accepted", ""));   // already reviewed
        await Assert.ThrowsAnyAsync<Exception>(() => ExamAppealService.CancelAsync(2, "counselor1", ""));   // someone else's
        await AsTeacher1();
        var appealed = server.Seed["appeals"]![1]!["record_id"]!.ToString();   // 周杰's deduction
        Assert.Contains(await ApiService.GetStudentRecordsAsync("9"), r => r.Id == appealed);
        await ExamAppealService.CancelAsync(2, "teacher1", "扣分老师核实后取消");
        Assert.DoesNotContain(await ApiService.GetStudentRecordsAsync("9"), r => r.Id == appealed);
        Assert.DoesNotContain(await ApiService.GetRecentRecordsAsync(30), r => r.Id == appealed);
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => ExamAppealService.CancelAsync(2, "teacher1", ""));
        Assert.Contains("已取消", ex.Message);
    }

    /// <summary>
    /// Pct keeps the last reported value so the test can check that the download ends at 100.
    /// </summary>
    private sealed class Pct : IProgress<int> { public int Last = -1; public void Report(int v) => Last = v; }

    [Fact]
    public async Task Update_CheckFindsNewerVersion_DownloadGetsPackage()
    {
        var info = await UpdateService.CheckAsync();
        Assert.NotNull(info);
        Assert.Equal(("9.9.9", false, "lite"), (info!.Version, info.Force, info.PackageName));   // ClassMasterWPF.dll sits beside the tests
        Assert.StartsWith(server.Base + "/", info.DownloadUrl);
        var pct = new Pct();
        await UpdateService.DownloadAsync(info, pct);
        Assert.Equal(100, pct.Last);
        var zip = Path.Combine(UpdateService.WorkDir, "update.zip");
        // The downloaded update.zip in WorkDir matches the manifest's Size and contains
        // ClassMasterWPF.dll.
        Assert.Equal(info.Size, new FileInfo(zip).Length);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Contains(archive.Entries, e => e.Name == "ClassMasterWPF.dll");

        info.DownloadUrl = server.Base + "/updates/missing.zip";
        // A missing package and a manifest without a version both raise UpdateException.
        await Assert.ThrowsAsync<UpdateException>(() => UpdateService.DownloadAsync(info, pct));
        UpdateService.ManifestUrl = server.Base + "/api/rules";   // JSON without a version
        await Assert.ThrowsAsync<UpdateException>(() => UpdateService.CheckAsync());
    }
}
