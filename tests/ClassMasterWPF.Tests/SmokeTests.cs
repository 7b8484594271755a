using ClassMasterWPF.Services;
using Xunit;

namespace ClassMasterWPF.Tests;

public class SmokeTests
{
    [Fact]
    public void Code() => Assert.StartsWith("P.t.1.", ScaninCodeService.BuildCode("P", "t", "s", 1));
}
