/*
 * Test helper: runs AgentApp the way Program.Main does (Application.Run(new AgentApp()) on an STA
 * thread), with its data folder in a fresh temp dir and the portal setting pointing at this machine.
 * The test thread drives the window and the tray menu through the UI thread, as a user would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class AgentRun : IDisposable
{
    public static readonly string PortalAddress = "http://127.0.0.1:9";
    public readonly string Home = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
    public AgentApp App;
    public StatusForm Form;
    private readonly Thread _thread;

    static AgentRun() { Environment.SetEnvironmentVariable("NB_AI_SEO_PORTAL", PortalAddress); }

    /// <summary>Starts the agent; config is the text of a saved config.txt, or null for none.</summary>
    public AgentRun(string config = null)
    {
        Directory.CreateDirectory(DataDir);
        if (config != null) File.WriteAllText(Path.Combine(DataDir, "config.txt"), config);
        // Under Mono the ApplicationData folder follows XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            App = new AgentApp();
            Form = (StatusForm)App.MainForm;
            ready.Set();
            Application.Run(App);
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.IsBackground = true;
        _thread.Start();
        Assert.True(ready.Wait(30000), "AgentApp did not start");
    }

    public string DataDir { get { return Path.Combine(Home, "MilaLor", "AI-SEO-Agent"); } }
    public bool Exited { get { return _thread.Join(15000); } }

    public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public void Ui(Action a) { Form.Invoke(a); }

    public static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public string Status { get { return Ui(() => Field<Label>(Form, "_status").Text); } }
    public string TrayText { get { return Ui(() => Field<NotifyIcon>(App, "_notify").Text); } }

    public static void Until(Func<bool> done, string what, int ms = 30000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for: " + what);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (_thread.IsAlive)
        {
            try { Ui(() => App.RequestExit()); } catch { }
            _thread.Join(15000);
        }
        try { Directory.Delete(Home, true); } catch { }
    }
}
