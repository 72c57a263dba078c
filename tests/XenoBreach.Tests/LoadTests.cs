namespace XenoBreach.Tests;

public class LoadTests
{
    [Fact]
    public void HostLoadsThePhoneThenThePlugIn()
    {
        using var g = new Play();
        var log = g.All;
        var phone = log.IndexOf("Nivalis Phone 1.0.0 loaded", StringComparison.Ordinal);
        var plugin = log.IndexOf("Nivalis Hacks 1.0.0 loaded", StringComparison.Ordinal);
        Assert.True(phone >= 0 && plugin > phone, log);
    }
}
