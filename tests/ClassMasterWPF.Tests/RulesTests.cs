/*
 * Unit tests for the client's helper rules, each checked against fixed inputs and expected values.
 * Some tests use real files. The custom score store lives in the working directory and is deleted
 * before and after its test. The last-pick and phone-bag stores use a fresh GUID key, and files
 * containing that key are removed from .classmaster_seats in the user profile afterwards. The
 * scan-in test checks one exact signed code, so any change to the signing breaks it.
 */
using System.Text;
using ClassMasterWPF.Helpers;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using Xunit;

namespace ClassMasterWPF.Tests;

/// <summary>The rules the jobs rest on: filters, honour scores, settings, local stores, ordering, masking, seat bands, scan-in codes.</summary>
public class RulesTests
{
    /// <summary>
    /// By default the record is a rule record. Pass an empty ruleId to make a custom one.
    /// </summary>
    private static RecordItem Rec(int score, string ruleId = "r1") => new() { Score = score, RuleId = ruleId };

    [Fact]
    public void RecordFilter_KeepsOnlyMatchingKinds()
    {
        // Scores -2, 1, 2 and 3 carry a rule id and 4 has none. Deduction keeps -2, AtLeast2 keeps
        // 2, 3 and 4, AtLeast3 keeps 3 and 4, and Custom keeps only the 4 with no rule.
        var recs = new List<RecordItem> { Rec(-2), Rec(1), Rec(2), Rec(3), Rec(4, "") };
        Assert.Equal(5, RecordFilter.CountAfter(recs, RecordFilterKind.All));
        Assert.Equal(new[] { -2 }, RecordFilter.Apply(recs, RecordFilterKind.Deduction).Select(r => r.Score));
        Assert.Equal(new[] { 2, 3, 4 }, RecordFilter.Apply(recs, RecordFilterKind.AtLeast2).Select(r => r.Score));
        Assert.Equal(new[] { 3, 4 }, RecordFilter.Apply(recs, RecordFilterKind.AtLeast3).Select(r => r.Score));
        Assert.Equal(new[] { 4 }, RecordFilter.Apply(recs, RecordFilterKind.Custom).Select(r => r.Score));
        Assert.Equal("custom", ApiService.FilterKey(RecordFilterKind.Custom));
    }

    [Fact]
    public void HonorMeta_ScoresFromMatrix_ZeroWhenMissing()
    {
        // The matrix maps level to grade to score. A missing grade or a missing level both give 0.
        var meta = new HonorMeta { Matrix = { ["national"] = new() { ["first"] = 8, ["second"] = 6 } } };
        Assert.Equal(6, meta.Score("national", "second"));
        Assert.Equal(0, meta.Score("national", "third"));
        Assert.Equal(0, meta.Score("city", "first"));
    }

    [Fact]
    public void CardSettings_FromJson_MovesOldRoomNamesAndClamps()
    {
        // CardWidth 1000 and NameFontSize 2 are out of range and should clamp to 300 and 8. The
        // old room name 实训室 should be renamed in both PreferredClassroom and RoomColors. The
        // unknown room should be dropped, and rooms absent from the file filled in from
        // RoomCatalog.DefaultColors.
        var s = CardSettings.FromJson("""
            {"CardWidth": 1000, "NameFontSize": 2, "PreferredClassroom": "实训室",
             "RoomColors": {"实训室": "#000000", "不存在的教室": "#111111"}}
            """);
        Assert.Equal(300, s.CardWidth);
        Assert.Equal(8, s.NameFontSize);
        Assert.Equal("实训室706（3+3+3）", s.PreferredClassroom);
        Assert.Equal("#000000", s.RoomColors["实训室706（3+3+3）"]);
        Assert.False(s.RoomColors.ContainsKey("实训室"));
        Assert.False(s.RoomColors.ContainsKey("不存在的教室"));
        Assert.Equal(RoomCatalog.DefaultColors["知行楼（4+4）"], s.RoomColors["知行楼（4+4）"]);
        Assert.True(s.AvatarSize <= s.MaxAvatarSide);

        // A saved avatar size survives the round trip, and 恢复默认 puts it back too.
        s.CardWidth = 120; s.CardHeight = 200; s.AvatarSize = 60;
        Assert.Equal(60, CardSettings.FromJson(s.ToJson()).AvatarSize);
        // AvatarSize is set to 50 between the two resets. The second reset must put it back to
        // MaxAvatarSide, not keep the user's value.
        s.ResetToDefaults();
        s.AvatarSize = 50;
        s.ResetToDefaults();
        Assert.Equal(s.MaxAvatarSide, s.AvatarSize);
    }

