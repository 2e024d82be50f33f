using sccmutilities;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void GetIPValue()
    {
        string prefix;
        Assert.Equal("10.0.0.1", BackUpShareManagement.GetIPValue("schedule_10.0.0.1", out prefix));
        Assert.Equal("schedule", prefix);
    }
}
