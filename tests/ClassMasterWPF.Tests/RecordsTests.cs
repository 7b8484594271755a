/*
 * Unit tests for three record view models. EditRecordViewModel sorts rule buttons into bonus,
 * penalty and zero-score lists and fills the custom boxes from the record. RuleManagerViewModel
 * fills its form from the selected rule. StudentRecordsVm filters its cached records and limits
 * its row commands by teacher and by the record's age. The class is in the "Session" collection
 * because one test sets the shared static Session.Username, and xUnit does not run tests in the
 * same collection in parallel.
 */
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.ViewModels;
using ClassMasterWPF.Views;
using Xunit;

namespace ClassMasterWPF.Tests;

[Collection("Session")]
public class RecordsTests
{
    /// <summary>
    /// Dates the record daysAgo days before now. hasField sets HasRuleIdField, which the filter
    /// test turns off. The teacher defaults to "t1", the name the command test puts in
    /// Session.Username.
    /// </summary>
    private static RecordItem Rec(string id, int score, string ruleId = "", bool hasField = true, string teacher = "t1", int daysAgo = 1) =>
        new() { Id = id, Score = score, RuleId = ruleId, HasRuleIdField = hasField, TeacherName = teacher, CreatedAt = DateTime.Now.AddDays(-daysAgo) };

    [Fact]
    public void EditRecord_SortsRuleButtons_AndSeedsCustomFromRecord()
    {
        // The scores are 3, -1, 0, 1, -4 and 0. The asserts expect the bonus rules as d(1) then
        // a(3), the penalty rules as b(-1) then e(-4), and the zero-score rules c and f in list
        // order.
        var rules = new List<Rule>
        {
            new() { Id = "a", Score = 3 }, new() { Id = "b", Score = -1 }, new() { Id = "c", Score = 0 },
            new() { Id = "d", Score = 1 }, new() { Id = "e", Score = -4 }, new() { Id = "f", Score = 0 },
        };
        var vm = new EditRecordViewModel(new RecordItem { Score = -3, Reason = "迟到" }, rules);
        Assert.Equal(new[] { "d", "a" }, vm.BonusRules.Select(r => r.Id));
        Assert.Equal(new[] { "b", "e" }, vm.PenaltyRules.Select(r => r.Id));
        Assert.Equal(new[] { "c", "f" }, vm.RecordRules.Select(r => r.Id));
        // a custom record seeds the magnitude and its reason; a rule record leaves the boxes empty
        Assert.Equal(("3", "迟到"), (vm.CustomScore, vm.Remark));
        var byRule = new EditRecordViewModel(new RecordItem { Score = 2, RuleId = "a", Reason = "x" }, rules);
        Assert.Equal(("", ""), (byRule.CustomScore, byRule.Remark));
    }

    [Fact]
    public void RuleManager_SelectingRuleFillsFormWithMagnitudeAndType()
    {
        var vm = new RuleManagerViewModel();
        // A score of -3 should fill the form as the magnitude "3", with TypeIsBonus false and
        // index 1.
        vm.SelectedRule = new Rule { Id = "1", Name = "迟到", Score = -3 };
        Assert.Equal(("迟到", "3", false, 1), (vm.Name, vm.ScoreText, vm.TypeIsBonus, vm.TypeIsBonusIndex));
        vm.TypeIsBonusIndex = 0;
        Assert.True(vm.TypeIsBonus);
        // Clearing the selection is expected to leave the form as it was.
        vm.SelectedRule = null;
        Assert.Equal("迟到", vm.Name);
    }

    [Fact]
    public void StudentRecords_SetRecordsAppliesFilter_AndCustomFilterNeedsRuleIdField()
    {
        // The four callbacks do nothing here, because this test only checks filtering.
        var vm = new StudentRecordsVm(_ => Task.CompletedTask, () => Task.CompletedTask, _ => Task.CompletedTask, _ => Task.CompletedTask);
        // The filter is set before any records exist, and SetRecords applies it. Records 2 and 4
        // have an empty RuleId, so Custom keeps only those two.
        vm.RecordsFilter = RecordFilterKind.Custom;
        vm.SetRecords(new() { Rec("1", 2, "r1"), Rec("2", -1), Rec("3", 3, "r2"), Rec("4", 1) });
        Assert.True(vm.CanFilterCustom);
        Assert.Equal(new[] { "2", "4" }, vm.Records.Select(r => r.Rec.Id));
        vm.RecordsFilter = RecordFilterKind.Deduction;   // refilters the cached items
        Assert.Equal(new[] { "2" }, vm.Records.Select(r => r.Rec.Id));
        vm.RecordsFilter = RecordFilterKind.AtLeast2;
        Assert.Equal(new[] { "1", "3" }, vm.Records.Select(r => r.Rec.Id));

        var tip = vm.CustomFilterTip;
        // A single record without the RuleId field turns off CanFilterCustom and changes the tip
        // text.
        vm.SetRecords(new() { Rec("5", 2, "r1", hasField: false) });
        Assert.False(vm.CanFilterCustom);
        Assert.NotEqual(tip, vm.CustomFilterTip);
        // A null list gives an empty view rather than an exception.
        vm.SetRecords(null!);
        Assert.Empty(vm.Records);
    }

    [Fact]
    public void StudentRecords_CommandsGateOnOwnRecentRecordsAndForwardRow()
    {
        // "t1" matches Rec's default teacher, so only the "own" record belongs to the current
        // user.
        Session.Username = "t1";
        var calls = new List<string>();
        var vm = new StudentRecordsVm(r => { calls.Add("del " + r.Rec.Id); return Task.CompletedTask; },
            () => { calls.Add("delsel"); return Task.CompletedTask; },
            r => { calls.Add("rule " + r.Rec.Id); return Task.CompletedTask; },
            r => { calls.Add("custom " + r.Rec.Id); return Task.CompletedTask; });
        // "old" is 31 days back and is expected to be locked, while the one-day-old "own" record
        // stays editable.
        vm.SetRecords(new() { Rec("own", 1), Rec("other", 1, teacher: "t2"), Rec("old", 1, daysAgo: 31) });
        var (own, other, old) = (vm.Records[0], vm.Records[1], vm.Records[2]);
        // Each command must refuse a row by another teacher, a row that is too old, or an argument
        // that is not a row. On execute it passes the row to its own callback.
        foreach (var cmd in new[] { vm.DeleteCommand, vm.EditByRuleCommand, vm.EditCustomCommand })
        {
            Assert.True(cmd.CanExecute(own));
            Assert.False(cmd.CanExecute(other));
            Assert.False(cmd.CanExecute(old));
            Assert.False(cmd.CanExecute("not a row"));
            cmd.Execute(own);
        }
        // DeleteSelected takes no row. The recorded call order shows that each command reached its
        // own callback exactly once.
        vm.DeleteSelectedCommand.Execute(null);
        Assert.Equal(new[] { "del own", "rule own", "custom own", "delsel" }, calls);
    }
}
