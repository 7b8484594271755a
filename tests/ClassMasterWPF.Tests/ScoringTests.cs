/*
 * Tests how StudentViewModel derives totals, status texts, leave countdowns and birthdays from a
 * Student. It also covers which RecordRow entries the signed-in user may change, and how
 * ScoreDialogViewModel sorts rules and takes values from a preset. The Session collection keeps
 * these tests from running alongside others that set the static Session.
 */
using System.IO;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;
using Xunit;

namespace ClassMasterWPF.Tests;

[Collection("Session")]
public class ScoringTests
{
    /// <summary>
    /// Stu wraps one student whose records carry the given scores; by default the status string is
    /// empty, which the view model reports as "normal".
    /// </summary>
    private static StudentViewModel Stu(string status = "", string until = "", string idNumber = "", params int[] scores) =>
        new(new Student
        {
            Id = "s1", Name = "张三", Status = status, StatusUntil = until, IdNumber = idNumber,
            Records = scores.Select(s => new RecordItem { Score = s }).ToList(),
        });

    [Fact]
    public void Totals_SplitBonusAndPenalty()
    {
        var s = Stu(scores: new[] { 3, 2, -1, 0 });
        // 3 + 2 make the bonus 5, -1 is the penalty, and 0 counts in neither, giving a total of 4.
        Assert.Equal((4, 5, -1), (s.TotalScore, s.BonusScore, s.PenaltyScore));
    }

    [Fact]
    public void StatusTexts_LeaveRemainingAndOthers()
    {
        string At(TimeSpan d) => DateTime.Now.Add(d).ToString("yyyy-MM-dd HH:mm:ss");
        // A deadline 90.5 minutes ahead shows as 1 小时 30 分, 40 seconds still shows as 1 分钟, and a
        // past deadline gives LeaveLeft of zero rather than a negative span.
        var leave = Stu("leave", At(TimeSpan.FromMinutes(90.5)));
        Assert.Equal(("请假", false, 0.55), (leave.StatusLabel, leave.IsNormal, leave.CardOpacity));
        Assert.Equal("1 小时 30 分", leave.StatusRemaining);
        Assert.Contains("剩余 1 小时 30 分", leave.StatusTip);
        Assert.Equal("1 分钟", Stu("leave", At(TimeSpan.FromSeconds(40))).StatusRemaining);
        var overdue = Stu("leave", At(TimeSpan.FromMinutes(-5)));
        Assert.Equal((TimeSpan?)TimeSpan.Zero, overdue.LeaveLeft);
        Assert.Equal("请假中，即将自动恢复在读", overdue.StatusTip);
        Assert.Null(Stu("suspend").LeaveLeft);
        Assert.Equal(("休学", false), (Stu("suspend").StatusLabel, Stu("suspend").IsNormal));
        Assert.Equal(("", true, "normal"), (Stu().StatusLabel, Stu().IsNormal, Stu().Status));
    }

    [Fact]
    public void Birthday_ReadFromIdNumber()
    {
        // The eight digits after the first six are read as a birth date, and only today's month
        // and day match; a ten-character number is too short and never counts.
        Assert.True(Stu(idNumber: "110101" + "2005" + DateTime.Now.ToString("MMdd") + "0012").IsBirthday);
        Assert.False(Stu(idNumber: "110101" + "2005" + DateTime.Now.AddDays(1).ToString("MMdd") + "0012").IsBirthday);
        Assert.False(Stu(idNumber: "1101012005").IsBirthday);
    }

    [Fact]
    public void RecordRow_OnlyOwnWithin30Days()
    {
        Session.Username = "teacher1";
        RecordRow Row(string t, int days) => new(new RecordItem { TeacherName = t, CreatedAt = DateTime.Now.AddDays(-days) });
        // Only the signed-in user's own records younger than 30 days may be changed: 29 days
        // passes, 31 fails, and another teacher's record fails even at one day old.
        Assert.True(Row("teacher1", 29).CanDelete);
        Assert.True(Row("teacher1", 29).CanEdit);
        Assert.False(Row("teacher1", 31).CanDelete);
        Assert.False(Row("admin", 1).CanEdit);
    }

    [Fact]
    public void ScoreDialog_GroupsRulesAndFillsFromPreset()
    {
        var rules = new List<Rule>
        {
            new() { Id = "a", Score = 3 }, new() { Id = "b", Score = -5 }, new() { Id = "c", Score = 1 },
            new() { Id = "d", Score = 0 }, new() { Id = "e", Score = -1 },
        };
        var vm = new ScoreDialogViewModel(Stu(), rules);
        // Bonus rules come out smallest first (1 then 3), penalties smallest deduction first (-1
        // then -5), and zero-score rules land in RecordRules.
        Assert.Equal(new[] { "c", "a" }, vm.BonusRules.Select(r => r.Id));
        Assert.Equal(new[] { "e", "b" }, vm.PenaltyRules.Select(r => r.Id));
        Assert.Equal(new[] { "d" }, vm.RecordRules.Select(r => r.Id));

        // A preset of -3 puts its magnitude "3" into CustomScore and its name into Remark.
        vm.SelectedPreset = new CustomScorePreset { Name = "迟到", Value = -3 };
        Assert.Equal(("3", "迟到"), (vm.CustomScore, vm.Remark));
    }
}
