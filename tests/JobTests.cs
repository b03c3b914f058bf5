// One test a job of shared/JOBS.md, driving AgentApp through its window and tray menu.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each test starts its own agent through AgentRun and disposes it at the end, which asks the agent
/// to exit and deletes its data folder. All tests share one in-process PortalServer, so a test that
/// needs an account takes a fresh key from NewKey to keep its paid flag, campaign and counts apart
/// from the other tests'.
/// </summary>
public class JobTests
{
    /// <summary>
    /// A pid counts as a live worker only while /proc lists it and its command line contains
    /// worker.js. A pid that was reused, or the sleep process used further down, therefore reads as
    /// not alive. This ties these checks to Linux's /proc.
    /// </summary>
    private static bool Alive(int pid)
    {
        return File.Exists("/proc/" + pid + "/cmdline") && File.ReadAllText("/proc/" + pid + "/cmdline").Contains("worker.js");
    }

    [Fact]
    public void StartWithoutKeyPromptsAndWaits()
    {
        using (var run = new AgentRun())
        {
            // With no saved key, the agent opens the key prompt on its own at start. The test
            // waits for that window by its title before it checks the status shown meanwhile.
            AgentRun.Until(() => AgentRun.OpenForm("MilaLor AI SEO — Install key") != null, "the install-key prompt");
            Assert.Equal("Waiting for install key", run.Status);
            // The tray text is the status behind a fixed prefix that uses a plain hyphen, where
            // the window titles use a dash.
            Assert.Equal("MilaLor AI SEO - Waiting for install key", run.TrayText);
            Assert.True(run.Ui(() => run.Form.Visible));

            AgentRun.Answer("MilaLor AI SEO — Install key", "Cancel");
            AgentRun.Until(() => run.Status == "No install key — click Enter install key", "the empty-key status");

            // Without a session, the tray's campaign command is refused with a status text that
            // PortalServer never sends, so the refusal comes from the agent before any portal
            // call.
            run.Menu("Start campaign");
            AgentRun.Until(() => run.Status == "Activate with install key first", "campaign control refused without a session");
        }
    }

    [Fact]
    public void ShowSignalRaisesHiddenWindow()
    {
        // A named auto-reset event, given its own test name and assigned before the agent starts;
        // setting it must bring the hidden window back. The finally closes it and clears
        // Program.ShowEvent, so later tests start their agents without it.
        Program.ShowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MilaLorAISEOAgentShow-test");
        try
        {
            // This key is never granted. The test needs only a running agent with a saved key, not
            // a connection.
            using (var run = new AgentRun("installKey=" + AgentRun.NewKey() + "\r\n"))
            {
                run.Ui(() => run.Form.Hide());
                Program.ShowEvent.Set();
                AgentRun.Until(() => run.Ui(() => run.Form.Visible), "the window shown again");
            }
        }
        finally { Program.ShowEvent.Close(); Program.ShowEvent = null; }
    }

    [Fact]
    public void ActivateWithGrantedKeyConnects()
    {
        string key = AgentRun.NewKey();
        // The grant must come before activation, because PortalServer answers activate with 403
        // for any key whose account is not marked paid.
        AgentRun.Portal.Grant(key);
        using (var run = new AgentRun())
        {
            // Dismissing the start prompt first makes the activation go through the window's own
            // key box instead.
            AgentRun.Answer("MilaLor AI SEO — Install key", "Cancel");
            // The key is typed in lower case. The check below expects it saved upper-cased, and
            // PortalServer also trims and upper-cases the key before it looks up the account, so
            // both sides name the same account.
            run.EnterKey(key.ToLowerInvariant());
            AgentRun.Answer("MilaLor AI SEO — Connected", "OK");
            AgentRun.Until(() => run.Status == "Connected — waiting for campaign jobs" && run.WorkerPid > 0, "connected");
            Assert.Equal(key, run.Saved("installKey"));
            Assert.StartsWith("sess_", run.Saved("sessionToken"));
            Assert.StartsWith("Connected to", run.Text("_conn"));
        }
    }

