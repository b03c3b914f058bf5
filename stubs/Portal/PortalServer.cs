/*
 * Stand-in for the portal that the agent talks to: its agent API (activate, heartbeat, status,
 * campaign/status) and the runtime pack download, served by an HttpListener on 127.0.0.1 from
 * state that the calls build up. Every install key is unpaid unless a test's own call grants it
 * (Grant), and only such a call withdraws it; the account's campaign and job counts come from
 * the web dashboard, which this project does not hold, so a test's own call sets those too.
 * Run by hand (Portal.exe PORT), it refuses every key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Serves each HTTP request on a thread-pool worker, handed off by the background loop in Serve,
/// which ends once GetContext throws. A GET for the pack path gets a zip built at that moment from
/// node.exe and pack/worker in the executable's folder. Any other request that is not a POST gets
/// 404. A POST's JSON body goes to Handle under _lock, the same lock the test calls take, so those
/// calls and the building of an answer do not interleave. Activation trims and upper-cases the key
/// and, for a paid account, issues a session token tied to the device id. Later calls find the
/// account only when both token and device id match; otherwise heartbeat and campaign/status answer
/// 401 and status answers ok=false. Refusals set the HTTP code through a ref argument and answer
/// with a message object.
/// </summary>
internal sealed class PortalServer
{
    private const string Api = "/api/v1/nb-ai-seo/agent/";
    private const string PackPath = "/downloads/ai-seo/MilaLor-AI-SEO-Runtime.zip";
    private const string Withdrawn = "The purchase for this install key was withdrawn — renew it in the dashboard.";

    private sealed class Account
    {
        public bool Paid;
        public string CampaignId, CampaignName, CampaignStatus;
        public int Pending, Running, Done, Failed, AwaitingHuman;
        public readonly List<string> Activity = new List<string>();
    }

    private sealed class Session { public string Key, DeviceId; }

    private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
    private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
    private readonly object _lock = new object();
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    private readonly HttpListener _listener = new HttpListener();
    private int _campaigns;

    public PortalServer(int port)
    {
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    private static void Main(string[] args)
    {
        new PortalServer(int.Parse(args[0])).Start();
        Console.WriteLine("Portal stand-in on http://127.0.0.1:" + args[0] + "/ (no install key is paid)");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    // ---- a test's own calls: the purchase system and the web dashboard ----
    public void Grant(string key) { lock (_lock) AccountOf(key).Paid = true; }

    public void Withdraw(string key) { lock (_lock) AccountOf(key).Paid = false; }

    public void SetCampaign(string key, string name, string status)
    {
        lock (_lock)
        {
            Account a = AccountOf(key);
            if (a.CampaignId == null) a.CampaignId = "cmp_" + (++_campaigns);
            a.CampaignName = name;
            a.CampaignStatus = status;
        }
    }

    public void SetJobs(string key, int pending, int running, int done, int failed, int awaitingHuman)
    {
        lock (_lock)
        {
            Account a = AccountOf(key);
            a.Pending = pending; a.Running = running; a.Done = done; a.Failed = failed; a.AwaitingHuman = awaitingHuman;
        }
    }

    private Account AccountOf(string key)
    {
        Account a;
        if (!_accounts.TryGetValue(key, out a)) _accounts[key] = a = new Account();
        return a;
    }

    // ---- HTTP ----
    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch { return; }
            ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        HttpListenerResponse resp = ctx.Response;
        try
        {
            byte[] bytes;
            string path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod == "GET" && path == PackPath)
            {
                bytes = RuntimePack();
                resp.ContentType = "application/zip";
            }
            else
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var req = ctx.Request.HttpMethod == "POST" ? _json.Deserialize<Dictionary<string, object>>(body) : null;
                int code = 200;
                Dictionary<string, object> answer;
                lock (_lock) answer = req == null ? Refuse(ref code, 404, "Not found") : Handle(path.StartsWith(Api) ? path.Substring(Api.Length) : "", req, ref code);
                resp.StatusCode = code;
                resp.ContentType = "application/json; charset=utf-8";
                bytes = Encoding.UTF8.GetBytes(_json.Serialize(answer));
            }
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Portal stand-in: " + ex.Message);
            try { resp.StatusCode = 500; } catch { }
        }
        finally { try { resp.Close(); } catch { } }
    }

    private Dictionary<string, object> Handle(string call, Dictionary<string, object> req, ref int code)
    {
        if (call == "activate")
        {
            string key = Str(req, "installKey").Trim().ToUpperInvariant();
            Account paid;
            if (!_accounts.TryGetValue(key, out paid) || !paid.Paid)
                return Refuse(ref code, 403, "This install key has no active purchase. Buy or renew your plan in the dashboard.");
            string token = "sess_" + Guid.NewGuid().ToString("N");
            _sessions[token] = new Session { Key = key, DeviceId = Str(req, "deviceId") };
            paid.Activity.Add("Agent activated on " + Str(req, "deviceName"));
            return Obj("sessionToken", token);
        }

        Session s;
        Account a = _sessions.TryGetValue(Str(req, "sessionToken"), out s) && s.DeviceId == Str(req, "deviceId") ? _accounts[s.Key] : null;
        switch (call)
        {
            case "heartbeat":
                if (a == null) return Refuse(ref code, 401, "Unknown session");
                return a.Paid ? Obj("allowed", true) : Obj("allowed", false, "reason", Withdrawn);
            case "status":
                if (a == null) return Obj("ok", false, "reason", "Unknown session — activate the agent again.");
                if (!a.Paid) return Obj("allowed", false, "reason", Withdrawn);
                return Status(a);
            case "campaign/status":
                if (a == null) return Refuse(ref code, 401, "Unknown session — activate the agent again.");
                if (!a.Paid) return Refuse(ref code, 403, Withdrawn);
                string status = Str(req, "status"), id = Str(req, "campaignId");
                if (status != "running" && status != "paused" && status != "cancelled")
                    return Refuse(ref code, 400, "Unsupported campaign status: " + status);
                if (a.CampaignId == null) return Refuse(ref code, 404, "No campaign yet — create one in the dashboard.");
                if (id != "" && id != a.CampaignId) return Refuse(ref code, 404, "Unknown campaign " + id);
                a.CampaignStatus = status;
                a.Activity.Add("Campaign " + a.CampaignName + " set to " + status);
                return Obj("id", a.CampaignId, "status", status, "normalizedDomain", NormalizedDomain(a.CampaignName));
        }
        return Refuse(ref code, 404, "Not found");
    }

    private static Dictionary<string, object> Status(Account a)
    {
        var answer = Obj(
            "ok", true,
            "nextStep", NextStep(a),
            "counts", Obj("pending", a.Pending, "running", a.Running, "done", a.Done, "failed", a.Failed, "awaitingHuman", a.AwaitingHuman),
            "steps", new[]
            {
                Obj("id", "activate", "label", "Agent activated", "done", true),
                Obj("id", "campaign", "label", "Campaign created in the dashboard", "done", a.CampaignId != null),
                Obj("id", "start", "label", "Campaign started", "done", a.CampaignStatus == "running" || a.CampaignStatus == "completed"),
                Obj("id", "jobs", "label", "Jobs done on this PC", "done", a.Done > 0)
            },
            "activityText", string.Join("\n", a.Activity));
        if (a.CampaignId != null)
            answer["campaigns"] = Obj("latestId", a.CampaignId, "latestStatus", a.CampaignStatus, "latestName", a.CampaignName);
        return answer;
    }

    private static string NextStep(Account a)
    {
        if (a.CampaignId == null) return "Create an offsite campaign in the dashboard.";
        if (a.CampaignStatus == "paused" || a.CampaignStatus == "ready") return "Campaign paused — click Resume to continue.";
        if (a.CampaignStatus != "running") return "Campaign " + a.CampaignStatus + " — start a new one in the dashboard.";
        if (a.Running > 0) return "Jobs are running on this PC.";
        if (a.Pending > 0) return a.Pending + " job(s) queued — this PC works them next.";
        return "Campaign running — waiting for jobs to be queued.";
    }

    private static string NormalizedDomain(string name)
    {
        string d = (name ?? "").Trim().ToLowerInvariant();
        int scheme = d.IndexOf("://");
        if (scheme >= 0) d = d.Substring(scheme + 3);
        if (d.StartsWith("www.")) d = d.Substring(4);
        return d.TrimEnd('/');
    }

    /// <summary>The runtime pack, zipped at request time: node.exe from beside Portal.exe, the worker from pack/worker.</summary>
    private static byte[] RuntimePack()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string worker = Path.Combine(dir, "pack", "worker");
        using (var ms = new MemoryStream())
        {
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                zip.CreateEntryFromFile(Path.Combine(dir, "node.exe"), "runtime/node.exe");
                foreach (string f in Directory.GetFiles(worker, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, "worker/" + f.Substring(worker.Length + 1).Replace('\\', '/'));
            }
            return ms.ToArray();
        }
    }

    private static Dictionary<string, object> Refuse(ref int code, int status, string message)
    {
        code = status;
        return Obj("message", message);
    }

    private static string Str(Dictionary<string, object> req, string key)
    {
        object v;
        return req.TryGetValue(key, out v) && v != null ? v.ToString() : "";
    }

    private static Dictionary<string, object> Obj(params object[] pairs)
    {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
        return d;
    }
}
