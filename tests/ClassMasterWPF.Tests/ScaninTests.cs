/*
 * Checks ScaninSignals.RaiseStudentSigned, which returns false with no handler attached and
 * otherwise passes the number and name to each attached handler, returning true when any handler
 * reports the student found.
 */
using ClassMasterWPF.Services;
using Xunit;

namespace ClassMasterWPF.Tests;

public class ScaninTests
{
    [Fact]
    public void StudentSigned_TrueWhenAnyHandlerFindsTheStudent()
    {
        var seen = new List<string>();
        Func<string, string, bool> list = (no, name) => { seen.Add(no); return false; };
        Func<string, string, bool> seats = (no, name) => { seen.Add(no); return no == "2301001"; };
        Assert.False(ScaninSignals.RaiseStudentSigned("2301001", "张三"));
        ScaninSignals.StudentSigned += list;
        ScaninSignals.StudentSigned += seats;
        try
        {
            Assert.True(ScaninSignals.RaiseStudentSigned("2301001", "张三"));
            Assert.False(ScaninSignals.RaiseStudentSigned("9999", "无此人"));
            // Each raise reaches both handlers in the order they were attached, so every number
            // appears twice. StudentSigned is a static event, so the finally block detaches both
            // handlers and later tests see no leftovers.
            Assert.Equal(new[] { "2301001", "2301001", "9999", "9999" }, seen);
        }
        finally { ScaninSignals.StudentSigned -= list; ScaninSignals.StudentSigned -= seats; }
    }
}