    [Fact]
    public void ActivateWithUnpaidKeyShowsPortalMessage()
    {
        const string refused = "This install key has no active purchase. Buy or renew your plan in the dashboard.";
        using (var run = new AgentRun())
        {
            // The key comes in through the start prompt itself. Since it is never granted,
            // PortalServer answers 403, and the agent must show that refusal text word for word as
            // its status.
            AgentRun.Answer("MilaLor AI SEO — Install key", "Activate", "KEY-NEVER-GRANTED");
            AgentRun.Answer("MilaLor AI SEO — Activation failed", "OK");
            AgentRun.Until(() => run.Status == refused, "the portal's refusal");
            // NotifyIcon.Text takes 63 characters at most: a longer status is cut to fit.
            Assert.Equal("MilaLor AI SEO - This install key has no active purchase. Bu...", run.TrayText);
            // Saved gives "" here, not null: config.txt holds a sessionToken line with an empty
            // value.
            Assert.Equal("", run.Saved("sessionToken"));
        }
    }

    [Fact]
    public void RestartReconnectsWithSavedSession()
    {
        string key = AgentRun.NewKey(), saved;
        // The config is read inside the using block, because disposing the first agent deletes its
        // data folder.
        using (var first = AgentRun.Connected(key))
            saved = File.ReadAllText(first.ConfigPath);
        using (var run = new AgentRun(saved))
        {
            AgentRun.Until(() => run.Status == "Execution worker started" && run.WorkerPid > 0, "reconnected, worker started");
            // The file must be unchanged: the restart reused the stored device id and session
            // token instead of activating again.
            Assert.Equal(saved, File.ReadAllText(run.ConfigPath));
            Assert.StartsWith("Connected to", run.Text("_conn"));
        }
    }

    [Fact]
    public void HeartbeatDropsWithdrawnPurchase()
    {
        string key = AgentRun.NewKey();
        using (var run = AgentRun.Connected(key))
        {
            int worker = run.WorkerPid;
            AgentRun.Portal.Withdraw(key);
            // Ticks the heartbeat timer at once instead of waiting out its interval. PortalServer
            // answers a withdrawn key with allowed false and the withdrawal reason.
            run.Tick("_timer");
            AgentRun.Until(() => run.Status.StartsWith("The purchase for this install key was withdrawn"), "the withdrawal reason");
            // WorkerPid reads 0 when worker.pid is missing or holds no number, so this assertion
            // holds either way the agent drops it.
            Assert.Equal(0, run.WorkerPid);
            // The worker process may take a moment to exit after the agent lets go of it, so this
            // waits instead of asserting once.
            AgentRun.Until(() => !Alive(worker), "the worker stopped");
            Assert.Equal("", run.Saved("sessionToken"));
            Assert.StartsWith("Not connected", run.Text("_conn"));
        }
    }

    [Fact]
    public void HeartbeatReactivatesUnknownSessionQuietly()
    {
        string key = AgentRun.NewKey();
        AgentRun.Portal.Grant(key);
        // PortalServer has no session sess_unknown, so the first heartbeat gets 401. The agent
        // must then activate again with the saved key.
        using (var run = new AgentRun("deviceId=pc_0123456789\r\ninstallKey=" + key + "\r\nsessionToken=sess_unknown\r\n"))
        {
            // The empty string in front turns a missing sessionToken line (null) into a plain
            // failed check instead of an exception.
            AgentRun.Until(() => ("" + run.Saved("sessionToken")).StartsWith("sess_") && run.Saved("sessionToken") != "sess_unknown", "a new session");
            AgentRun.Until(() => run.Status == "Connected — waiting for campaign jobs", "connected");
            // Unlike an activation typed in by hand, this quiet reactivation must not open the
            // Connected dialog.
            Assert.Null(AgentRun.OpenForm("MilaLor AI SEO — Connected"));
        }
    }

