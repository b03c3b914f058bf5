using Xunit;

public class TrayTextTests
{
    [Fact]
    public void LongStatusReachesWindowAndTray()
    {
        using (var run = new AgentRun("deviceId=pc_0123456789\r\ninstallKey=KEY-1\r\nsessionToken=\r\n"))
        {
            AgentRun.Until(() => run.Status.StartsWith("Runtime setup: Could not download"), "download failure status");
            Assert.True(run.Status.Length > 46);
            Assert.StartsWith("MilaLor AI SEO - Runtime setup", run.TrayText);
            Assert.True(run.TrayText.Length <= 63);
        }
    }
}
