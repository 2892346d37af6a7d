using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AIRemoteRepair
{
    /// <summary>
    /// Ordered from good to bad; ToJson sends the lowercase name ("ok", "warn", "bad"), and Main
    /// maps only Bad to exit code 1.
    /// </summary>
    enum Overall { Ok, Warn, Bad }

    // ---- paths ----
    static class Paths
    {
        /// <summary>
        /// Recomputed on every read from the all-users application data folder, so the client and
        /// anything writing the file agree on one machine-wide location.
        /// </summary>
        public static string PublicInfo {
            get {
                string common = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(common, "AIRemoteRepair", "public", "client-info.json");
            }
        }
        /// <summary>
        /// Status.Take tries these in order, 64-bit Program Files first; the first existing exe
        /// that returns usable JSON decides the result.
        /// </summary>
        public static readonly string[] TailscaleCandidates = new[] {
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe"),
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "Tailscale", "tailscale.exe")
        };
    }

    // ---- public client info ----
    class ClientInfo
    {
        /// <summary>
        /// Product has a built-in fallback kept when the file has no or an empty ProductName; the
        /// other fields default to "" rather than null, so callers can concatenate and serialize
        /// them directly.
        /// </summary>
        public string Product    = "專業遠端維修";
        public string Vendor     = "";
        public string JobId      = "";
        public string Account    = "";
        public string ReportUrl  = "";

        /// <summary>
        /// Never throws: a missing file, unparsable JSON or a top-level value that is not an object
        /// all yield the defaults, and an exception midway keeps whatever fields were already set.
        /// </summary>
        public static ClientInfo Load()
        {
            var info = new ClientInfo();
            try {
                if (!File.Exists(Paths.PublicInfo)) return info;
                string text = File.ReadAllText(Paths.PublicInfo, Encoding.UTF8);
                // DeserializeObject returns a Dictionary only for a JSON object; an array or
                // scalar makes this cast null.
                var d = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) return info;
                string p = Str(d, "ProductName");
                if (!string.IsNullOrEmpty(p)) info.Product = p;
                info.Vendor    = Str(d, "VendorName");
                info.JobId     = Str(d, "JobId");
                info.Account   = Str(d, "Account");
                info.ReportUrl = Str(d, "ReportUrl");
            } catch { }
            return info;
        }
        /// <summary>
        /// Missing keys and null values give ""; non-string values go through ToString, so a
        /// numeric JobId of 42 becomes "42".
        /// </summary>
        static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
    }

    // ---- status engine ----
    /// <summary>
    /// Snapshot defaults describe the not-reachable case: Bad, no IP, Source "none".
    /// Status.Take only overwrites them once a probe succeeds.
    /// </summary>
    class Snapshot
    {
        public Overall Overall = Overall.Bad;
        public string  Headline = "無法連線";
        public string  Detail = "";
        public string  Ip = null;
        public string  Fqdn = null;
        /// <summary>
        /// Computer and CheckedAt are filled when the Snapshot is constructed, so CheckedAt marks
        /// when the check began, not when the probes finished.
        /// </summary>
        public string  Computer = Environment.MachineName;
        public bool    SshOpen = false;
        public string  BackendState = null;
        public string  Source = "none";
        public DateTime CheckedAt = DateTime.Now;
    }

    static class Probe
    {
        /// <summary>
        /// Returns the child's stdout, or null if it cannot start or runs past timeoutMs; exitCode
        /// stays -1 unless the process exits in time, which lets callers treat a timeout like a
        /// failed exit.
        /// </summary>
        public static string Run(string path, string args, int timeoutMs, out int exitCode)
        {
            exitCode = -1;
            try {
                var psi = new ProcessStartInfo(path, args) {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (var p = Process.Start(psi)) {
                    // stdout is read in the background while WaitForExit counts the timeout, so a
                    // child that hangs with the pipe open is killed at the timeout.
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return null; }
                    exitCode = p.ExitCode;
                    // Result blocks until the reader reaches end of stream, which comes once the
                    // exited process has closed its pipe.
                    return stdout.Result;
                }
            } catch { return null; }
        }

        /// <summary>
        /// True only when a connection completes within timeoutMs; a refused connection surfaces as
        /// an exception from EndConnect and becomes false, and on timeout the pending connect is
        /// dropped when the client is disposed.
        /// </summary>
        public static bool TcpOpen(string host, int port, int timeoutMs)
        {
            try {
                using (var client = new TcpClient()) {
                    IAsyncResult ar = client.BeginConnect(host, port, null, null);
                    bool done = ar.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (!done) return false;
                    client.EndConnect(ar);
                    return client.Connected;
                }
            } catch { return false; }
        }

        // Tailscale assigns every machine an address in 100.64.0.0/10.
        public static string TailscaleInterfaceIP()
        {
            try {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses) {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var b = ua.Address.GetAddressBytes();
                        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return ua.Address.ToString();
                    }
                }
            } catch { }
            return null;
        }
    }

    static class Status
    {
        /// <summary>
        /// The port 22 probe runs before anything else, so SshOpen is set in every outcome;
        /// candidates that are missing, fail, time out or print something without BackendState are
        /// skipped, and the first good one returns at once.
        /// </summary>
        public static Snapshot Take()
        {
            var snap = new Snapshot();
            snap.SshOpen = Probe.TcpOpen("127.0.0.1", 22, 1000);

            foreach (var path in Paths.TailscaleCandidates) {
                if (!File.Exists(path)) continue;
                int code; string json = Probe.Run(path, "status --json", 5000, out code);
                // A timeout returns null with code -1, so it is skipped here the same way as a
                // non-zero exit.
                if (code != 0 || string.IsNullOrEmpty(json)) continue;
                Dictionary<string, object> d;
                try { d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; } catch { d = null; }
                if (d == null || !d.ContainsKey("BackendState")) continue;

                // A non-string BackendState becomes "", which falls through to the unknown-state
                // branch below.
                string state = d["BackendState"] as string ?? "";
                snap.Source = "cli";
                snap.BackendState = state;
                var self = d.ContainsKey("Self") ? d["Self"] as Dictionary<string, object> : null;
                bool online = false;
                if (self != null) {
                    if (self.ContainsKey("Online") && self["Online"] is bool) online = (bool)self["Online"];
                    if (self.ContainsKey("TailscaleIPs") && self["TailscaleIPs"] is object[]) {
                        foreach (var o in (object[])self["TailscaleIPs"]) {
                            string ip = o as string;
                            // The first entry containing a dot is taken as the IPv4 address,
                            // skipping any IPv6 entries listed before it.
                            if (!string.IsNullOrEmpty(ip) && ip.Contains(".")) { snap.Ip = ip; break; }
                        }
                    }
                    // The trailing root dot is trimmed, e.g. "pc.example.ts.net." becomes
                    // "pc.example.ts.net"; a non-string DNSName gives "".
                    if (self.ContainsKey("DNSName")) snap.Fqdn = (self["DNSName"] as string ?? "").TrimEnd('.');
                }

                // Only Running together with Self.Online gives Ok; Running but offline is Warn,
                // NeedsLogin, NoState and Stopped are Bad, and any other state is Warn with the
                // raw state shown in the headline.
                if (state == "Running" && online) {
                    snap.Overall = Overall.Ok; snap.Headline = "可以連線"; snap.Detail = "維修連線服務運作正常,技師可以連入。";
                } else if (state == "Running") {
                    snap.Overall = Overall.Warn; snap.Headline = "連線異常"; snap.Detail = "服務運作中,但目前未連上維修網路(請確認這台電腦可以上網)。";
                } else if (state == "NeedsLogin" || state == "NoState") {
                    snap.Overall = Overall.Bad;  snap.Headline = "尚未加入維修網路"; snap.Detail = "服務尚未登入。請聯絡技師重新安裝或啟用。";
                } else if (state == "Stopped") {
                    snap.Overall = Overall.Bad;  snap.Headline = "服務已停止"; snap.Detail = "維修連線服務目前是停止狀態。請聯絡技師。";
                } else {
                    snap.Overall = Overall.Warn; snap.Headline = "狀態不明(" + state + ")"; snap.Detail = "無法確認連線狀態,請把此畫面回報給技師。";
                }
                return snap;
            }

            // Reached only when no CLI candidate gave usable output; an interface address yields
            // Warn with Source "interface", otherwise Source stays "none" and the result is Bad
            // with a not-installed message.
            string interfaceIp = Probe.TailscaleInterfaceIP();
            if (interfaceIp != null) {
                snap.Source = "interface"; snap.Ip = interfaceIp;
                snap.Overall = Overall.Warn; snap.Headline = "應可連線(未完全確認)";
                snap.Detail = "已取得維修網路位址,但無法向服務確認線上狀態。可先把 IP 回報給技師測試。";
            } else {
                snap.Overall = Overall.Bad;  snap.Headline = "無法連線"; snap.Detail = "找不到維修連線服務(未安裝或已停止)。請聯絡技師。";
            }
            return snap;
        }

        // The report payload.
        public static Dictionary<string, object> ToJson(Snapshot s, ClientInfo info)
        {
            // Null Ip, Fqdn and BackendState become "", so every key is present in every payload;
            // "o" formatting of the local CheckedAt includes the UTC offset.
            return new Dictionary<string, object> {
                { "Type", "customer-status" },
                { "JobId", info.JobId },
                { "Computer", s.Computer },
                { "Account", info.Account },
                { "TailscaleIP", s.Ip ?? "" },
                { "FQDN", s.Fqdn ?? "" },
                { "Status", s.Overall.ToString().ToLower() },
                { "Headline", s.Headline },
                { "BackendState", s.BackendState ?? "" },
                { "SshOpen", s.SshOpen },
                { "Source", s.Source },
                { "ReportedAt", s.CheckedAt.ToString("o") }
            };
        }

        /// <summary>
        /// Lines are joined with CRLF for pasting; the host name line appears only when Fqdn is
        /// non-empty, the job line only when JobId is non-empty and not "n/a", and the time is
        /// given to the minute.
        /// </summary>
        public static string ReportText(Snapshot s, ClientInfo info)
        {
            var lines = new List<string> {
                "【" + info.Product + "】連線狀態回報",
                "電腦名稱:" + s.Computer,
                "連線狀態:" + s.Headline,
                "IP 位址:" + (s.Ip ?? "無")
            };
            if (!string.IsNullOrEmpty(s.Fqdn)) lines.Add("主機名稱:" + s.Fqdn);
            lines.Add("遠端登入:" + (s.SshOpen ? "已開啟" : "未開啟"));
            if (!string.IsNullOrEmpty(info.JobId) && info.JobId != "n/a") lines.Add("案件編號:" + info.JobId);
            lines.Add("回報時間:" + s.CheckedAt.ToString("yyyy-MM-dd HH:mm"));
            return string.Join("\r\n", lines);
        }
    }

    // ---- UI ----
    class StatusForm : Form
    {
        /// <summary>
        /// Field initializers run before the constructor body, so _info is loaded before Text and
        /// BuildUi use Product, and _snap holds the Bad default until the first check completes.
        /// </summary>
        ClientInfo _info = ClientInfo.Load();
        Snapshot   _snap = new Snapshot();
        Timer      _timer = new Timer();

        Label _dot, _headline, _detail, _ipVal, _hostVal, _sshVal, _checkedVal, _feedback;
        Button _reportBtn;
        /// <summary>
        /// Set in Refresh_ and cleared in RunWorkerCompleted, both on the UI thread, so at most one
        /// background check runs at a time.
        /// </summary>
        bool _checking;

        public StatusForm()
        {
            Text = _info.Product;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 430);
            Font = new Font("Microsoft JhengHei UI", 9.0f);
            BackColor = Color.White;

            BuildUi();

            // Each tick starts a new background check unless one is still running; a check can
            // take over 5 s (1 s port probe plus 5 s per CLI candidate).
            _timer.Interval = 5000;
            _timer.Tick += (s, e) => Refresh_();
            _timer.Start();
            // The first check starts immediately instead of waiting five seconds for the first
            // tick.
            Refresh_();
        }

        /// <summary>
        /// Height is the font height plus 6 pixels, so one line fits without AutoSize; the label is
        /// added to Controls before it is returned.
        /// </summary>
        Label Mk(string text, Font font, Color color, int x, int y, int w)
        {
            var l = new Label { Text = text, Font = font, ForeColor = color, Location = new Point(x, y), AutoSize = false, Size = new Size(w, font.Height + 6) };
            Controls.Add(l); return l;
        }
        /// <summary>
        /// Value labels sit 2 px higher than their titles to line up the larger bold font, and show
        /// a dash until Apply fills them.
        /// </summary>
        void Row(string title, out Label value, int y)
        {
            Mk(title, new Font("Microsoft JhengHei UI", 9.0f), Color.Gray, 24, y, 90);
            value = new Label { Text = "—", Font = new Font("Consolas", 11.0f, FontStyle.Bold), ForeColor = Color.Black, Location = new Point(120, y - 2), AutoSize = false, Size = new Size(316, 24) };
            Controls.Add(value);
        }

        void BuildUi()
        {
            Mk(_info.Product, new Font("Microsoft JhengHei UI", 15.0f, FontStyle.Bold), Color.Black, 24, 18, 412);

            _dot = new Label { Text = "●", Font = new Font("Microsoft JhengHei UI", 20.0f), ForeColor = Color.Gray, Location = new Point(22, 54), AutoSize = true };
            Controls.Add(_dot);
            _headline = Mk("檢查中…", new Font("Microsoft JhengHei UI", 17.0f, FontStyle.Bold), Color.Black, 56, 58, 380);
            _detail = Mk("", new Font("Microsoft JhengHei UI", 9.0f), Color.Gray, 24, 104, 412);
            // A fixed 40 px height leaves room for the detail text to wrap onto a second line.
            _detail.Size = new Size(412, 40);

            var hr = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(24, 150), Size = new Size(412, 2) };
            Controls.Add(hr);

            Row("IP 位址", out _ipVal, 166);
            Row("電腦名稱", out _hostVal, 198);
            Row("遠端登入", out _sshVal, 230);
            Row("最後檢查", out _checkedVal, 262);

            var refresh = new Button { Text = "重新整理", Location = new Point(24, 300), Size = new Size(96, 30), FlatStyle = FlatStyle.System };
            // Clears old copy or report feedback; if a check is already running, Refresh_ returns
            // without starting another.
            refresh.Click += (s, e) => { _feedback.Text = ""; Refresh_(); };
            Controls.Add(refresh);

            var copy = new Button { Text = "複製回報資訊", Location = new Point(128, 300), Size = new Size(120, 30), FlatStyle = FlatStyle.System };
            copy.Click += (s, e) => CopyReport();
            Controls.Add(copy);

            // Hidden when no ReportUrl is configured; SendReport repeats the check, so the button
            // cannot post to an empty URL.
            _reportBtn = new Button { Text = "回報給技師", Location = new Point(256, 300), Size = new Size(110, 30), FlatStyle = FlatStyle.System, Visible = !string.IsNullOrEmpty(_info.ReportUrl) };
            _reportBtn.Click += (s, e) => SendReport();
            Controls.Add(_reportBtn);

            _feedback = Mk("", new Font("Microsoft JhengHei UI", 9.0f), Color.Gray, 24, 338, 412);

            var footer = Mk("這台電腦已安裝「" + _info.Product + "」遠端維修服務。技師只能透過加密私有網路連入。\r\n需要移除時,請聯絡技師,或執行桌面上的移除程式。", new Font("Microsoft JhengHei UI", 8.0f), Color.Silver, 24, 366, 412);
            footer.Size = new Size(412, 44);
        }

        void Refresh_()
        {
            if (_checking) return;
            _checking = true;
            var bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork += (s, e) => e.Result = Status.Take();
            // A check that throws leaves the previous display and _snap unchanged, but _checking
            // is still cleared so the next tick can retry.
            bw.RunWorkerCompleted += (s, e) => { _checking = false; if (e.Error == null) Apply((Snapshot)e.Result); };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Green, orange and red dots follow Overall; the default branch covers Bad.
        /// </summary>
        void Apply(Snapshot snap)
        {
            _snap = snap;
            switch (snap.Overall) {
                case Overall.Ok:   _dot.ForeColor = Color.FromArgb(52, 199, 89);  break;
                case Overall.Warn: _dot.ForeColor = Color.FromArgb(255, 149, 0);  break;
                default:           _dot.ForeColor = Color.FromArgb(255, 59, 48);  break;
            }
            _headline.Text = snap.Headline;
            _detail.Text = snap.Detail;
            _ipVal.Text = snap.Ip ?? "無";
            _hostVal.Text = snap.Computer;
            _sshVal.Text = snap.SshOpen ? "已開啟" : "未開啟";
            _checkedVal.Text = snap.CheckedAt.ToString("HH:mm:ss");
        }

        void CopyReport()
        {
            try {
                // Clipboard access relies on the STA thread set up in Main; if another program
                // holds the clipboard, the exception turns into the red failure message.
                Clipboard.SetText(Status.ReportText(_snap, _info));
                _feedback.ForeColor = Color.FromArgb(52, 199, 89);
                _feedback.Text = "已複製,可直接貼給技師(LINE / WeChat / 簡訊)。";
            } catch {
                _feedback.ForeColor = Color.Red;
                _feedback.Text = "複製失敗,請手動記下上方 IP。";
            }
        }

        void SendReport()
        {
            if (string.IsNullOrEmpty(_info.ReportUrl)) return;
            _reportBtn.Enabled = false;
            _feedback.ForeColor = Color.Gray;
            _feedback.Text = "回報中…";

            // Copied into locals so the background request sends the snapshot shown at click time,
            // even if a later check replaces _snap meanwhile.
            var snap = _snap; var info = _info;
            var bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork += (s, e) => {
                try {
                    // SecurityProtocol is process-wide, so setting it here affects every later
                    // HTTPS connection in this process too.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var req = (HttpWebRequest)WebRequest.Create(info.ReportUrl);
                    req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 15000;
                    byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Status.ToJson(snap, info)));
                    req.ContentLength = body.Length;
                    using (var rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                    // GetResponse throws WebException for 4xx and 5xx replies, so those, like
                    // timeouts and bad URLs, end in the catch as 0.
                    using (var resp = (HttpWebResponse)req.GetResponse()) e.Result = (int)resp.StatusCode;
                } catch { e.Result = 0; }
            };
            bw.RunWorkerCompleted += (s, e) => {
                _reportBtn.Enabled = true;
                // Any error or non-int result counts as 0, so only a 2xx status shows success and
                // the button is re-enabled either way.
                int code = (e.Error == null && e.Result is int) ? (int)e.Result : 0;
                if (code >= 200 && code < 300) {
                    _feedback.ForeColor = Color.FromArgb(52, 199, 89);
                    _feedback.Text = "已回報給技師 ✓";
                } else {
                    _feedback.ForeColor = Color.Red;
                    _feedback.Text = "回報失敗,請改用「複製回報資訊」貼給技師。";
                }
            };
            bw.RunWorkerAsync();
        }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The first check flag anywhere among the arguments switches to headless mode; other
            // arguments are ignored.
            foreach (var a in args) {
                if (a == "--check" || a == "-check" || a == "/check") {
                    // headless probe
                    var snap = Status.Take();
                    var d = Status.ToJson(snap, ClientInfo.Load());
                    Console.WriteLine(new JavaScriptSerializer().Serialize(d));
                    // Warn counts as success, so scripts only see a failure exit when the machine
                    // is judged unreachable.
                    return snap.Overall == Overall.Bad ? 1 : 0;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new StatusForm());
            // Reached after the window closes; the GUI path always exits 0 whatever the last
            // status was.
            return 0;
        }
    }
}
