/*
 * Test helper: runs AgentApp the way Program.Main does (Application.Run(new AgentApp()) on an STA
 * thread), with its data folder in a fresh temp dir and the portal setting pointing at the portal
 * stand-in, started once in-process on a free local port. The test thread drives the window and
 * the tray menu through the UI thread, as a user would.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class AgentRun : IDisposable
{
    public static readonly PortalServer Portal;
    public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Home = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
    public AgentApp App;
    public StatusForm Form;
    private readonly Thread _thread;

    static AgentRun()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Portal = new PortalServer(port);
        Portal.Start();
        Environment.SetEnvironmentVariable("NB_AI_SEO_PORTAL", "http://127.0.0.1:" + port);
    }

    /// <summary>Calls one of AgentApp's private static methods (after this class has set the portal address).</summary>
    public static object Call(string method, params object[] args)
    {
        return typeof(AgentApp).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    public static string NewKey() { return "KEY-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(); }

    /// <summary>
    /// Starts the agent. config: the text of a saved config.txt, or null for none. runtime: the
    /// runtime pack is installed in the data folder beforehand, as an earlier run leaves it.
    /// </summary>
    public AgentRun(string config = null, bool runtime = true)
    {
        Directory.CreateDirectory(DataDir);
        if (config != null) File.WriteAllText(ConfigPath, config);
        if (runtime)
        {
            Directory.CreateDirectory(Path.Combine(DataDir, "runtime"));
            File.Copy(Path.Combine(BaseDir, "node.exe"), Path.Combine(DataDir, "runtime", "node.exe"));
            Call("TryCopyTree", Path.Combine(BaseDir, "pack", "worker"), Path.Combine(DataDir, "worker"));
        }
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

    /// <summary>An agent started with a saved key that the portal stand-in grants; it activates quietly.</summary>
    public static AgentRun Connected(string key)
    {
        Portal.Grant(key);
        var run = new AgentRun("installKey=" + key + "\r\n");
        // The tick at start has activated, started the worker and refreshed the dashboard.
        Until(() => run.WorkerPid > 0 && Field<int>(run.App, "_busy") == 0, "connected with a worker");
        return run;
    }

    public string DataDir { get { return Path.Combine(Home, "MilaLor", "AI-SEO-Agent"); } }
    public string ConfigPath { get { return Path.Combine(DataDir, "config.txt"); } }
    public bool Running { get { return _thread.IsAlive; } }

    public string Saved(string key)
    {
        string line = File.ReadAllLines(ConfigPath).FirstOrDefault(l => l.StartsWith(key + "="));
        return line == null ? null : line.Substring(key.Length + 1);
    }

    public int WorkerPid
    {
        get
        {
            int pid;
            try { return int.TryParse(File.ReadAllText(Path.Combine(DataDir, "worker.pid")), out pid) ? pid : 0; }
            catch (IOException) { return 0; }
        }
    }

    public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public void Ui(Action a) { Form.Invoke(a); }

    public static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    /// <summary>The text of one of StatusForm's controls, by its field name.</summary>
    public string Text(string field) { return Ui(() => Field<Control>(Form, field).Text); }
    public string Status { get { return Text("_status"); } }
    public string TrayText { get { return Ui(() => Field<NotifyIcon>(App, "_notify").Text); } }
    public string[] TrayItems { get { return Ui(() => Field<NotifyIcon>(App, "_notify").ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray()); } }

    /// <summary>Clicks the window's visible button with this text.</summary>
    public void Click(string text)
    {
        Form.BeginInvoke((Action)(() => Form.Controls.OfType<Button>().Single(b => b.Visible && b.Text == text).PerformClick()));
    }

    public void Menu(string text)
    {
        Form.BeginInvoke((Action)(() => Field<NotifyIcon>(App, "_notify").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick()));
    }

    /// <summary>One tick of one of AgentApp's timers (_timer: heartbeat, _uiTimer: dashboard), as if its interval had passed.</summary>
    public void Tick(string timer)
    {
        Ui(() => typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field<Timer>(App, timer), new object[] { EventArgs.Empty }));
    }

    public void EnterKey(string key)
    {
        Ui(() => Field<TextBox>(Form, "_keyBox").Text = key);
        Click("Activate");
    }

    /// <summary>Waits for the open dialog with this title, fills its text box if text is given, and clicks a button.</summary>
    public static void Answer(string title, string button, string text = null)
    {
        Form dialog = null;
        Until(() => (dialog = OpenForm(title)) != null && dialog.IsHandleCreated && dialog.Visible, "dialog " + title);
        Action answer = () =>
        {
            if (text != null) dialog.Controls.OfType<TextBox>().Single().Text = text;
            dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        };
        dialog.Invoke(answer);
    }

    public static Form OpenForm(string title)
    {
        try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title); }
        catch (InvalidOperationException) { return null; }
    }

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
            try { Form.BeginInvoke((Action)App.RequestExit); } catch { }
            _thread.Join(15000);
        }
        try { Directory.Delete(Home, true); } catch { }
    }
}
