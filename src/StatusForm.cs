/*
 * Builds a fixed-layout Windows Forms status window over an AgentApp instance, which supplies
 * every displayed value and receives every button action. The constructor lays out labels, the
 * activity box, the install-key field and buttons, wires each button to an AgentApp call or a
 * shell launch, then fills everything once through RefreshStatus. After that, callers may call
 * RefreshStatus from any thread: it moves the work onto the UI thread, and ApplyRefresh rereads
 * the app's state, rewrites the texts and rearranges the campaign buttons by campaign status and
 * connection. Exceptions from launching, refreshing or focusing are caught and ignored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class StatusForm : Form
{
    /// <summary>
    /// Every displayed value is read from this object and every button acts on it; the form keeps
    /// no campaign or connection state of its own.
    /// </summary>
    private readonly AgentApp _app;
    private readonly Panel _nextPanel;
    private readonly Label _nextLabel;
    private readonly Label _status;
    private readonly Label _counts;
    private readonly Label _steps;
    /// <summary>
    /// Starts as a plain heading; ApplyRefresh rewrites it to also carry the campaign name and
    /// status.
    /// </summary>
    private readonly Label _campLabel;
    private readonly Button _btnStart;
    private readonly Button _btnPause;
    private readonly Button _btnStop;
    private readonly TextBox _activity;
    private readonly TextBox _keyBox;
    private readonly Label _conn;

    public StatusForm(AgentApp app)
    {
        _app = app;
        Text = "MilaLor AI SEO Agent";
        Width = 640;
        Height = 680;
        // Controls are placed by absolute coordinates with no anchoring, so the fixed border and
        // disabled maximize keep the window at the size the layout assumes.
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = false;
        BackColor = Color.FromArgb(248, 249, 251);
        Font = new Font("Segoe UI", 9f);

        var title = new Label
        {
            Left = 18,
            Top = 14,
            Width = 420,
            Height = 26,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.FromArgb(20, 24, 36),
            Text = "MilaLor AI SEO Agent",
            BackColor = Color.Transparent
        };
        var versionLabel = new Label
        {
            Left = 520,
            Top = 18,
            Width = 90,
            Height = 20,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(110, 118, 135),
            Text = "v" + app.Version,
            BackColor = Color.Transparent
        };
        _status = new Label
        {
            Left = 18,
            Top = 44,
            Width = 590,
            Height = 22,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 34, 48),
            Text = "Starting…",
            BackColor = Color.Transparent
        };
        _conn = new Label
        {
            Left = 18,
            Top = 66,
            Width = 590,
            Height = 18,
            ForeColor = Color.FromArgb(110, 118, 135),
            Text = "",
            BackColor = Color.Transparent
        };

        _nextPanel = new Panel
        {
            Left = 18,
            Top = 92,
            Width = 590,
            Height = 56,
            BackColor = Color.FromArgb(232, 244, 255),
            Padding = new Padding(12)
        };
        var nextTitle = new Label
        {
            Left = 12,
            Top = 6,
            Width = 560,
            Height = 16,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(20, 90, 160),
            Text = "WHAT TO DO NEXT",
            BackColor = Color.Transparent
        };
        _nextLabel = new Label
        {
            Left = 12,
            Top = 24,
            Width = 560,
            Height = 26,
            ForeColor = Color.FromArgb(20, 40, 70),
            Text = app.NextStep,
            BackColor = Color.Transparent
        };
        // Children of the panel use coordinates relative to the panel, not the form.
        _nextPanel.Controls.Add(nextTitle);
        _nextPanel.Controls.Add(_nextLabel);

        // Campaign controls row
        _campLabel = new Label
        {
            Left = 18,
            Top = 156,
            Width = 590,
            Height = 18,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(90, 96, 110),
            Text = "CAMPAIGN CONTROLS",
            BackColor = Color.Transparent
        };
        _btnStart = new Button { Text = "Start", Left = 18, Top = 176, Width = 110, Height = 30 };
        // These status strings are the same values ApplyRefresh lowercases and compares, so the
        // app is expected to report them back in CampaignStatus.
        _btnStart.Click += (_, __) => _app.SetCampaignStatus("running");
        _btnPause = new Button { Text = "Pause", Left = 136, Top = 176, Width = 90, Height = 30 };
        _btnPause.Click += (_, __) => _app.SetCampaignStatus("paused");
        _btnStop = new Button { Text = "Stop", Left = 234, Top = 176, Width = 90, Height = 30 };
        _btnStop.Click += (_, __) => _app.SetCampaignStatus("cancelled");

        var checklistLabel = new Label
        {
            Left = 18,
            Top = 216,
            Width = 280,
            Height = 18,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(90, 96, 110),
            Text = "CHECKLIST",
            BackColor = Color.Transparent
        };
        _steps = new Label
        {
            Left = 18,
            Top = 234,
            Width = 590,
            Height = 70,
            ForeColor = Color.FromArgb(35, 40, 55),
            Text = "",
            BackColor = Color.Transparent
        };

        _counts = new Label
        {
            Left = 18,
            Top = 306,
            Width = 590,
            Height = 22,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(25, 28, 40),
            Text = app.CountsText,
            BackColor = Color.Transparent
        };

        var activityLabel = new Label
        {
            Left = 18,
            Top = 332,
            Width = 280,
            Height = 18,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(90, 96, 110),
            Text = "ACTIVITY (NOW / PENDING / DONE)",
            BackColor = Color.Transparent
        };
        _activity = new TextBox
        {
            Left = 18,
            Top = 352,
            Width = 590,
            Height = 120,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(30, 34, 48),
            Font = new Font("Consolas", 9f),
            Text = app.ActivityText
        };

        var keyLabel = new Label
        {
            Left = 18,
            Top = 482,
            Width = 400,
            Height = 18,
            Text = "Install key",
            ForeColor = Color.FromArgb(90, 96, 110),
            BackColor = Color.Transparent
        };
        _keyBox = new TextBox
        {
            Left = 18,
            Top = 502,
            Width = 470,
            Height = 26,
            Text = app.CurrentInstallKey
        };
        var btnActivate = new Button { Text = "Activate", Left = 498, Top = 500, Width = 110, Height = 30, FlatStyle = FlatStyle.System };
        btnActivate.Click += (_, __) => _app.ApplyInstallKey(_keyBox.Text);

        var btnOpen = new Button { Text = "Open dashboard", Left = 18, Top = 546, Width = 130, Height = 32 };
        // Opens the dashboard address through the shell, normally in the default browser; any
        // launch failure is ignored.
        btnOpen.Click += (_, __) => { try { System.Diagnostics.Process.Start(_app.DashboardUrl); } catch {} };
        var btnLog = new Button { Text = "Open logs", Left = 158, Top = 546, Width = 100, Height = 32 };
        // Opens Explorer on the app's data directory; any launch failure is ignored.
        btnLog.Click += (_, __) => { try { System.Diagnostics.Process.Start("explorer.exe", _app.DataDir); } catch {} };
        var btnRepair = new Button { Text = "Repair runtime", Left = 268, Top = 546, Width = 120, Height = 32 };
        btnRepair.Click += (_, __) => _app.RepairRuntime();
        var btnExit = new Button { Text = "Exit", Left = 508, Top = 546, Width = 100, Height = 32 };
        btnExit.Click += (_, __) => _app.RequestExit();

        // Pressing Enter anywhere on the form clicks Activate, sending the key box text to
        // ApplyInstallKey.
        AcceptButton = btnActivate;

        Controls.Add(title);
        Controls.Add(versionLabel);
        Controls.Add(_status);
        Controls.Add(_conn);
        Controls.Add(_nextPanel);
        Controls.Add(_campLabel);
        Controls.Add(_btnStart);
        Controls.Add(_btnPause);
        Controls.Add(_btnStop);
        Controls.Add(checklistLabel);
        Controls.Add(_steps);
        Controls.Add(_counts);
        Controls.Add(activityLabel);
        Controls.Add(_activity);
        Controls.Add(keyLabel);
        Controls.Add(_keyBox);
        Controls.Add(btnActivate);
        Controls.Add(btnOpen);
        Controls.Add(btnLog);
        Controls.Add(btnRepair);
        Controls.Add(btnExit);

        // Fills every control from current app state before the form is shown, overwriting the
        // constructor's placeholder button layout and campaign heading.
        RefreshStatus();
        // When no install key is stored yet, the key box takes focus once the window first
        // appears, so the user can type a key and press Enter.
        Shown += delegate {
            try {
                TopMost = false;
                if (string.IsNullOrEmpty(_app.CurrentInstallKey)) _keyBox.Focus();
            } catch {}
        };
    }

    /// <summary>
    /// Callable from any thread: a disposed form is left untouched, a non-UI caller queues the
    /// update and returns at once, and a UI-thread caller applies it immediately.
    /// </summary>
    public void RefreshStatus()
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // The MethodInvoker cast is needed because BeginInvoke takes a Delegate and a bare
            // method group has no delegate type; if posting throws, that refresh is dropped.
            try { BeginInvoke((MethodInvoker)ApplyRefresh); } catch {}
            return;
        }
        ApplyRefresh();
    }

    private void ApplyRefresh()
    {
        // Any exception while reading app state or setting controls is swallowed, so a refresh can
        // stop partway and leave some controls showing older values.
        try
        {
            _status.Text = _app.StatusText;
            _conn.Text = (_app.IsConnected ? "Connected to agent-portal.example" : "Not connected") + "   ·   Worker: " + (_app.IsWorkerAlive ? "running" : "stopped");
            _nextLabel.Text = _app.NextStep;
            // With no checklist text from the app, a default four-step list of unchecked items is
            // shown.
            _steps.Text = string.IsNullOrEmpty(_app.StepsText) ? "○  Install key\r\n○  Connect\r\n○  Start campaign\r\n○  Run jobs" : _app.StepsText;
            _counts.Text = _app.CountsText;

            string cname = string.IsNullOrEmpty(_app.CampaignName) ? "no campaign yet" : _app.CampaignName;
            string cstat = string.IsNullOrEmpty(_app.CampaignStatus) ? "—" : _app.CampaignStatus;
            _campLabel.Text = "CAMPAIGN CONTROLS  ·  " + cname + "  ·  " + cstat;

            // Lowercasing makes the comparisons case-insensitive, and a null status becomes an
            // empty string, which counts as idle below.
            string st = (_app.CampaignStatus ?? "").ToLowerInvariant();
            bool connected = _app.IsConnected;
            bool running = st == "running";
            bool paused  = st == "paused" || st == "ready";
            // Example: "Paused" becomes "paused", so paused is true; Start is shown as "Resume"
            // and Pause is hidden, while Stop stays visible. A status matching none of these lists
            // leaves all three false, which shows Start and Stop.
            bool idle    = st == "cancelled" || st == "completed" || st == "failed" || string.IsNullOrEmpty(st);

            // Show Pause+Stop while running; otherwise Start, plus Stop unless idle.
            _btnStart.Visible = !running;
            // Each button can be pressed only while connected; when disconnected the visible
            // buttons stay in place but are disabled.
            _btnStart.Enabled = connected && !running;
            _btnStart.Text = paused ? "Resume" : "Start";

            _btnPause.Visible = running;
            _btnPause.Enabled = connected && running;

            _btnStop.Visible = !idle;
            _btnStop.Enabled = connected && !idle;

            // Reposition row depending on visibility
            if (running) { _btnPause.Left = 18; _btnStop.Left = 116; }
            else { _btnStart.Left = 18; _btnStop.Left = (paused || !idle) ? 136 : 18; }

            string actText = _app.ActivityText;
            // The text is replaced only when it changes, so a periodic refresh does not reset the
            // caret or scroll position each time.
            if (_activity.Text != actText)
            {
                int sel = _activity.SelectionStart;
                _activity.Text = actText;
                // The caret is restored but clamped to the new length; for example a caret at 500
                // over new 300-character text goes to 300.
                try { _activity.SelectionStart = Math.Min(sel, _activity.Text.Length); } catch {}
            }

            // The connected color matches the one set in the constructor; a different tint marks
            // the disconnected state.
            _nextPanel.BackColor = _app.IsConnected ? Color.FromArgb(232, 244, 255) : Color.FromArgb(255, 244, 230);
        }
        catch {}
    }
}
