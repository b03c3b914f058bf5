// The rules that the jobs rest on: the agent's JSON readers and the window's campaign buttons.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class RuleTests
{
    [Fact]
    public void JsonReadersHandleEscapesAndNesting()
    {
        // The input mixes escaped quotes and backslashes, a nested object under "campaigns",
        // spaces around a colon and an upper-case TRUE, so each reader is tested on irregular but
        // valid-looking text.
        const string json = "{\"message\":\"Key \\\"AB-1\\\" refused \\\\ retry\",\"campaigns\": {\"latestId\":\"c1\",\"meta\":{\"pending\":7}},"
            + "\"counts\":{\"pending\": 4},\"allowed\" : TRUE}";
        Assert.Equal("Key \"AB-1\" refused \\ retry", AgentRun.Call("JsonString", json, "message"));
        // A missing key yields an empty string rather than null or an exception.
        Assert.Equal("", AgentRun.Call("JsonString", json, "reason"));
        Assert.Equal("{\"latestId\":\"c1\",\"meta\":{\"pending\":7}}", AgentRun.Call("JsonObjectNear", json, "campaigns"));
        // An object whose braces never close yields an empty string.
        Assert.Equal("", AgentRun.Call("JsonObjectNear", "{\"counts\":{\"pending\":{\"x\":1}", "counts"));
        // Reading "pending" from the "counts" object alone gives 4; the 7 nested under "campaigns"
        // is never reached.
        Assert.Equal(4, AgentRun.Call("JsonIntNear", (string)AgentRun.Call("JsonObjectNear", json, "counts"), "pending"));
        // A missing integer key reads as 0.
        Assert.Equal(0, AgentRun.Call("JsonIntNear", json, "failed"));
        Assert.Equal(true, AgentRun.Call("JsonBool", json, "allowed"));
        // A quoted "true" is a string, so it does not count as a boolean.
        Assert.Equal(false, AgentRun.Call("JsonBool", "{\"allowed\":\"true\"}", "allowed"));
    }

    [Fact]
    public void CampaignButtonsFollowStatusAndConnection()
    {
        using (var run = new AgentRun())
        {
            // Cancelling the key prompt leaves the agent idle, so the button states below come
            // only from the fields this test sets.
            AgentRun.Answer("MilaLor AI SEO — Install key", "Cancel");
            AgentRun.Until(() => run.Status == "No install key — click Enter install key", "the agent idle");
            // Each layout sets the private status and connection fields, refreshes the form and
            // returns every visible button as text@left, with " off" when it is disabled.
            Func<string, bool, string> layout = (status, connected) => run.Ui(() =>
            {
                typeof(AgentApp).GetField("_campaignStatus", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(run.App, status);
                typeof(AgentApp).GetField("_connected", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(run.App, connected);
                run.Form.RefreshStatus();
                return string.Join(" ", new[] { "_btnStart", "_btnPause", "_btnStop" }
                    .Select(f => AgentRun.Field<Button>(run.Form, f)).Where(b => b.Visible)
                    .Select(b => b.Text + "@" + b.Left + (b.Enabled ? "" : " off")));
            });
            Assert.Equal("Pause@18 Stop@116", layout("Running", true));
            Assert.Equal("Resume@18 Stop@136", layout("paused", true));
            Assert.Equal("Start@18", layout("completed", true));
            Assert.Equal("Start@18 Stop@136", layout("draft", true));
            // With no connection, the buttons still show but are disabled.
            Assert.Equal("Resume@18 off Stop@136 off", layout("ready", false));
        }
    }
}
