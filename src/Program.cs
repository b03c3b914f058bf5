/*
 * Main takes a named mutex and a named auto-reset event, trying the Global namespace first and
 * falling back to Local when that fails. If the mutex already existed, it signals the event and
 * raises the window found by its title, then returns without starting any UI. Otherwise it ends
 * other processes with the agent's name, runs AgentApp until it exits, and then releases the mutex
 * and closes the event.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Global names are visible across all sessions, while Local names are scoped to the current
    /// session, which is why they serve as the fallback.
    /// </summary>
    private const string MutexNameGlobal = @"Global\MilaLorAISEOAgent";
    private const string MutexNameLocal = @"Local\MilaLorAISEOAgent";
    private const string ShowEventGlobal = @"Global\MilaLorAISEOAgentShow";
    private const string ShowEventLocal = @"Local\MilaLorAISEOAgentShow";

    /// <summary>
    /// Held in a static field for the whole run, so the owned mutex stays referenced until it is
    /// released after Application.Run returns.
    /// </summary>
    private static Mutex _singleInstance;
    public static EventWaitHandle ShowEvent;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [STAThread]
    private static void Main()
    {
        // Single-instance check first. If another instance is already running,
        // this process just signals the other one to show its window and exits.
        bool createdNew = false;
        try
        {
            // With initiallyOwned true, createdNew is true only when this call created the mutex
            // and now owns it; if the mutex already existed, createdNew is false and this process
            // does not own it.
            _singleInstance = new Mutex(true, MutexNameGlobal, out createdNew);
        }
        catch
        {
            try { _singleInstance = new Mutex(true, MutexNameLocal, out createdNew); }
            catch { createdNew = true; /* run anyway so user still gets the UI */ }
        }

        // Named event used to wake up the existing instance when a user clicks
        // the shortcut again (or when we need to surface its window).
        try
        {
            // In AutoReset mode, each Set releases one waiting thread and then the event resets
            // itself.
            ShowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventGlobal);
        }
        catch
        {
            try
            {
                ShowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventLocal);
            }
            catch { ShowEvent = null; }
        }

        // When both mutex attempts threw, createdNew was forced to true, so this process carries
        // on as the primary instance.
        if (!createdNew)
        {
            // Another instance owns the mutex. Ask it to show itself and exit.
            try { if (ShowEvent != null) ShowEvent.Set(); } catch { }
            try
            {
                // A null class name matches a window of any class, so the lookup relies only on
                // the exact title.
                IntPtr hWnd = FindWindow(null, "MilaLor AI SEO Agent");
                if (hWnd != IntPtr.Zero)
                {
                    ShowWindow(hWnd, 9);
                    SetForegroundWindow(hWnd);
                }
            }
            catch { }
            return;
        }

        // We are the primary instance. Kill any leftover processes of the
        // agent so that only one process keeps running.
        KillOtherAgentProcesses();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Use an ApplicationContext so the app does not exit when the
        // main form is hidden.
        Application.Run(new AgentApp());

        // ReleaseMutex throws if this thread does not own the mutex, and the catch absorbs that.
        try { if (_singleInstance != null) _singleInstance.ReleaseMutex(); } catch { }
        try { if (ShowEvent != null) ShowEvent.Close(); } catch { }
    }

    /// <summary>
    /// Walk every process named "MilaLor-AI-SEO-Agent" other than this one
    /// and force-kill it. Only called from the primary instance, after the
    /// single-instance check.
    /// </summary>
    private static void KillOtherAgentProcesses()
    {
        int myPid = Process.GetCurrentProcess().Id;
        string[] names = { "MilaLor-AI-SEO-Agent" };
        foreach (var name in names)
        {
            Process[] procs = null;
            try { procs = Process.GetProcessesByName(name); } catch { continue; }
            if (procs == null) continue;
            foreach (var p in procs)
            {
                try
                {
                    // Skipping this process's own id keeps the primary instance from killing
                    // itself.
                    if (p.Id == myPid) continue;
                    p.Kill();
                    // Waits up to 4000 ms for each killed process to end before moving on, and
                    // ignores a timeout or an error.
                    try { p.WaitForExit(4000); } catch { }
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
        }
    }
}