    [Fact]
    public void DashboardShowsPortalState()
    {
        string key = AgentRun.NewKey();
        // This is set before Connected grants the key. AccountOf creates the account on first use,
        // so the later Grant marks this same account paid, and the campaign gets its cmp_ id here.
        AgentRun.Portal.SetCampaign(key, "Example.com", "paused");
        AgentRun.Portal.SetJobs(key, 3, 0, 0, 0, 0);
        using (var run = AgentRun.Connected(key))
        {
            // With the campaign paused and 3 pending, the status names the pending count.
            Assert.Equal("Connected — 3 job(s) pending", run.Status);
            Assert.Equal("Pending 3   ·   Running 0   ·   Done 0   ·   Failed 0", run.Text("_counts"));
            Assert.Equal("CAMPAIGN CONTROLS  ·  Example.com  ·  paused", run.Text("_campLabel"));
            Assert.Equal("Campaign paused — click Resume to continue.", run.Text("_nextLabel"));
            // Each ✓ or ○ follows the done flag of one step in PortalServer's status answer. The
            // campaign exists but is paused, so "Campaign started" stays open.
            Assert.Equal("✓  Agent activated\r\n✓  Campaign created in the dashboard\r\n○  Campaign started\r\n○  Jobs done on this PC", run.Text("_steps"));

            // Waits for the worker's activity.json, so that its ready line is present for the
            // activity text checked below.
            AgentRun.Until(() => File.Exists(Path.Combine(run.DataDir, "activity.json")), "the worker's activity");
            AgentRun.Portal.SetJobs(key, 0, 1, 0, 0, 0);
            // Resume sends campaign/status running. PortalServer logs "Campaign Example.com set to
            // running", and the one running job makes the status "Working now".
            run.Click("Resume");
            AgentRun.Until(() => run.Status == "Working now — see activity below", "working");
            string device = run.Saved("deviceId");
            // The activity pane puts the worker's line, marked LOCAL, ahead of the portal's
            // activity lines. The activation line shows the device name sent as the machine name
            // plus " / Windows Agent".
            Assert.Equal("LOCAL · Worker ready on " + device + " — waiting for queued jobs\r\nAgent activated on "
                + Environment.MachineName + " / Windows Agent\r\nCampaign Example.com set to running", run.Text("_activity"));

            AgentRun.Portal.SetJobs(key, 0, 0, 5, 1, 2);
            run.Click("Pause");
            // With 2 jobs awaiting a human, "Needs you 2" joins the counts. In the earlier counts,
            // where that number was 0, it did not appear.
            AgentRun.Until(() => run.Status == "Queue empty — 2 job(s) need you", "jobs awaiting a human");
            Assert.Equal("Pending 0   ·   Running 0   ·   Done 5   ·   Failed 1   ·   Needs you 2", run.Text("_counts"));

            AgentRun.Portal.SetJobs(key, 0, 0, 5, 1, 0);
            run.Click("Resume");
            // The counts match the earlier set apart from awaitingHuman 0. Running, the empty
            // queue reads as a finished campaign; paused, the next step reads as a plain empty
            // queue.
            AgentRun.Until(() => run.Status == "Queue empty — campaign finished (5 done)", "a finished queue");
            run.Click("Pause");
            AgentRun.Until(() => run.Status == "Connected — queue empty (5 done)", "an empty queue, paused");

            AgentRun.Portal.Withdraw(key);
            // Ticks the dashboard timer. The status call now answers allowed false, and its reason
            // must take the place of the next-step text.
            run.Tick("_uiTimer");
            AgentRun.Until(() => run.Text("_nextLabel").StartsWith("The purchase for this install key was withdrawn"), "the block reason as next step");
        }
    }

    [Fact]
    public void CampaignControlFollowsPortal()
    {
        string key = AgentRun.NewKey();
        using (var run = AgentRun.Connected(key))
        {
            // With no campaign yet, PortalServer answers 404, and its message becomes the agent's
            // status.
            run.Click("Start");
            AgentRun.Until(() => run.Status == "No campaign yet — create one in the dashboard.", "the portal's refusal");

            // The name is given as a URL. The label below shows it as given, not the
            // normalizedDomain that campaign/status returns. A cancelled campaign can still be
            // started.
            AgentRun.Portal.SetCampaign(key, "https://www.Example.com/", "cancelled");
            run.Click("Start");
            AgentRun.Until(() => run.Text("_campLabel") == "CAMPAIGN CONTROLS  ·  https://www.Example.com/  ·  running", "running");
            // Shown gives "" for a hidden or disabled button, so this lists only the buttons
            // usable while the campaign runs.
            Assert.Equal(new[] { "Pause", "Stop" }, run.Ui(() => new[] { Shown(run.Form, "_btnPause"), Shown(run.Form, "_btnStop") }));
            Assert.Contains("Pause campaign", run.TrayItems);

            run.Click("Pause");
            AgentRun.Until(() => run.Text("_campLabel").EndsWith("paused"), "paused");
            Assert.Contains("Resume campaign", run.TrayItems);
            run.Click("Resume");
            AgentRun.Until(() => run.Text("_campLabel").EndsWith("running"), "resumed");
            run.Menu("Stop campaign");
            AgentRun.Until(() => run.Text("_campLabel") == "CAMPAIGN CONTROLS  ·  https://www.Example.com/  ·  cancelled", "stopped");
            Assert.EndsWith("Campaign https://www.Example.com/ set to cancelled", run.Text("_activity"));
            // Once the campaign is cancelled, Stop is hidden.
            Assert.False(run.Ui(() => AgentRun.Field<Button>(run.Form, "_btnStop").Visible));
        }
    }