    [Fact]
    public void CustomScoreStore_UpsertRenameDelete()
    {
        // The file is deleted first so the store starts empty, and deleted again in finally so the
        // run leaves nothing behind.
        var file = Path.Combine(Environment.CurrentDirectory, "custom_scores.json");
        File.Delete(file);
        try
        {
            CustomScoreStore.Upsert(new CustomScorePreset { Name = "回答问题", Value = 2 });
            CustomScoreStore.Upsert(new CustomScorePreset { Name = "迟到", Value = -1 });
            // Upserting an existing name replaces its value, so 回答问题 keeps one entry and ends at
            // 3.
            CustomScoreStore.Upsert(new CustomScorePreset { Name = "回答问题", Value = 3 });
            Assert.Equal(new[] { ("回答问题", 3), ("迟到", -1) }, CustomScoreStore.LoadAll().Select(p => (p.Name, p.Value)));
            CustomScoreStore.Rename("回答问题", new CustomScorePreset { Name = "积极回答", Value = 3 });
            // The renamed preset is expected after 迟到, not in its old first place.
            Assert.Equal(new[] { "迟到", "积极回答" }, CustomScoreStore.LoadAll().Select(p => p.Name));
            CustomScoreStore.Delete("迟到");
            Assert.Equal(new[] { "积极回答" }, CustomScoreStore.LoadAll().Select(p => p.Name));
            // Broken JSON makes LoadAll return an empty list instead of throwing.
            File.WriteAllText(file, "{broken");
            Assert.Empty(CustomScoreStore.LoadAll());
            // A file that can't be read is left as it is: an edit doesn't write the empty list over it.
            CustomScoreStore.Upsert(new CustomScorePreset { Name = "迟到", Value = -1 });
            CustomScoreStore.Delete("积极回答");
            Assert.Equal("{broken", File.ReadAllText(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void LastPickAndPhoneBagStores_RoundTripPerKey()
    {
        // A fresh GUID key keeps these files apart from real data and from earlier runs.
        var key = "test_" + Guid.NewGuid().ToString("N");
        // Duplicates and the empty id are expected to drop out, leaving {1, 2}. Keys are kept
        // apart, so "/b" loads empty.
        LastPickStore.Save(key + "/a", new[] { "1", "2", "2", "" });
        Assert.Equal(new HashSet<string> { "1", "2" }, LastPickStore.Load(key + "/a"));
        Assert.Empty(LastPickStore.Load(key + "/b"));

        PhoneBagStore.Save(key, new[] { "s1", "s3" });
        Assert.Equal(new HashSet<string> { "s1", "s3" }, PhoneBagStore.Load(key));
        PhoneBagStore.Clear(key);
        Assert.Empty(PhoneBagStore.Load(key));
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".classmaster_seats");
        foreach (var f in Directory.GetFiles(dir, "*" + key + "*")) File.Delete(f);
    }

    [Fact]
    public void ClassOrder_SortsByFirstNumberThenText()
    {
        // Names order by their first number (812 < 2301 < 9011), equal numbers fall back to the
        // text, and names with no number go last.
        var names = new List<string> { "计科9011", "无编号", "计科812", "软件812", "计科2301" };
        names.Sort(ClassOrder.Compare);
        Assert.Equal(new[] { "计科812", "软件812", "计科2301", "计科9011", "无编号" }, names);
    }

    [Fact]
    public void PinyinHelper_FirstLetterOfHanAndLatin()
    {
        // Registers the legacy code-page encodings, which .NET Core does not include by default,
        // before any Han lookup.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Assert.Equal('Z', PinyinHelper.GetFirstLetter("张三"));
        Assert.Equal('W', PinyinHelper.GetFirstLetter("王五"));
        // The asserts expect a leading digit to be skipped and the first Latin letter upper-cased,
        // and an empty string to give '#'.
        Assert.Equal('A', PinyinHelper.GetFirstLetter("1anna"));
        Assert.Equal('#', PinyinHelper.GetFirstLetter(""));
    }

    [Fact]
    public void Privacy_MasksTailAndRecognisesUnchangedMask()
    {
        // An 18-character ID keeps its first 14 characters and masks the last 4. A 3-character ID
        // is masked entirely.
        var id = "110101200803151234";
        var shown = Privacy.MaskIdNumber(id);
        Assert.Equal("11010120080315****", shown);
        // A leading space is tolerated, so a mask sent back unchanged is recognised, while a
        // different tail counts as a real edit.
        Assert.True(Privacy.IsUnchangedMasked(" " + shown, id));
        Assert.False(Privacy.IsUnchangedMasked("110101200803159999", id));
        Assert.Equal("***", Privacy.MaskIdNumber("123"));
    }

    [Fact]
    public void SeatBandPlanner_SplitsColumnsAndMeasuresBands()
    {
        // 10 columns in 3 bands give band sizes 4, 3 and 3, with the extra column in the first
        // band. With only 2 columns, just 2 bands come back.
        Assert.Equal(new[] { (0, 3), (4, 6), (7, 9) }, SeatBandPlanner.Split(10, 3));
        Assert.Equal(new[] { (0, 0), (1, 1) }, SeatBandPlanner.Split(2, 3));
        // Group widths 2, 4 and 2 start at columns 0, 2 and 6.
        var starts = SeatBandPlanner.GroupStartColumns(new[] { 2, 4, 2 });
        Assert.Equal(new HashSet<int> { 0, 2, 6 }, starts);
        // The expected value for 8 columns at size 60 with 3 group starts is 8*64 + 3*18 = 566.
        Assert.Equal(8 * 64 + 3 * 18, SeatBandPlanner.RowWidth(8, starts, 60));
    }

    [Fact]
    public void ScaninCode_SignsTokenAndSlotWithSecret()
    {
        // The code reads prefix.token.slot followed by a signature. The literal pins the exact
        // output for these inputs, and the next line shows that a different slot gives a different
        // code.
        Assert.Equal("EZS1.tok.12345.4c0b42e5cebbe115", ScaninCodeService.BuildCode("EZS1", "tok", "sec", 12345));
        Assert.NotEqual(ScaninCodeService.BuildCode("EZS1", "tok", "sec", 12346), ScaninCodeService.BuildCode("EZS1", "tok", "sec", 12345));
        // The range allows one slot less because the slot can roll over between CurrentSlot and
        // the later UtcNow reads.
        Assert.InRange(ScaninCodeService.CurrentSlot(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / ScaninCodeService.SlotSeconds - 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / ScaninCodeService.SlotSeconds);
    }
}
