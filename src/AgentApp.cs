/*
 * Runs a system-tray Windows agent that links this PC to a web portal through an install key and
 * keeps a local Node worker process running for jobs the portal queues. A 45-second timer drives
 * Tick on the thread pool. With no session, Tick activates; otherwise it sends a heartbeat, then
 * makes sure the bundled runtime is installed and the worker is alive. An 8-second timer pulls
 * campaign state, job counts and steps from the status endpoint and merges them with the worker's
 * local activity.json. Interlocked 0/1 flags stop Tick, the runtime install and the dashboard
 * refresh from overlapping themselves, and SetStatus moves display updates onto the form's thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Reflection;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;

/// <summary>
/// Application context that owns the status form, the tray icon, both timers and the worker
/// process. The form is set as MainForm, so the message loop runs as long as the form lives, and
/// closing the form only hides it until RequestExit.
/// </summary>
internal sealed class AgentApp : ApplicationContext
{
    // The portal's base address comes from NB_AI_SEO_PORTAL; unset, it is the production host.
    private static readonly string PortalBase = (Environment.GetEnvironmentVariable("NB_AI_SEO_PORTAL") ?? "https://seo-portal.example").TrimEnd('/');
    /// <summary>
    /// Every agent endpoint (activate, heartbeat, status, campaign/status) is built by appending a
    /// path to this prefix.
    /// </summary>
    private static readonly string ApiBase = PortalBase + "/api/v1/nb-ai-seo";
    private static readonly string ProductUrl = PortalBase + "/app/ai-seo";
    private static readonly string RuntimeZipUrl = PortalBase + "/downloads/ai-seo/MilaLor-AI-SEO-Runtime.zip";
    private const string AgentVersion = "0.9.6";

    private readonly NotifyIcon _notify;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly System.Windows.Forms.Timer _uiTimer;
    private readonly StatusForm _ui;
    /// <summary>
    /// Generated once by EnsureDeviceId and persisted, so the server sees the same device across
    /// restarts and re-activations.
    /// </summary>
    private string _deviceId = "";
    private string _installKey = "";
    private string _sessionToken = "";
    private string _status = "Starting...";
    private string _nextStep = "Enter your install key, then click Activate.";
    private string _stepsText = "";
    private string _countsText = "Pending 0 · Running 0 · Done 0 · Failed 0";
    private string _activityText = "No activity yet.";
    private string _localPhase = "";
    private string _campaignId = "";
    private string _campaignStatus = "";
    private string _campaignName = "";
    /// <summary>
    /// Session token for which the one-time "connected" balloon, browser launch and message box
    /// have already been shown. Clearing it when a new key is entered makes the next successful
    /// activation count as a first connect again.
    /// </summary>
    private string _celebratedToken = "";
    /// <summary>
    /// Timestamps that throttle repeated balloons: activation failures at most every 10 minutes
    /// unless the user asked, and revocation notices at most every 30 minutes.
    /// </summary>
    private DateTime _lastActivateFailUi = DateTime.MinValue;
    private DateTime _lastRevokedUi = DateTime.MinValue;
    private readonly string _dataDir;
    private readonly string _configPath;
    private readonly string _logPath;
    private readonly string _activityPath;
    private readonly string _workerPidPath;
    private readonly string _workerDir;
    private readonly string _runtimeDir;
    private bool _connected;
    /// <summary>
    /// 0/1 reentrancy flags set with Interlocked.Exchange: _busy guards Tick, _runtimeBusy guards
    /// EnsureBundledRuntime and _dashBusy guards RefreshDashboard. A caller that finds the flag
    /// already at 1 returns at once instead of waiting.
    /// </summary>
    private int _busy;
    private int _runtimeBusy;
    private int _dashBusy;
    /// <summary>
    /// Either the process this agent started or one adopted from worker.pid by WorkerAlive.
    /// </summary>
    private Process _worker;
    /// <summary>
    /// Set only by RequestExit; it lets OnUiClosing allow the real close and ends the
    /// WatchShowSignal loop.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Set to 1 when the user submits a key. Tick swaps it back to 0, so only the first activation
    /// after a user action shows dialogs, and timer-driven retries stay quiet.
    /// </summary>
    private int _userActivatePending;
    /// <summary>
    /// Records whether a saved session existed at startup, only to choose between the
    /// "Reconnecting…" and "Starting…" labels.
    /// </summary>
    private bool _startedWithSession;

    public AgentApp()
    {
        // Forces TLS 1.2 for all HttpWebRequest and WebClient calls in the process before any
        // request is made.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // All mutable data (config, log, pid file, worker and runtime copies) lives under the
        // roaming AppData folder, not next to the executable.
        _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilaLor", "AI-SEO-Agent");
        Directory.CreateDirectory(_dataDir);
        _configPath = Path.Combine(_dataDir, "config.txt");
        _logPath = Path.Combine(_dataDir, "agent.log");
        _activityPath = Path.Combine(_dataDir, "activity.json");
        _workerPidPath = Path.Combine(_dataDir, "worker.pid");
        _workerDir = Path.Combine(_dataDir, "worker");
        _runtimeDir = Path.Combine(_dataDir, "runtime");
        Directory.CreateDirectory(_workerDir);
        Directory.CreateDirectory(_runtimeDir);
        LoadConfig();
        // Computed after LoadConfig, so it reflects the token read from config.txt.
        _startedWithSession = !string.IsNullOrEmpty(_sessionToken);
        Log("Agent " + AgentVersion + " starting. BaseDir=" + AppDomain.CurrentDomain.BaseDirectory);

        // The form must exist before SetStatus or RefreshLocalChecklist run, because both call
        // into it.
        _ui = new StatusForm(this);
        _ui.FormClosing += OnUiClosing;
        this.MainForm = _ui;
        if (string.IsNullOrEmpty(_installKey))
        {
            _ui.Show();
            _ui.BringToFront();
            _ui.Activate();
        }
        else
        {
            // Shown in both branches. Without a key the window is also raised and focused so the
            // user can paste one.
            _ui.Show();   // visible window = real taskbar button
        }

        _notify = new NotifyIcon();
        // The tray icon is created after the form, so ApplyStatusUi calls that reach _notify
        // before this point would fail. Those calls are wrapped in try/catch.
        _notify.Icon = SystemIcons.Application;
        _notify.Visible = true;
        _notify.Text = "MilaLor AI SEO Agent";
        _notify.DoubleClick += delegate { ShowUi(); };
        RebuildMenu();

        if (string.IsNullOrEmpty(_installKey))
            Balloon("MilaLor AI SEO Agent", "Running. Paste your install key to connect.");

        SetStatus(false, string.IsNullOrEmpty(_installKey) ? "Waiting for install key" : (_startedWithSession ? "Reconnecting…" : "Starting…"));
        RefreshLocalChecklist();
        // The runtime check can copy files or download a large pack, so it runs off the UI thread.
        // Its _runtimeBusy flag makes a parallel call from Tick return immediately.
        ThreadPool.QueueUserWorkItem(delegate { EnsureBundledRuntime(false); });

        // WinForms timers raise Tick on the UI thread, so each handler only queues work to the
        // thread pool and does not block the window.
        _timer = new System.Windows.Forms.Timer();
        _timer.Interval = 45000;                  // heartbeat / worker check every 45s
        _timer.Tick += delegate { BeginTick(); };
        _timer.Start();

        _uiTimer = new System.Windows.Forms.Timer();
        _uiTimer.Interval = 8000;                 // pull campaign/progress from server
        _uiTimer.Tick += delegate { ThreadPool.QueueUserWorkItem(delegate { RefreshDashboard(); }); };
        _uiTimer.Start();

        // React instantly when the single-instance guard signals a second start
        // (otherwise we would only notice within one poll tick).
        ThreadPool.QueueUserWorkItem(delegate { WatchShowSignal(); });

        if (string.IsNullOrEmpty(_installKey))
        {
            // BeginInvoke defers the key prompt until the message loop is running. The form handle
            // already exists because Show was called above.
            _ui.BeginInvoke((MethodInvoker)delegate
            {
                try { PromptKey(); } catch (Exception ex) { Log("PromptKey skipped: " + ex.Message); }
                BeginTick();   // always run Tick, even if the prompt failed
            });
        }
        else
        {
            // With a saved key, the first tick runs right away instead of waiting 45 seconds for
            // the timer.
            BeginTick();
        }
    }

    /// <summary>
    /// Waits on the cross-process show event in 1-second slices so the loop can notice
    /// _exitRequested. Each signal raises the window on the UI thread when the handle exists. If
    /// waiting throws, for example because the handle was disposed, the watcher ends.
    /// </summary>
    private void WatchShowSignal()
    {
        EventWaitHandle sig = Program.ShowEvent;
        if (sig == null) return;
        while (!_exitRequested)
        {
            try
            {
                if (!sig.WaitOne(1000)) continue;
                // Dispatch on the UI thread: relaunching while the window is
                // already open must raise/focus it.
                try
                {
                    if (_ui != null && _ui.IsHandleCreated)
                        _ui.BeginInvoke((MethodInvoker)ShowUi);
                    else
                        ShowUi();
                }
                catch { }
            }
            catch { return; }
        }
    }

    // ---- called from StatusForm ----
    public string CurrentInstallKey { get { return _installKey ?? ""; } }

    /// <summary>
    /// Same effect as accepting PromptKey, but driven by the status form. Any previous session is
    /// discarded, so the next Tick activates with the new key, and the pending flag makes that
    /// activation interactive. An empty key is saved too, which leaves the agent waiting for a key.
    /// </summary>
    public void ApplyInstallKey(string raw)
    {
        _installKey = (raw ?? "").Trim().ToUpperInvariant();
        _sessionToken = "";
        _celebratedToken = "";
        SaveConfig();
        Log("Install key applied from status form (len=" + _installKey.Length + ")");
        SetStatus(false, string.IsNullOrEmpty(_installKey) ? "Waiting for install key" : "Activating…");
        RefreshLocalChecklist();
        Interlocked.Exchange(ref _userActivatePending, 1);
        BeginTick();
    }

    /// <summary>
    /// Turns the window close button into hide-to-tray. Only a close that follows RequestExit
    /// actually closes the form and ends the app.
    /// </summary>
    private void OnUiClosing(object sender, FormClosingEventArgs e)
    {
        if (_exitRequested) return;
        e.Cancel = true;
        _ui.Hide();
        Balloon("MilaLor AI SEO Agent", "Still running in the system tray. Right-click the icon to Exit.");
    }

    public void ShowUi()
    {
        try
        {
            if (_ui.IsDisposed) return;
            _ui.Show();
            // Restores a minimized window before focusing it, otherwise Activate would only flash
            // the taskbar button.
            _ui.WindowState = FormWindowState.Normal;
            _ui.BringToFront();
            _ui.Activate();
        }
        catch { }
    }

    /// <summary>
    /// The flag must be set before _ui.Close, or OnUiClosing would cancel the close. The worker is
    /// stopped first so no Node process outlives the agent.
    /// </summary>
    public void RequestExit()
    {
        _exitRequested = true;
        StopWorker();
        try { _notify.Visible = false; } catch { }
        try { _ui.Close(); } catch { }
        Application.Exit();
    }

    public string StatusText { get { return _status; } }
    public bool IsConnected { get { return _connected; } }
    /// <summary>
    /// Unlike the other getters, this one can touch the pid file and the process list through
    /// WorkerAlive.
    /// </summary>
    public bool IsWorkerAlive { get { return WorkerAlive(); } }
    public string DataDir { get { return _dataDir; } }
    public string Version { get { return AgentVersion; } }
    public string DashboardUrl { get { return ProductUrl; } }
    public string NextStep { get { return _nextStep; } }
    public string StepsText { get { return _stepsText; } }
    public string CountsText { get { return _countsText; } }
    public string ActivityText { get { return _activityText; } }
    public string LocalPhase { get { return _localPhase; } }
    public string CampaignId { get { return _campaignId; } }
    public string CampaignStatus { get { return _campaignStatus; } }
    public string CampaignName { get { return _campaignName; } }

    /// <summary>
    /// Builds a placeholder checklist from local state only: key saved, session or connection
    /// present, and two steps that stay unchecked. It replaces the steps text only when none is set
    /// yet or the agent is disconnected, so server-provided steps survive while connected.
    /// </summary>
    private void RefreshLocalChecklist()
    {
        bool haveKey = !string.IsNullOrEmpty(_installKey);
        bool haveSession = !string.IsNullOrEmpty(_sessionToken);
        StringBuilder sb = new StringBuilder();
        sb.Append(haveKey ? "✓" : "○").Append("  Install key saved\r\n");
        sb.Append((haveSession || _connected) ? "✓" : "○").Append("  Connected to MilaLor\r\n");
        sb.Append("○  Start / resume offsite campaign in dashboard\r\n");
        sb.Append("○  Jobs run here (Chrome opens when queued)");
        if (string.IsNullOrEmpty(_stepsText) || !_connected) _stepsText = sb.ToString();
        if (!haveKey) _nextStep = "Paste your install key below and click Activate.";
        else if (!haveSession) _nextStep = "Click Activate to connect this PC to MilaLor.";
        try { _ui.RefreshStatus(); } catch { }
    }

    /// <summary>
    /// Polls the status endpoint and rebuilds every dashboard string: next step, campaign fields,
    /// counts, step checklist, activity and status line. Overlapping calls from the 8-second timer,
    /// Heartbeat, Activate and campaign changes are dropped by _dashBusy. Without a session or
    /// device id it falls back to the local checklist.
    /// </summary>
    private void RefreshDashboard()
    {
        if (Interlocked.Exchange(ref _dashBusy, 1) == 1) return;
        try
        {
            if (string.IsNullOrEmpty(_sessionToken) || string.IsNullOrEmpty(_deviceId))
            {
                RefreshLocalChecklist();
                return;
            }
            string body = "{\"sessionToken\":\"" + Esc(_sessionToken) + "\",\"deviceId\":\"" + Esc(_deviceId) + "\"}";
            string resp = Post(ApiBase + "/agent/status", body);
            // A server-side block is detected by raw substring, not by parsing. The reason or next
            // step from the server is shown, and the rest of the refresh is skipped.
            if (resp.IndexOf("\"allowed\":false") >= 0 || resp.IndexOf("\"ok\":false") >= 0)
            {
                string reason = JsonString(resp, "reason");
                if (string.IsNullOrEmpty(reason)) reason = JsonString(resp, "nextStep");
                _nextStep = string.IsNullOrEmpty(reason) ? "Access blocked — check purchase / grant." : reason;
                ApplyStatusUi();
                return;
            }
            string ns = JsonString(resp, "nextStep");
            if (!string.IsNullOrEmpty(ns)) _nextStep = ns;
            // Campaign fields are read only inside the "campaigns" object, so identically named
            // keys elsewhere are ignored. Empty values keep the previous ones, so a sparse
            // response does not blank the display.
            string campBlock = JsonObjectNear(resp, "campaigns");
            if (!string.IsNullOrEmpty(campBlock))
            {
                string cid = JsonString(campBlock, "latestId");
                string cst = JsonString(campBlock, "latestStatus");
                string cnm = JsonString(campBlock, "latestName");
                if (!string.IsNullOrEmpty(cid)) _campaignId = cid;
                if (!string.IsNullOrEmpty(cst)) _campaignStatus = cst;
                if (!string.IsNullOrEmpty(cnm)) _campaignName = cnm;
            }
            int pending = 0, running = 0, done = 0, failed = 0, needsHuman = 0;
            // Counts come from the nested "counts" object when present. Otherwise the first
            // matching integer anywhere in the response is used, and a missing key counts as 0.
            string countsBlock = JsonObjectNear(resp, "counts");
            if (!string.IsNullOrEmpty(countsBlock))
            {
                pending = JsonIntNear(countsBlock, "pending");
                running = JsonIntNear(countsBlock, "running");
                done = JsonIntNear(countsBlock, "done");
                failed = JsonIntNear(countsBlock, "failed");
                needsHuman = JsonIntNear(countsBlock, "awaitingHuman");
            }
            else
            {
                pending = JsonIntNear(resp, "pending");
                running = JsonIntNear(resp, "running");
                done = JsonIntNear(resp, "done");
                failed = JsonIntNear(resp, "failed");
                needsHuman = JsonIntNear(resp, "awaitingHuman");
            }
            // Example: pending 2, running 1, done 5, failed 0 and awaitingHuman 0 give "Pending 2
            // · Running 1 · Done 5 · Failed 0"; the "Needs you" part appears only when
            // awaitingHuman is above 0.
            _countsText = "Pending " + pending + "   ·   Running " + running + "   ·   Done " + done + "   ·   Failed " + failed
                + (needsHuman > 0 ? "   ·   Needs you " + needsHuman : "");
            StringBuilder sb = new StringBuilder();
            // Matches every innermost brace pair (no nested braces) that contains a string "id".
            // Only blocks that also carry a label become checklist lines, ticked when their "done"
            // is true.
            MatchCollection steps = Regex.Matches(resp, "\\{[^{}]*\"id\"\\s*:\\s*\"[^\"]+\"[^{}]*\\}");
            for (int i = 0; i < steps.Count; i++)
            {
                string block = steps[i].Value;
                string label = JsonString(block, "label");
                if (string.IsNullOrEmpty(label)) continue;
                bool isDone = JsonBool(block, "done");
                sb.Append(isDone ? "✓" : "○").Append("  ").Append(label).Append("\r\n");
            }
            // An empty result leaves the previous steps text in place instead of clearing it.
            if (sb.Length > 0) _stepsText = sb.ToString().TrimEnd();
            string actBlock = JsonStringMultiline(resp, "activityText");
            // Worker writes progress to activity.json locally as the browser runs.
            string localAct = "";
            try
            {
                if (File.Exists(_activityPath))
                {
                    // The worker's activity.json is read fresh on each refresh. A "running" phase
                    // is prefixed NOW, any other phase LOCAL, and read errors are ignored because
                    // the file may be mid-write.
                    string raw = File.ReadAllText(_activityPath);
                    string msg = JsonString(raw, "message");
                    string ph = JsonString(raw, "phase");
                    if (!string.IsNullOrEmpty(ph)) _localPhase = ph;
                    if (!string.IsNullOrEmpty(msg))
                        localAct = (ph == "running" ? "NOW · " : "LOCAL · ") + msg;
                }
            }
            catch { }
            if (!string.IsNullOrEmpty(actBlock))
            {
                // The server activity arrives with \n after unescaping (\r is dropped there), so
                // converting \n to \r\n here gives Windows line breaks without doubled carriage
                // returns.
                string srv = actBlock.Replace("\n", "\r\n");
                _activityText = string.IsNullOrEmpty(localAct) ? srv : (localAct + "\r\n" + srv);
            }
            else if (!string.IsNullOrEmpty(localAct))
                _activityText = localAct;
            else
                _activityText = "No jobs yet — start a campaign in the dashboard.";
            // Status line = current state (not stale activate step).
            string camp = (_campaignStatus ?? "").ToLowerInvariant();
            bool campaignRunning = camp == "running";
            bool noWork = (pending == 0 && running == 0);
            // The first matching case sets the status line: running jobs, then pending jobs, then
            // an empty queue with finished jobs, then plain connected. Example: pending 0, running
            // 0, done 12 and awaitingHuman 3 give "Queue empty — 3 job(s) need you". If none apply
            // and the agent is disconnected, the status line is left as it was.
            if (running > 0)
                SetStatus(true, "Working now — see activity below");
            else if (pending > 0)
                SetStatus(true, "Connected — " + pending + " job(s) pending");
            else if (_connected && noWork && done > 0)
            {
                // Campaign may still be set to "running" while the queue is empty
                // (or all jobs are awaiting human). Do not imply Chrome opens every heartbeat.
                if (needsHuman > 0)
                {
                    _nextStep = "Queue empty — " + done + " done, " + needsHuman + " need you in the dashboard. Chrome stays idle until those are resolved or new jobs are queued.";
                    SetStatus(true, "Queue empty — " + needsHuman + " job(s) need you");
                }
                else if (campaignRunning)
                {
                    _nextStep = "Queue empty / campaign finished (" + done + " done). No Chrome activity until new jobs are queued. Pause+Start will not invent work.";
                    SetStatus(true, "Queue empty — campaign finished (" + done + " done)");
                }
                else
                {
                    _nextStep = "No pending jobs (" + done + " done). Click Resume/Start only if the campaign is paused and jobs remain, or start a new campaign.";
                    SetStatus(true, "Connected — queue empty (" + done + " done)");
                }
            }
            else if (_connected)
                SetStatus(true, "Connected — waiting for campaign jobs");
            // Called directly, not through SetStatus, so the new next step and activity text show
            // even when no status branch matched.
            ApplyStatusUi();
        }
        catch (Exception ex) { Log("RefreshDashboard: " + ex.Message); }
        finally { Interlocked.Exchange(ref _dashBusy, 0); }
    }

    // ---- Tick (background) ----
    private void BeginTick()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try { Tick(); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    /// <summary>
    /// Rebuilds the tray menu from scratch on every status change so labels and campaign actions
    /// match current state. With campaign status "running" only Pause is offered; with "paused" or
    /// "ready" it is Resume; any other non-running status shows Start. Stop appears unless the
    /// status is cancelled, completed, failed or empty.
    /// </summary>
    private void RebuildMenu()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Open status window", null, delegate { ShowUi(); });
        menu.Items.Add("Status: " + _status);
        menu.Items.Add(_connected ? "Connected to seo-portal.example" : "Not connected");
        menu.Items.Add(WorkerAlive() ? "Execution worker: running" : "Execution worker: stopped");
        string camp = (_campaignStatus ?? "").ToLowerInvariant();
        bool inProgress = camp == "running";
        bool showResume = camp == "paused" || camp == "ready";
        bool campDone = camp == "cancelled" || camp == "completed" || camp == "failed" || camp == "";
        if (!inProgress)
            menu.Items.Add(showResume ? "Resume campaign" : "Start campaign", null, delegate { SetCampaignStatus("running"); });
        if (inProgress)
            menu.Items.Add("Pause campaign", null, delegate { SetCampaignStatus("paused"); });
        if (!campDone)
            menu.Items.Add("Stop campaign", null, delegate { SetCampaignStatus("cancelled"); });
        menu.Items.Add("Enter / change install key...", null, delegate { PromptKey(); });
        menu.Items.Add("Repair bundled runtime", null, delegate
        {
            ThreadPool.QueueUserWorkItem(delegate { EnsureBundledRuntime(true); EnsureWorkerRunning(true); });
        });
        menu.Items.Add("Start / restart worker", null, delegate
        {
            ThreadPool.QueueUserWorkItem(delegate { EnsureWorkerRunning(true); });
        });
        menu.Items.Add("Open MilaLor dashboard", null, delegate
        {
            try { Process.Start(ProductUrl); } catch { }
        });
        menu.Items.Add("Open log folder", null, delegate
        {
            try { Process.Start("explorer.exe", _dataDir); } catch { }
        });
        menu.Items.Add("Exit", null, delegate { RequestExit(); });
        // The previous menu is disposed only when it is not currently open, so a menu the user is
        // looking at is not destroyed under them.
        ContextMenuStrip old = _notify.ContextMenuStrip;
        _notify.ContextMenuStrip = menu;
        if (old != null && !old.Visible) old.Dispose();
    }

    /// <summary>
    /// Same action as the tray's repair item: a forced runtime reinstall followed by a forced
    /// worker restart, both off the UI thread.
    /// </summary>
    public void RepairRuntime()
    {
        ThreadPool.QueueUserWorkItem(delegate { EnsureBundledRuntime(true); EnsureWorkerRunning(true); });
    }

    /// <summary>
    /// Modal key dialog owned by the status window. On Activate it normalises the key to trimmed
    /// upper case, discards the old session and celebration marker, saves, and marks the next
    /// activation as user-driven. Cancel changes nothing.
    /// </summary>
    public void PromptKey()
    {
        ShowUi();
        using (Form f = new Form())
        {
            f.Text = "MilaLor AI SEO — Install key";
            f.Width = 480; f.Height = 190;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.TopMost = true;

            Label l = new Label();
            l.Left = 12; l.Top = 12; l.Width = 440; l.Height = 36;
            l.Text = "Paste your install key from https://seo-portal.example/app/ai-seo";

            TextBox t = new TextBox();
            t.Left = 12; t.Top = 54; t.Width = 440;
            t.Text = _installKey;

            Button ok = new Button();
            ok.Text = "Activate"; ok.Left = 260; ok.Width = 90; ok.Top = 100;
            ok.DialogResult = DialogResult.OK;

            Button cancel = new Button();
            cancel.Text = "Cancel"; cancel.Left = 360; cancel.Width = 90; cancel.Top = 100;
            cancel.DialogResult = DialogResult.Cancel;

            f.Controls.Add(l); f.Controls.Add(t); f.Controls.Add(ok); f.Controls.Add(cancel);
            f.AcceptButton = ok; f.CancelButton = cancel;

            if (f.ShowDialog(_ui) == DialogResult.OK)
            {
                _installKey = (t.Text ?? "").Trim().ToUpperInvariant();
                _sessionToken = "";
                _celebratedToken = "";
                SaveConfig();
                Log("Install key updated (len=" + _installKey.Length + ")");
                Interlocked.Exchange(ref _userActivatePending, 1);
                BeginTick();
            }
        }
    }

    private void Tick()
    {
        try
        {
            // Without a key nothing else runs; the timer keeps calling Tick, so entering a key
            // later is picked up.
            if (string.IsNullOrEmpty(_installKey) || _installKey.Trim().Length == 0)
            {
                SetStatus(false, "No install key — click Enter install key");
                return;
            }

            if (string.IsNullOrEmpty(_sessionToken))
            {
                // Exchange reads and clears the pending flag in one step, so exactly one
                // activation is treated as user-initiated per key submission.
                bool interactive = Interlocked.Exchange(ref _userActivatePending, 0) == 1;
                Activate(interactive);
                return;
            }

            // Heartbeat may clear the session, on revocation or when a quiet re-activation fails,
            // so the token is checked again before the worker is ensured.
            Heartbeat();
            // A revoked purchase (or a failed re-activation) dropped the session: the worker stays stopped.
            if (string.IsNullOrEmpty(_sessionToken)) return;
            EnsureBundledRuntime(false);
            EnsureWorkerRunning(false);
        }
        catch (Exception ex)
        {
            // Any failure, including network exceptions thrown by Post, ends here. The session is
            // kept, so the next tick simply retries.
            Log("Tick error: " + ex);
            SetStatus(false, "Error: " + Trunc(ex.Message, 80));
        }
    }

    /// <summary>
    /// Exchanges the install key and device id for a session token. On failure it reports the
    /// server's message or error text. On success it saves the token, ensures runtime and worker
    /// (restarting the worker if the user triggered this), refreshes the dashboard and, only for a
    /// user-driven first connect, shows the welcome balloon, browser and message box.
    /// </summary>
    private void Activate(bool interactive)
    {
        EnsureDeviceId();
        SetStatus(false, "Activating with seo-portal.example…");

        // Values pass through Esc because the JSON is assembled by hand; the device name joins the
        // machine name with a fixed suffix.
        string body = "{\"installKey\":\"" + Esc(_installKey) + "\","
            + "\"deviceId\":\"" + Esc(_deviceId) + "\","
            + "\"deviceName\":\"" + Esc(Environment.MachineName + " / Windows Agent") + "\"}";

        string resp = Post(ApiBase + "/agent/activate", body);
        string tok = JsonString(resp, "sessionToken");
        // A response without a non-empty sessionToken counts as failure, whether it is an error
        // body or malformed.
        if (string.IsNullOrEmpty(tok))
        {
            string msg = JsonString(resp, "message");
            if (string.IsNullOrEmpty(msg)) msg = JsonString(resp, "error");
            if (string.IsNullOrEmpty(msg)) msg = "Activate failed — check key / purchase";
            Log("Activate failed: " + Trunc(resp, 400));
            SetStatus(false, msg);

            // Tell the user why nothing is happening — but not on every tick.
            if (interactive || (DateTime.UtcNow - _lastActivateFailUi).TotalMinutes >= 10)
            {
                _lastActivateFailUi = DateTime.UtcNow;
                Balloon("Activation failed", msg);
                if (interactive)
                {
                    _ui.BeginInvoke((MethodInvoker)delegate
                    {
                        ShowUi();
                        try
                        {
                            MessageBox.Show(
                                _ui,
                                msg + "\n\nGet a valid install key from:\n" + ProductUrl,
                                "MilaLor AI SEO — Activation failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                        }
                        catch { }
                    });
                }
            }
            return;
        }

        // Captured before _sessionToken is overwritten; a token equal to the stored celebration
        // marker means this connection was already announced.
        bool firstConnect = !string.Equals(_celebratedToken, tok, StringComparison.Ordinal);
        _sessionToken = tok;
        SaveConfig();
        Log(interactive ? "Activated OK (user)" : "Activated OK (quiet reconnect)");
        SetStatus(true, "Connected — waiting for campaign jobs");
        EnsureBundledRuntime(false);
        // Passing the interactive flag as forceRestart means a user activation always restarts the
        // worker, so it starts with the new session.
        EnsureWorkerRunning(interactive);
        RefreshDashboard();

        // One-time celebration on first successful user connect only — never every reconnect.
        if (interactive && firstConnect)
        {
            _celebratedToken = tok;
            Balloon("MilaLor AI SEO Agent", "Connected. Start a campaign in the dashboard — Chrome will open when jobs arrive.");
            ShowUi();
            try { Process.Start(ProductUrl); } catch { }
            try
            {
                if (_ui != null && _ui.IsHandleCreated)
                {
                    _ui.BeginInvoke((MethodInvoker)delegate
                    {
                        try
                        {
                            MessageBox.Show(
                                _ui,
                                "Agent is connected and waiting.\n\n"
                                + "Nothing opens yet until you start an offsite campaign in the dashboard (browser just opened).\n\n"
                                + "When jobs are queued, Chrome will open on this PC automatically and work them.\n\n"
                                + "Keep this Agent window / tray icon running.",
                                "MilaLor AI SEO — Connected",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Confirms the session. An empty reply keeps the session. A reply without an "allowed" field
    /// drops the token and re-activates quietly. allowed=false revokes: the session is cleared, the
    /// worker stopped and the reason shown. Any other reply updates the connected status, then
    /// refreshes the dashboard.
    /// </summary>
    private void Heartbeat()
    {
        EnsureDeviceId();
        string body = "{\"sessionToken\":\"" + Esc(_sessionToken) + "\",\"deviceId\":\"" + Esc(_deviceId) + "\"}";
        string resp = Post(ApiBase + "/agent/heartbeat", body);
        if (string.IsNullOrEmpty(resp))
        {
            Log("Heartbeat: empty response (keeping session)");
            return;
        }

        // Do NOT treat 401/expired as revoked. Only explicit allowed=false
        // means the install key / purchase is no longer valid.
        if (resp.IndexOf("\"allowed\"", StringComparison.Ordinal) < 0)
        {
            Log("Heartbeat: no allowed field — " + Trunc(resp, 200));
            _sessionToken = "";
            SaveConfig();
            SetStatus(false, "Session expired — reconnecting…");
            try { Activate(false); }
            catch (Exception ex) { Log("Quiet reconnect: " + ex.Message); }
            return;
        }

        // Reached only when "allowed" is present; JsonBool returns false both for an explicit
        // false and for a non-boolean value.
        if (!JsonBool(resp, "allowed"))
        {
            _sessionToken = "";
            SaveConfig();
            StopWorker();
            string reason = JsonString(resp, "reason");
            if (string.IsNullOrEmpty(reason)) reason = "Purchase required";
            SetStatus(false, reason);
            if ((DateTime.UtcNow - _lastRevokedUi).TotalMinutes >= 30)
            {
                _lastRevokedUi = DateTime.UtcNow;
                Balloon("MilaLor AI SEO", reason);
            }
            return;
        }

        // The label shows which stage a connected agent is in: worker running, runtime present but
        // worker not yet running, or runtime still missing.
        string msg = WorkerAlive()
            ? "Connected — waiting for campaign jobs"
            : (HasBundledNode() ? "Connected (starting worker)" : "Installing bundled runtime…");
        SetStatus(true, msg);
        RefreshDashboard();
    }

    /// <summary>
    /// Makes sure node.exe, worker.js and a Playwright install exist in the data folder. It first
    /// copies runtime and worker folders found next to the executable or in its parent folder, then
    /// downloads the pack if anything is still missing or force is set. Success is judged only by
    /// whether node.exe is found afterwards.
    /// </summary>
    private void EnsureBundledRuntime(bool force)
    {
        if (Interlocked.Exchange(ref _runtimeBusy, 1) == 1) return;
        try
        {
            if (!force && HasBundledNode() && HasWorkerJs() && HasPlaywright())
                return;
            // Copies overwrite files in place, and TryCopyTree ignores per-file failures, so files
            // locked by a running worker would silently stay old without this stop.
            if (force) StopWorker();   // a running worker holds its files

            SetStatus(_connected, "Installing bundled runtime (one-time)…");
            Balloon("MilaLor AI SEO", "Installing bundled Node + browser engine. This is automatic.");
            Log("EnsureBundledRuntime force=" + force);

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // 1) copy from the folders next to the executable
            TryCopyTree(Path.Combine(baseDir, "runtime"), _runtimeDir);
            TryCopyTree(Path.Combine(baseDir, "worker"), _workerDir);
            // 2) also try the parent folder layout
            string parent = "";
            // TrimEnd removes the trailing separator of BaseDirectory, otherwise GetParent would
            // return the base folder itself.
            DirectoryInfo pd = Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar));
            if (pd != null) parent = pd.FullName;
            if (!string.IsNullOrEmpty(parent))
            {
                TryCopyTree(Path.Combine(parent, "runtime"), _runtimeDir);
                TryCopyTree(Path.Combine(parent, "worker"), _workerDir);
            }

            // Runs after the local copies, so a layout shipped next to the executable avoids the
            // download. A forced repair always downloads.
            if (force || !HasBundledNode() || !HasWorkerJs() || !HasPlaywright())
                DownloadAndExtractRuntime();

            if (!HasBundledNode())
            {
                SetStatus(_connected, "Runtime install failed — use Repair bundled runtime");
                Log("Runtime install failed — node.exe missing");
                return;
            }

            SetStatus(_connected, "Bundled runtime ready");
            Log("Bundled runtime ready");
        }
        catch (Exception ex)
        {
            Log("Runtime setup error: " + ex);
            SetStatus(_connected, "Runtime setup: " + Trunc(ex.Message, 60));
        }
        finally
        {
            Interlocked.Exchange(ref _runtimeBusy, 0);
        }
    }

    /// <summary>
    /// Downloads the runtime zip into the data folder, extracts it to a scratch folder and copies
    /// its runtime and worker trees into place. A download failure is rethrown with a readable
    /// message for EnsureBundledRuntime to log and show; extraction or copy errors propagate
    /// unchanged. The zip and scratch folder are removed afterwards on a best-effort basis.
    /// </summary>
    private void DownloadAndExtractRuntime()
    {
        string zipPath = Path.Combine(_dataDir, "MilaLor-AI-SEO-Runtime.zip");
        try
        {
            SetStatus(_connected, "Downloading runtime pack (~350 MB)…");
            using (WebClient wc = new WebClient())
            {
                wc.Headers["User-Agent"] = "MilaLor-AI-SEO-Agent/" + AgentVersion;
                wc.DownloadFile(RuntimeZipUrl, zipPath);
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Could not download runtime pack: " + ex.Message);
        }

        string extractTemp = Path.Combine(_dataDir, "_runtime_extract");
        // ZipFile.ExtractToDirectory throws if a target file already exists, so leftovers from an
        // interrupted extraction are cleared first.
        if (Directory.Exists(extractTemp))
        {
            try { Directory.Delete(extractTemp, true); } catch { }
        }
        Directory.CreateDirectory(extractTemp);
        SetStatus(_connected, "Extracting runtime pack…");
        ZipFile.ExtractToDirectory(zipPath, extractTemp);

        // zip may contain runtime/ + worker/ at root or nested one folder
        string srcRuntime = FindDir(extractTemp, "runtime");
        string srcWorker = FindDir(extractTemp, "worker");
        if (!string.IsNullOrEmpty(srcRuntime)) TryCopyTree(srcRuntime, _runtimeDir);
        if (!string.IsNullOrEmpty(srcWorker)) TryCopyTree(srcWorker, _workerDir);
        try { File.Delete(zipPath); } catch { }
        try { Directory.Delete(extractTemp, true); } catch { }
    }

    /// <summary>
    /// Looks for a subfolder by name at the root and then one level down, covering zips with or
    /// without a single top-level folder. Returns an empty string when neither exists or listing
    /// fails.
    /// </summary>
    private static string FindDir(string root, string name)
    {
        string direct = Path.Combine(root, name);
        if (Directory.Exists(direct)) return direct;
        try
        {
            foreach (string sub in Directory.GetDirectories(root))
            {
                string c = Path.Combine(sub, name);
                if (Directory.Exists(c)) return c;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Recursively copies every file under src into dest, keeping relative paths and overwriting
    /// existing files. Example: src C:\x\runtime and file C:\x\runtime\bin\a.dll give target
    /// dest\bin\a.dll. A missing source is a no-op, and files that fail to copy are skipped
    /// silently.
    /// </summary>
    private static void TryCopyTree(string src, string dest)
    {
        if (string.IsNullOrEmpty(src) || !Directory.Exists(src)) return;
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string rel = file.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string target = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? dest);
            try { File.Copy(file, target, true); }
            catch { }
        }
    }

    private bool HasBundledNode()
    {
        return File.Exists(BundledNodePath());
    }

    private bool HasWorkerJs()
    {
        return File.Exists(Path.Combine(_workerDir, "worker.js"));
    }

    /// <summary>
    /// Either the npm package folder or a downloaded browser folder is enough to count Playwright
    /// as present.
    /// </summary>
    private bool HasPlaywright()
    {
        return Directory.Exists(Path.Combine(_workerDir, "node_modules", "playwright"))
            || Directory.Exists(Path.Combine(_workerDir, ".local-browsers"));
    }

    /// <summary>
    /// Probes node.exe in the data runtime folder, then beside the executable, then in its parent
    /// folder. If none exists it returns the data-folder path anyway, so callers can test it with
    /// File.Exists and HasBundledNode reports false.
    /// </summary>
    private string BundledNodePath()
    {
        string dataNode = Path.Combine(_runtimeDir, "node.exe");
        if (File.Exists(dataNode)) return dataNode;
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string near = Path.Combine(baseDir, "runtime", "node.exe");
        if (File.Exists(near)) return near;
        string parent = "";
        DirectoryInfo dt = Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar));
        if (dt != null) parent = dt.FullName;
        if (!string.IsNullOrEmpty(parent))
        {
            string p2 = Path.Combine(parent, "runtime", "node.exe");
            if (File.Exists(p2)) return p2;
        }
        return dataNode;
    }

    /// <summary>
    /// Synchronized locks on this instance, so a forced restart and a routine check cannot both
    /// pass the alive test and start two workers.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]   // the menu's restart and the background tick may both get here
    private void EnsureWorkerRunning(bool forceRestart)
    {
        if (forceRestart) StopWorker();
        if (WorkerAlive()) return;

        // A runtime install already in progress elsewhere makes this call return at once, and the
        // checks below then report what is missing.
        if (!HasBundledNode() || !HasWorkerJs())
            EnsureBundledRuntime(false);

        string node = BundledNodePath();
        // A Node found on PATH is used only when the bundled one is absent.
        if (!File.Exists(node)) node = FindSystemNode();
        if (string.IsNullOrEmpty(node) || !File.Exists(node))
        {
            SetStatus(_connected, "Bundled runtime missing — click Repair runtime");
            return;
        }

        string entry = Path.Combine(_workerDir, "worker.js");
        if (!File.Exists(entry))
        {
            SetStatus(_connected, "Worker files missing — click Repair runtime");
            return;
        }

        // Clears any stray worker from earlier runs before a new one starts, since WorkerAlive did
        // not find one it could adopt.
        KillOrphanWorkers();

        string pwDir = Path.Combine(_workerDir, "node_modules", "playwright");
        // When the Playwright package is missing, npm install runs in the worker folder using
        // npm-cli.js from the runtime or from beside the chosen node. It waits up to 300000 ms
        // (five minutes); failure is only logged and the worker still starts.
        if (!Directory.Exists(pwDir))
        {
            SetStatus(_connected, "Installing Playwright into bundled worker…");
            try
            {
                string npmCli = Path.Combine(_runtimeDir, "node_modules", "npm", "bin", "npm-cli.js");
                if (!File.Exists(npmCli))
                    npmCli = Path.Combine(Path.GetDirectoryName(node) ?? "", "node_modules", "npm", "bin", "npm-cli.js");
                if (File.Exists(npmCli))
                {
                    ProcessStartInfo pi = new ProcessStartInfo();
                    pi.FileName = node;
                    pi.Arguments = "\"" + npmCli + "\" install --omit=dev --no-audit --no-fund";
                    pi.WorkingDirectory = _workerDir;
                    pi.CreateNoWindow = true;
                    pi.UseShellExecute = false;
                    Process p = Process.Start(pi);
                    if (p != null) using (p) p.WaitForExit(300000);
                }
            }
            catch (Exception ex) { Log("npm install playwright: " + ex.Message); }
        }

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = node;
            psi.Arguments = "\"" + entry + "\"";
            psi.WorkingDirectory = _workerDir;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Points Playwright at browsers stored inside the worker folder instead of the
            // per-user default cache, so the pack's browser engine is used.
            psi.EnvironmentVariables["PLAYWRIGHT_BROWSERS_PATH"] = Path.Combine(_workerDir, ".local-browsers");
            // Tell worker where the agent config lives.
            psi.EnvironmentVariables["NB_AI_SEO_CONFIG"] = _configPath;
            _worker = Process.Start(psi);
            // Drain the worker's output, or its log lines pile up in the pipes.
            if (_worker != null) { _worker.BeginOutputReadLine(); _worker.BeginErrorReadLine(); }
            // The pid is written so a later agent instance can adopt or kill this worker through
            // WorkerAlive and StopWorker; a failed start writes 0, which deletes the file.
            WriteWorkerPid(_worker != null ? _worker.Id : 0);
            Log("Worker started pid=" + (_worker != null ? _worker.Id.ToString() : "?"));
            SetStatus(_connected, "Execution worker started");
        }
        catch (Exception ex)
        {
            Log("Worker start failed: " + ex);
            SetStatus(_connected, "Worker start failed: " + Trunc(ex.Message, 60));
        }
    }

    /// <summary>
    /// Alive means the held process has not exited, or the pid in worker.pid belongs to a running
    /// process named node, which is then adopted as _worker. Errors from exited or inaccessible
    /// processes count as not alive.
    /// </summary>
    private bool WorkerAlive()
    {
        try { if (_worker != null && !_worker.HasExited) return true; }
        catch { }
        int pid = ReadWorkerPid();
        if (pid > 0)
        {
            try
            {
                Process p = Process.GetProcessById(pid);
                if (p != null && !p.HasExited && IsNode(p)) { _worker = p; return true; }
            }
            catch { }
        }
        return false;
    }

    // A worker.pid left by a crash or before a reboot may name another process by now.
    private static bool IsNode(Process p)
    {
        return string.Equals(Path.GetFileNameWithoutExtension(p.ProcessName), "node", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stops the worker three ways: the held process (waiting up to 5 seconds), the process named
    /// in worker.pid if it is node, and any matching orphan found by command line. The pid file is
    /// deleted last.
    /// </summary>
    private void StopWorker()
    {
        // Kill does not wait: until the worker has exited, WorkerAlive (from the menu) could adopt it again.
        try { if (_worker != null && !_worker.HasExited) { _worker.Kill(); _worker.WaitForExit(5000); } }
        catch { }
        _worker = null;
        int pid = ReadWorkerPid();
        if (pid > 0)
        {
            try
            {
                Process p = Process.GetProcessById(pid);
                if (p != null && !p.HasExited && IsNode(p)) p.Kill();
            }
            catch { }
        }
        KillOrphanWorkers();
        WriteWorkerPid(0);
    }

    /// <summary>
    /// Uses wmic to terminate node.exe processes whose command line contains the data folder name
    /// followed by worker.js, which catches workers whose pid file was lost. It waits up to 8
    /// seconds, and a missing wmic is ignored.
    /// </summary>
    private void KillOrphanWorkers()
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "wmic";
            psi.Arguments = "process where \"name='node.exe' and CommandLine like '%AI-SEO-Agent%worker.js%'\" call terminate";
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Process x = Process.Start(psi);
            if (x != null) using (x) x.WaitForExit(8000);
        }
        catch { }
    }

    /// <summary>
    /// A pid of 0 or less means no worker and deletes the file instead of writing it.
    /// </summary>
    private void WriteWorkerPid(int pid)
    {
        try
        {
            if (pid <= 0)
            {
                if (File.Exists(_workerPidPath)) File.Delete(_workerPidPath);
                return;
            }
            File.WriteAllText(_workerPidPath, pid.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Returns 0 for a missing, unreadable or non-numeric file, which every caller treats as no
    /// recorded worker.
    /// </summary>
    private int ReadWorkerPid()
    {
        try
        {
            if (!File.Exists(_workerPidPath)) return 0;
            int v;
            return int.TryParse(File.ReadAllText(_workerPidPath).Trim(), out v) ? v : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Walks PATH entries in order and returns the first node.exe or node found, or an empty
    /// string.
    /// </summary>
    private static string FindSystemNode()
    {
        string[] names = { "node.exe", "node" };
        string raw = Environment.GetEnvironmentVariable("PATH") ?? "";
        string[] dirs = raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < dirs.Length; i++)
        {
            for (int j = 0; j < names.Length; j++)
            {
                string c = Path.Combine(dirs[i].Trim(), names[j]);
                if (File.Exists(c)) return c;
            }
        }
        return "";
    }

    /// <summary>
    /// Posts JSON and returns the response body. HTTP error statuses that carry a body are returned
    /// as text too, so callers can read server error messages. Only failures with no response, such
    /// as timeouts after 25 seconds or DNS errors, throw.
    /// </summary>
    private string Post(string url, string json)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.ContentType = "application/json";
        req.UserAgent = "MilaLor-AI-SEO-Agent/" + AgentVersion;
        req.Timeout = 25000;
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        req.ContentLength = bytes.Length;
        using (Stream s = req.GetRequestStream())
            s.Write(bytes, 0, bytes.Length);
        try
        {
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
        catch (WebException wex)
        {
            if (wex.Response != null)
            {
                using (StreamReader reader = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            throw;
        }
    }

    private void EnsureDeviceId()
    {
        // A stored id of 8 or more characters is kept; otherwise a new one like pc_ plus 32 hex
        // digits (35 characters) is generated and saved right away.
        if (!string.IsNullOrEmpty(_deviceId) && _deviceId.Length >= 8) return;
        _deviceId = "pc_" + Guid.NewGuid().ToString("N");
        SaveConfig();
    }

    /// <summary>
    /// Reads key=value lines, splitting at the first '=' so values may contain '='. Lines without
    /// '=' or starting with it are skipped, unknown keys are ignored, and a repeated key keeps its
    /// last value.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            if (!File.Exists(_configPath)) return;
            foreach (string line in File.ReadAllLines(_configPath))
            {
                int idx = line.IndexOf('=');
                if (idx <= 0) continue;
                string k = line.Substring(0, idx).Trim();
                string v = line.Substring(idx + 1).Trim();
                if (k == "deviceId") _deviceId = v;
                if (k == "installKey") _installKey = v;
                if (k == "sessionToken") _sessionToken = v;
            }
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole file with all three values on every call, so each saved state is
    /// complete; write errors are swallowed.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            File.WriteAllText(_configPath,
                "deviceId=" + _deviceId + "\r\n" +
                "installKey=" + _installKey + "\r\n" +
                "sessionToken=" + _sessionToken + "\r\n");
        }
        catch { }
    }

    private void Log(string line)
    {
        try { File.AppendAllText(_logPath, DateTime.UtcNow.ToString("o") + " " + line + "\r\n"); }
        catch { }
    }

    /// <summary>
    /// Sets the connection flag and status (truncated to 90 characters) from any thread. When
    /// called off the UI thread with a live form handle, the display update is posted with
    /// BeginInvoke; otherwise it runs inline.
    /// </summary>
    private void SetStatus(bool connected, string status)
    {
        _connected = connected;
        _status = Trunc(status, 90);
        if (_ui != null && _ui.IsHandleCreated && _ui.InvokeRequired)
        {
            try { _ui.BeginInvoke((MethodInvoker)ApplyStatusUi); }
            catch { }
            return;
        }
        ApplyStatusUi();
    }

    private void ApplyStatusUi()
    {
        try
        {
            // NotifyIcon.Text on .NET Framework rejects text longer than 63 characters, hence the
            // truncation.
            _notify.Text = Trunc("MilaLor AI SEO - " + _status, 63);
            RebuildMenu();
            _ui.RefreshStatus();
        }
        catch { }
    }

    private void Balloon(string title, string text)
    {
        try
        {
            _notify.BalloonTipTitle = title;
            _notify.BalloonTipText = text;
            _notify.ShowBalloonTip(6000);
        }
        catch { }
    }

    /// <summary>
    /// Sends the requested campaign status (running, paused or cancelled) on a pool thread,
    /// including the known campaign id when there is one. A reply that contains a "status" or "id"
    /// key counts as success and updates campaign id, status and name. Anything else is shown as
    /// the server's message, error or raw text.
    /// </summary>
    public void SetCampaignStatus(string status)
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                if (string.IsNullOrEmpty(_sessionToken) || string.IsNullOrEmpty(_deviceId))
                {
                    SetStatus(false, "Activate with install key first");
                    return;
                }
                SetStatus(_connected, "Updating campaign…");
                string body = "{\"sessionToken\":\"" + Esc(_sessionToken) + "\","
                    + "\"deviceId\":\"" + Esc(_deviceId) + "\","
                    + "\"status\":\"" + Esc(status) + "\"";
                if (!string.IsNullOrEmpty(_campaignId))
                    body += ",\"campaignId\":\"" + Esc(_campaignId) + "\"";
                body += "}";
                string resp = Post(ApiBase + "/agent/campaign/status", body);
                if (resp.IndexOf("\"status\"") < 0 && resp.IndexOf("\"id\"") < 0)
                {
                    string emsg = JsonString(resp, "message");
                    if (string.IsNullOrEmpty(emsg)) emsg = JsonString(resp, "error");
                    if (string.IsNullOrEmpty(emsg)) emsg = Trunc(resp, 120);
                    Log("Campaign status failed: " + Trunc(resp, 400));
                    SetStatus(_connected, string.IsNullOrEmpty(emsg) ? "Campaign update failed" : emsg);
                    return;
                }
                string st = JsonString(resp, "status");
                string cid = JsonString(resp, "id");
                string nm = JsonString(resp, "normalizedDomain");
                if (!string.IsNullOrEmpty(cid)) _campaignId = cid;
                if (!string.IsNullOrEmpty(st)) _campaignStatus = st;
                if (!string.IsNullOrEmpty(nm)) _campaignName = nm;
                Log("Campaign " + _campaignId + " → " + _campaignStatus);
                // Any requested status other than running or paused is announced as stopped.
                string human = status == "running" ? "Campaign started / resumed"
                    : (status == "paused" ? "Campaign paused" : "Campaign stopped");
                SetStatus(true, human);
                Balloon("MilaLor AI SEO", human + (string.IsNullOrEmpty(_campaignName) ? "" : " · " + _campaignName));
                RefreshDashboard();
            }
            catch (Exception ex)
            {
                Log("SetCampaignStatus: " + ex.Message);
                SetStatus(_connected, "Campaign control error: " + Trunc(ex.Message, 60));
            }
        });
    }

    /// <summary>
    /// Escapes backslashes before quotes. For input a"b this gives a\"b; escaping quotes first
    /// would then double the inserted backslash, giving a\\"b and ending the JSON string early.
    /// </summary>
    private static string Esc(string s)
    {
        if (s == null) return "";
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Returns the unescaped value of the first "key": "string" pair anywhere in the text, ignoring
    /// nesting, or an empty string. The pattern lets escaped quotes appear inside the value.
    /// </summary>
    private static string JsonString(string json, string key)
    {
        if (string.IsNullOrEmpty(json)) return "";
        Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
        if (!m.Success) return "";
        return UnescapeJson(m.Groups[1].Value);
    }

    /// <summary>
    /// Finds the first "key": { and returns that object including its braces by counting depth.
    /// Example: "counts":{"a":{"b":1}} yields {"a":{"b":1}}. An unbalanced object yields an empty
    /// string.
    /// </summary>
    private static string JsonObjectNear(string json, string key)
    {
        if (string.IsNullOrEmpty(json)) return "";
        Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\{");
        if (!m.Success) return "";
        int start = m.Index + m.Length - 1;
        int depth = 0;
        for (int i = start; i < json.Length; i++)
        {
            if (json[i] == '{') depth++;
            else if (json[i] == '}')
            {
                depth--;
                if (depth == 0) return json.Substring(start, i - start + 1);
            }
        }
        return "";
    }

    private static string JsonStringMultiline(string json, string key)
    {
        return JsonString(json, key);
    }

    /// <summary>
    /// Reads the first integer after "key":; a missing key, a non-numeric value or an int overflow
    /// all give 0.
    /// </summary>
    private static int JsonIntNear(string json, string key)
    {
        if (string.IsNullOrEmpty(json)) return 0;
        Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)");
        if (!m.Success) return 0;
        int v;
        return int.TryParse(m.Groups[1].Value, out v) ? v : 0;
    }

    /// <summary>
    /// Handles only \n, \r, \" and \\. \n becomes a newline, \r is dropped, and the other two lose
    /// their backslash; all other escapes stay as written.
    /// </summary>
    private static string UnescapeJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return Regex.Replace(s, "\\\\([nr\"\\\\])", delegate (Match m)
        {
            string c = m.Groups[1].Value;
            return c == "n" ? "\n" : c == "r" ? "" : c;
        });
    }

    /// <summary>
    /// Case-insensitive match on the first true/false after the key; anything else, including a
    /// missing key, reads as false.
    /// </summary>
    private static bool JsonBool(string json, string key)
    {
        if (string.IsNullOrEmpty(json)) return false;
        Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
        return m.Success && string.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cuts strings longer than n down to n characters including a trailing "...": with n = 10,
    /// "abcdefghijkl" becomes "abcdefg...". Null and empty give an empty string.
    /// </summary>
    private static string Trunc(string s, int n)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.Length > n) return s.Substring(0, n - 3) + "...";
        return s;
    }
}