    [Fact]
    public void RuntimeDownloadedFromPortal()
    {
        // No runtime is set up in the data folder or beside the exe, so the agent must fetch the
        // zip from the portal's pack path.
        using (var run = new AgentRun(runtime: false))
        {
            AgentRun.Until(() => run.Status == "Bundled runtime ready", "the runtime installed");
            Assert.True(File.Exists(Path.Combine(run.DataDir, "runtime", "node.exe")));
            Assert.True(File.Exists(Path.Combine(run.DataDir, "worker", "worker.js")));
            // The README comes from pack/worker inside the zip, which shows that nested folders
            // are unpacked.
            Assert.True(File.Exists(Path.Combine(run.DataDir, "worker", ".local-browsers", "README.txt")));
            // The downloaded zip must not be left in the data folder after unpacking.
            Assert.False(File.Exists(Path.Combine(run.DataDir, "MilaLor-AI-SEO-Runtime.zip")));
            AgentRun.Answer("MilaLor AI SEO — Install key", "Cancel");
        }
    }

    [Fact]
    public void RuntimeCopiedFromBesideExe()
    {
        // Puts a runtime and a worker beside the test exe. bundled.txt is written only into this
        // copy, so finding it in the data folder proves the agent copied from there and did not
        // download.
        string runtime = Path.Combine(AgentRun.BaseDir, "runtime"), worker = Path.Combine(AgentRun.BaseDir, "worker");
        Directory.CreateDirectory(runtime);
        File.Copy(Path.Combine(AgentRun.BaseDir, "node.exe"), Path.Combine(runtime, "node.exe"), true);
        AgentRun.Call("TryCopyTree", Path.Combine(AgentRun.BaseDir, "pack", "worker"), worker);
        File.WriteAllText(Path.Combine(worker, "bundled.txt"), "shipped beside the exe");
        try
        {
            using (var run = new AgentRun(runtime: false))
            {
                AgentRun.Until(() => run.Status == "Bundled runtime ready", "the runtime installed");
                Assert.True(File.Exists(Path.Combine(run.DataDir, "runtime", "node.exe")));
                Assert.True(File.Exists(Path.Combine(run.DataDir, "worker", "bundled.txt")));
                AgentRun.Answer("MilaLor AI SEO — Install key", "Cancel");
            }
        }
        finally
        {
            // Removed afterwards, so that later tests start with nothing beside the exe and
            // download the runtime again.
            Directory.Delete(runtime, true);
            Directory.Delete(worker, true);
        }
    }

    [Fact]
    public void RepairReinstallsRuntimeAndRestartsWorker()
    {
        using (var run = AgentRun.Connected(AgentRun.NewKey()))
        {
            int before = run.WorkerPid;
            // Breaking the installed worker first means the new worker can only start if Repair
            // really reinstalls the files.
            File.Delete(Path.Combine(run.DataDir, "worker", "worker.js"));
            run.Click("Repair runtime");
            AgentRun.Until(() => run.WorkerPid > 0 && run.WorkerPid != before && run.Status == "Execution worker started", "a new worker");
            Assert.True(File.Exists(Path.Combine(run.DataDir, "worker", "worker.js")));
            AgentRun.Until(() => !Alive(before), "the old worker stopped");
        }
    }

    [Fact]
    public void WorkerRunsWithAgentConfig()
    {
        using (var run = AgentRun.Connected(AgentRun.NewKey()))
        {
            int pid = run.WorkerPid;
            Assert.True(Alive(pid));
            // /proc/PID/environ separates variables with NUL characters. The trailing "\0" makes
            // each check match the whole value, not just a prefix.
            string env = File.ReadAllText("/proc/" + pid + "/environ");
            Assert.Contains("NB_AI_SEO_CONFIG=" + run.ConfigPath + "\0", env);
            Assert.Contains("PLAYWRIGHT_BROWSERS_PATH=" + Path.Combine(run.DataDir, "worker", ".local-browsers") + "\0", env);
            Assert.EndsWith("Worker: running", run.Text("_conn"));
            Assert.Contains("Execution worker: running", run.TrayItems);
            string activity = Path.Combine(run.DataDir, "activity.json");
            AgentRun.Until(() => File.Exists(activity), "the worker's activity");
            Assert.Contains("Worker ready on " + run.Saved("deviceId"), File.ReadAllText(activity));

            // The restarted worker logs a lot; its writes complete only if the agent reads them.
            File.WriteAllText(Path.Combine(run.DataDir, "worker", "worker.js"),
                "let n = 2; const done = () => --n || require('fs').writeFileSync('logged', '');\n"
                + "process.stdout.write('log line\\n'.repeat(100000), done); process.stderr.write('log line\\n'.repeat(100000), done);\n"
                + "setInterval(() => {}, 60000);\n");
            // Restarts the worker with the rewritten worker.js above.
            run.Menu("Start / restart worker");
            AgentRun.Until(() => run.WorkerPid > 0 && run.WorkerPid != pid, "a restarted worker");
            AgentRun.Until(() => !Alive(pid), "the old worker stopped");
            // The script's counter n starts at 2, and each write's callback lowers it: 2 to 1
            // leaves the result truthy, and 1 to 0 writes the file. So "logged" appears only after
            // the agent has drained both stdout and stderr.
            AgentRun.Until(() => File.Exists(Path.Combine(run.DataDir, "worker", "logged")), "the worker's output read");

            // The worker crashed and worker.pid now names another process: the heartbeat and the
            // menu's restart start a new worker and leave that process alone.
            foreach (Action restart in new Action[] { () => run.Tick("_timer"), () => run.Menu("Start / restart worker") })
            {
                // sleep is a live process that is not a worker. Its pid goes into worker.pid, and
                // after the restart it must still be running. Each restart path in the loop is
                // checked once.
                using (Process other = Process.Start("sleep", "60"))
                {
                    pid = run.WorkerPid;
                    Process.GetProcessById(pid).Kill();
                    AgentRun.Until(() => !Alive(pid), "the worker gone");
                    // worker.pid now names the sleep process instead of the killed worker.
                    File.WriteAllText(Path.Combine(run.DataDir, "worker.pid"), other.Id.ToString());
                    restart();
                    // Alive needs worker.js in the command line, so the sleep pid cannot satisfy
                    // this. The agent must have started a real worker and written its pid.
                    AgentRun.Until(() => Alive(run.WorkerPid), "a new worker");
                    Assert.False(other.HasExited);
                    other.Kill();
                }
            }
        }
    }

    [Fact]
    public void ClosingWindowHidesToTray()
    {
        using (var run = AgentRun.Connected(AgentRun.NewKey()))
        {
            Assert.Equal("MilaLor AI SEO - Connected — waiting for campaign jobs", run.TrayText);
            // Closing the window must only hide it: the UI thread is still alive, and the tray
            // menu brings the window back.
            run.Ui(() => run.Form.Close());
            Assert.False(run.Ui(() => run.Form.Visible));
            Assert.True(run.Running);
            run.Menu("Open status window");
            AgentRun.Until(() => run.Ui(() => run.Form.Visible), "the window shown again");
        }
    }

    [Fact]
    public void ExitStopsWorkerAndEnds()
    {
        using (var run = AgentRun.Connected(AgentRun.NewKey()))
        {
            int pid = run.WorkerPid;
            run.Click("Exit");
            // Exit must end Application.Run, so the agent's thread finishes.
            AgentRun.Until(() => !run.Running, "Application.Run to return");
            // After exit, worker.pid is gone and the tray icon is hidden.
            Assert.Equal(0, run.WorkerPid);
            Assert.False(AgentRun.Field<NotifyIcon>(run.App, "_notify").Visible);
            // The worker itself must also end.
            AgentRun.Until(() => !Alive(pid), "the worker stopped");
        }
    }

    /// <summary>
    /// Returns the button's text only while it is both visible and enabled.
    /// </summary>
    private static string Shown(StatusForm form, string field)
    {
        var b = AgentRun.Field<Button>(form, field);
        return b.Visible && b.Enabled ? b.Text : "";
    }
}
