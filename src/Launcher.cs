/*
 * Runs a single-instance Windows tray launcher that starts a bundled Python web service from the
 * install folder, waits for its ping endpoint to answer, then opens the admin page in a browser
 * window. Main takes a named mutex, and a second launch only opens the window for the copy already
 * running. Boot runs on a pool thread under bootLock: it reads current.txt to pick the app folder
 * and runtime, starts pythonw with its output appended to a console log, and polls for up to two
 * minutes. On failure it can roll back to the version in previous.txt, and the server's exit code
 * decides whether to restart, quit or retry after a crash. Splash and tray changes made from
 * worker threads go through Launcher.Invoke so they run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main()
    {
        // 系统级 DPI 感知：Windows 只缩放窗口而不触发布局重算，内容会被放大变糊
        try { SetProcessDPIAware(); } catch { }

        bool first;
        // The mutex is created already owned; first is false when another launcher already holds
        // the name, so only one process runs the tray and the server.
        Mutex mutex = new Mutex(true, @"ZhihuOpsAI-Launcher", out first);

        Launcher launcher = new Launcher();
        if (!first)
        {
            // 已经在托盘里了：再点一次图标就是打开窗口
            if (launcher.Ping()) launcher.OpenWindow();
            // A second instance never enters the message loop; if the service does not answer yet,
            // this instance opens nothing and exits.
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        launcher.Start();
        // Context has no main form, so the loop keeps running after the splash hides and ends only
        // when Quit calls Application.Exit.
        Application.Run(launcher.Context);
        // Keeps the mutex reachable until the loop ends, so it is not collected and the name stays
        // held while the tray is alive.
        GC.KeepAlive(mutex);
    }
}

internal class Launcher
{
    public const string AppName = "知乎运营ai员工";

    /// <summary>
    /// Closing forms does not end the message loop because this context never gets a main form.
    /// </summary>
    public readonly ApplicationContext Context = new ApplicationContext();

    /// <summary>
    /// The install folder; current.txt, previous.txt, bad.txt, last_good.txt and the app-/runtime-
    /// folders are all resolved against it.
    /// </summary>
    private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    private readonly int port;
    private readonly string home;
    private readonly bool noWindow;

    private Splash splash;
    private NotifyIcon tray;
    private Process server;
    private string version = "";
    private bool quitting;
    /// <summary>
    /// Holds the times of abnormal server exits; OnServerExit drops entries older than ten minutes
    /// before counting.
    /// </summary>
    private readonly List<DateTime> crashes = new List<DateTime>();
    // 当时的 Boot 线程可能还在等服务自然退出（restart/update），此时 bootLock 会让新的 Boot 排队
    private volatile bool booting;
    private readonly object bootLock = new object();
    // stdout and stderr are read on two threads; appends to the console log take turns
    private readonly object logLock = new object();

    public Launcher()
    {
        int p;
        // An unset or non-numeric AIHOT_PORT falls back to 8765, so "9000" gives 9000 and "abc"
        // gives 8765.
        port = int.TryParse(Environment.GetEnvironmentVariable("AIHOT_PORT"), out p) ? p : 8765;
        string h = Environment.GetEnvironmentVariable("AIHOT_HOME");
        // Data home, used for logs and for the tray's data-folder item; an empty AIHOT_HOME counts
        // as unset.
        home = String.IsNullOrEmpty(h) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZhihuOpsAI") : h;
        // Only the exact value "1" suppresses opening the browser window once the service is
        // ready.
        noWindow = Environment.GetEnvironmentVariable("AIHOT_NO_WINDOW") == "1";
    }

    private string Url { get { return "http://127.0.0.1:" + port + "/"; } }
    private string LogDir { get { return Path.Combine(home, "logs"); } }

    /// <summary>
    /// Must run on the UI thread before Application.Run, because the splash and its handle are
    /// created here and later Invoke calls marshal to this thread.
    /// </summary>
    public void Start()
    {
        splash = new Splash(IconImage());
        splash.Show();
        // 启动画面不作为主窗体：它关掉以后程序仍留在托盘里，何时结束由 Quit() 决定
        Context.MainForm = null;
        BootAsync(false);
    }

    // 启动可能要等很久，绝不能卡住界面线程
    private void BootAsync(bool afterUpdate)
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            // 退出过程中不能再起一个新的服务去抢端口
            lock (bootLock)
            {
                // A quit that happened while this work item waited for the lock stops the boot
                // before any server is started.
                if (quitting) return;
                booting = true;
                try { Boot(afterUpdate); }
                finally { booting = false; }
            }
        });
    }

    private void Boot(bool afterUpdate)
    {
        // A service that already answers, such as one left from an earlier run, is reused without
        // starting a new process.
        if (Ping()) { Ready(false); return; }

        // Something accepts TCP connections on the port but does not answer the ping check, so it
        // is not this service.
        if (PortBusy())
        {
            // netstat and the wait after the kill run on a pool thread, so the window stays responsive
            ShowError("端口 " + port + " 被另一个程序占用，可能是上次没有完全退出的知乎运营ai员工。", "关闭旧进程并重试", delegate
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // After the kill, Retry hides the error and queues a fresh boot, which checks
                    // the port again.
                    KillPortOwner();
                    Retry();
                });
            }, "查看日志", OpenLogs);
            return;
        }

        // Read on every boot so that a rollback that rewrote current.txt is picked up.
        version = ReadText("current.txt");
        string why = StartServer(afterUpdate ? "正在完成更新…" : "正在启动后台…");
        // StartServer returns null on success and otherwise a message for the user.
        if (why != null) { Fail(why); return; }

        // 首次启动可能要花较长时间：按进程和端口的状态更新提示
        DateTime wait = DateTime.Now;
        bool hinted = false;
        for (;;)
        {
            // Polls every 400 ms; the loop ends on a successful ping, a server exit, or after 120
            // seconds.
            Thread.Sleep(400);
            if (Ping())
            {
                // Records the version that reached the ready state.
                WriteText("last_good.txt", version);
                Ready(true);
                return;
            }
            // OnServerExit also fires for this exit but ignores it because booting is still true,
            // so Fail handles it here.
            if (server.HasExited)
            {
                Fail("后台启动后退出了（代码 " + server.ExitCode + "）。");
                return;
            }

            double e = (DateTime.Now - wait).TotalSeconds;
            // Example: at 5 s with the port still closed the status reads checking data; once the
            // port accepts connections it reads loading data.
            if (PortOpen()) SetStatus("正在加载数据…", -1);
            else if (e > 2) SetStatus("正在检查数据…", -1);
            if (e > 20 && !hinted) { hinted = true; SetStatus("启动时间比平时长，请稍候…", -1); }

            // 安全上限：两分钟还没起来就是真的有问题，交回用户处理
            if (e > 120) break;
        }

        Fail("后台两分钟内没有就绪。");
    }

    // 起服务进程并把它的输出留一份档
    private string StartServer(string status)
    {
        SetStatus(status, -1);

        // An empty version means current.txt was missing, unreadable or blank, since ReadText
        // returns "" in those cases.
        if (String.IsNullOrEmpty(version)) return "安装不完整：找不到 current.txt，请重新解压安装包。";
        string code = Path.Combine(root, "app-" + version);
        // runtime.txt inside the app folder names the runtime folder; for example, version 1.2
        // with runtime x resolves to root\app-1.2 and root\runtime-x\pythonw.exe.
        string runtime = ReadText(Path.Combine("app-" + version, "runtime.txt"));
        string py = Path.Combine(root, "runtime-" + runtime, "pythonw.exe");
        if (!Directory.Exists(code) || !File.Exists(py)) return "安装不完整：缺少 app-" + version + " 或运行环境，请重新解压安装包。";

        Directory.CreateDirectory(LogDir);
        ProcessStartInfo psi = new ProcessStartInfo(py,
            "-c \"import os, sys; sys.path.insert(0, os.environ['AIHOT_CODE']); from app.cli import main; sys.exit(main(['serve', '--no-browser']))\"");
        psi.WorkingDirectory = code;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        psi.EnvironmentVariables["AIHOT_CODE"] = code;
        // BaseDirectory normally ends in a backslash; it is trimmed before being passed to the
        // service.
        psi.EnvironmentVariables["AIHOT_ROOT"] = root.TrimEnd('\\');
        psi.EnvironmentVariables["PYTHONUTF8"] = "1";
        psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        psi.EnvironmentVariables["AIHOT_PORT"] = port.ToString();

        string logPath = Path.Combine(LogDir, "server-console.log");
        // A null line marks the end of a stream; every other line is timestamped and appended, and
        // write errors are swallowed so a log problem never interrupts reading.
        DataReceivedEventHandler pump = delegate(object s, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            lock (logLock)
            {
                try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + e.Data + "\r\n", Encoding.UTF8); }
                catch { }
            }
        };

        try
        {
            server = new Process();
            server.StartInfo = psi;
            // Required for the Exited event to fire at all.
            server.EnableRaisingEvents = true;
            server.OutputDataReceived += pump;
            server.ErrorDataReceived += pump;
            server.Exited += OnServerExit;
            server.Start();
            // Both pipes are read asynchronously so the child's output is drained and it does not
            // block on a full pipe.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
        }
        catch (Exception e) { return "无法启动后台：" + e.Message; }

        return null;
    }

    /// <summary>
    /// Kills a half-started server, then either rolls back to the previous version or shows the
    /// error with retry and log buttons.
    /// </summary>
    private void Fail(string why)
    {
        if (server != null && !server.HasExited)
        {
            try { server.Kill(); } catch { }
        }

        string prev = ReadText("previous.txt");
        // Example: if 1.3 fails and previous.txt says 1.2 with app-1.2 present, 1.3 is appended to
        // bad.txt, current.txt becomes 1.2 and previous.txt is cleared; if 1.2 also fails, prev is
        // empty and the error is shown instead of looping.
        if (prev.Length > 0 && prev != version && Directory.Exists(Path.Combine(root, "app-" + prev)))
        {
            AppendText("bad.txt", version);
            WriteText("current.txt", prev);
            WriteText("previous.txt", "");
            SetStatus("新版本 " + version + " 没能启动，正在退回 " + prev + "…", -1);
            Thread.Sleep(800);
            // Boots again on the same thread, which still holds bootLock from BootAsync.
            Boot(false);
            return;
        }

        ShowError(why + "详情见日志。", "重试", Retry, "查看日志", OpenLogs);
    }

    /// <summary>
    /// Can run on the UI thread from a button or on a pool thread after KillPortOwner; HideError
    /// marshals itself.
    /// </summary>
    private void Retry() { splash.HideError(); BootAsync(false); }

    private void Ready(bool ownServer)
    {
        // The tray is created only on the first ready and is not recreated after restarts.
        Invoke(delegate
        {
            if (tray == null) CreateTray();
            splash.Hide();
        });

        // Runs on the boot thread, not inside Invoke.
        if (!noWindow) OpenWindow();
    }

    // 退出码 3 表示要重启（如更新），0 表示正常退出；
    // 其余都按异常退出处理：十分钟内前 3 次安静地重起，更多就停下来
    private void OnServerExit(object sender, EventArgs e)
    {
        // Ignores exits of a replaced process, exits during quit, and exits while a boot is
        // running, since Boot handles those itself.
        Process p = (Process)sender;
        if (p != server || quitting || booting) return;

        int code = p.ExitCode;
        if (code == 3)
        {
            // Shows the splash again so the user sees the update progress before a boot with the
            // completing-update text.
            Invoke(delegate { splash.Show(); });
            BootAsync(true);
        }
        else if (code == 0)
        {
            // A clean exit from the service ends the launcher without posting a shutdown request
            // back to it.
            Invoke(delegate { Quit(false); });
        }
        else
        {
            crashes.Add(DateTime.Now);
            // Example: crashes at 0, 2 and 5 minutes plus one now at 6 make four entries, so
            // auto-restart stops; if the first was 11 minutes ago it is dropped and the third
            // restart goes ahead.
            crashes.RemoveAll(delegate(DateTime t) { return (DateTime.Now - t).TotalMinutes > 10; });
            if (crashes.Count <= 3)
            {
                // The 3-second delay runs on its own pool item so the Exited handler returns at
                // once.
                ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(3000); BootAsync(false); });
            }
            else
            {
                Invoke(delegate
                {
                    if (tray != null) tray.ShowBalloonTip(10000, AppName, "后台多次意外退出，已停止自动重启。右键托盘图标可以查看日志。", ToolTipIcon.Error);
                });
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread through Ready's Invoke, so the tray icon and its menu belong to the
    /// message loop thread.
    /// </summary>
    private void CreateTray()
    {
        tray = new NotifyIcon();
        try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { tray.Icon = SystemIcons.Application; }
        tray.Text = AppName;

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("打开管理后台", null, delegate { OpenWindow(); });
        menu.Items.Add("打开数据目录", null, delegate { OpenFolder(home); });
        menu.Items.Add("查看日志", null, delegate { OpenLogs(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, delegate { Quit(true); });

        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { OpenWindow(); };
        tray.Visible = true;
    }

    private void Quit(bool stopServer)
    {
        // Set first so OnServerExit ignores the exit caused by the shutdown and a queued BootAsync
        // does not start a new server.
        quitting = true;
        if (stopServer)
        {
            // Asks the service to stop itself, then waits up to 15 seconds before killing it.
            try { Post("api/app/shutdown"); } catch { }
            if (server != null)
            {
                try { if (!server.WaitForExit(15000)) server.Kill(); } catch { }
            }
        }
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        Application.Exit();
    }

    // 用 Edge 的 --app 模式开一个不带地址栏、不带标签页的窗口
    public void OpenWindow()
    {
        // With no browser path found, or if starting it throws, the URL is opened through the
        // shell's default handler.
        string edge = EdgePath();
        try
        {
            if (edge != null)
                Process.Start(edge, "--app=" + Url + " --window-size=1400,900");
            else
                Process.Start(Url);
        }
        catch
        {
            try { Process.Start(Url); } catch { }
        }
    }

    private static string EdgePath()
    {
        // Looks up the App Paths default value under the current user, then under the local
        // machine, and then falls back to the Program Files folders.
        RegistryKey[] roots = { Registry.CurrentUser, Registry.LocalMachine };
        foreach (RegistryKey root in roots)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
                {
                    string p = k == null ? null : k.GetValue("") as string;
                    if (!String.IsNullOrEmpty(p) && File.Exists(p)) return p;
                }
            }
            catch { }
        }
        string[] dirs = { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles") };
        foreach (string d in dirs)
        {
            if (String.IsNullOrEmpty(d)) continue;
            string p = Path.Combine(d, @"Microsoft\Edge\Application\msedge.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    // ---------- 和服务通讯 ----------

    // 只确认端口上开着"这一套"服务，不能只判断"有东西在监听"
    public bool Ping()
    {
        try
        {
            // Succeeds only when the body contains the marker string, so an unrelated server on
            // the same port counts as not ready; any error or timeout gives false.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url + "api/ping");
            req.Timeout = 1500;
            // No proxy, so loopback requests are not sent through a system proxy.
            req.Proxy = null;
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                return r.ReadToEnd().Contains("zhihu-ops-ai");
            }
        }
        catch { return false; }
    }

    private void Post(string path)
    {
        // Sends an empty POST; errors are thrown to the caller, and Quit catches them.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url + path);
        req.Method = "POST";
        req.Timeout = 5000;
        req.Proxy = null;
        req.ContentLength = 0;
        using (req.GetResponse()) { }
    }

    private bool PortOpen()
    {
        try
        {
            using (TcpClient c = new TcpClient())
            {
                // True as soon as a TCP connection is accepted, even before the service answers
                // HTTP.
                c.Connect("127.0.0.1", port);
                return true;
            }
        }
        catch { return false; }
    }

    private bool PortBusy()
    {
        return PortOpen() && !Ping();
    }

    // 只在用户明确选择"关闭已占用进程"之后调用
    private void KillPortOwner()
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("netstat", "-ano -p TCP");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            Process p = Process.Start(psi);
            // The output is read fully before WaitForExit so netstat cannot block on a full pipe.
            string all = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            foreach (string line in all.Split('\n'))
            {
                string[] f = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int pid;
                if (f.Length >= 5 && f[1].EndsWith(":" + port) && f[3] == "LISTENING" && Int32.TryParse(f[4], out pid) && pid > 0)
                {
                    try { Process.GetProcessById(pid).Kill(); } catch { }
                }
            }
            // Gives the killed process time to release the port before Retry checks it again.
            Thread.Sleep(1500);
        }
        catch { }
    }

    // ---------- 启动画面状态 ----------

    // 启动线程调这些方法，统一转到界面线程上执行
    private void SetStatus(string text, int percent)
    {
        // Only the text is passed on to the splash.
        Invoke(delegate { splash.SetStatus(text); });
    }

    private void ShowError(string text, string b1, Action a1, string b2, Action a2)
    {
        // The button actions run later on the UI thread when a button is clicked.
        Invoke(delegate
        {
            // 启动画面可能已经藏起来了，先显示出来
            splash.Show();
            splash.ShowError(text, b1, a1, b2, a2);
        });
    }

    private void Invoke(Action a)
    {
        // Control.Invoke blocks the caller until the delegate finishes; the action runs inline on
        // the calling thread when there is no splash, its handle is not yet created, or the caller
        // is already on the UI thread.
        if (splash != null && splash.IsHandleCreated && splash.InvokeRequired)
            splash.Invoke(a);
        else
            a();
    }

    private void OpenLogs() { OpenFolder(LogDir); }

    private static void OpenFolder(string path)
    {
        // Creates the folder first so Explorer does not fail on a folder that does not exist yet.
        try { Directory.CreateDirectory(path); Process.Start("explorer.exe", "\"" + path + "\""); }
        catch { }
    }

    private string ReadText(string name)
    {
        // Paths are relative to root and may include a subfolder; any error returns "", and
        // content is trimmed of whitespace and newlines.
        try { return File.ReadAllText(Path.Combine(root, name)).Trim(); }
        catch { return ""; }
    }

    private void WriteText(string name, string text)
    {
        try { File.WriteAllText(Path.Combine(root, name), text); } catch { }
    }

    private void AppendText(string name, string line)
    {
        try { File.AppendAllText(Path.Combine(root, name), line + "\r\n"); } catch { }
    }

    private Image IconImage()
    {
        try
        {
            // Prefers the current version's web icon; if that file is missing, the executable's
            // icon is used; any error yields null and the splash shows no image.
            string png = Path.Combine(root, "app-" + ReadText("current.txt"), @"web\icon.png");
            if (File.Exists(png)) return Image.FromFile(png);
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath).ToBitmap();
        }
        catch { return null; }
    }
}

// 启动期间显示的小窗口：先有东西可见，后台就绪再切到管理界面
internal class Splash : Form
{
    private readonly Label status = new Label();
    private readonly ProgressBar bar = new ProgressBar();
    private readonly Label error = new Label();
    private readonly Button btn1 = new Button();
    private readonly Button btn2 = new Button();
    /// <summary>
    /// Set by ShowError and read at click time, so each error can bind new actions to the same
    /// buttons.
    /// </summary>
    private Action act1, act2;

    // 窗口尺寸和控件位置按 96DPI 设计，这里按系统 DPI 自己放大
    private readonly float k;
    /// <summary>
    /// Example: with k = 1.5, R(208, 36, 64, 64) gives a rectangle at 312, 54 sized 96 by 96.
    /// </summary>
    private Rectangle R(int x, int y, int w, int h)
    {
        return new Rectangle((int)(x * k), (int)(y * k), (int)(w * k), (int)(h * k));
    }

    public Splash(Image icon)
    {
        // At 96 DPI k is 1, and at 144 DPI it is 1.5; the process is marked DPI aware in Main, so
        // the real DPI is reported here.
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { k = g.DpiX / 96f; }

        Text = Launcher.AppName;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        ShowInTaskbar = true;
        // 默认会随系统 DPI 自动缩放，窗口大小全靠上面的 k 一把算
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size((int)(480 * k), (int)(300 * k));
        // Fonts are given in points and already scale with DPI, so they are not multiplied by k.
        Font = new Font("Microsoft YaHei UI", 9.5f);

        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        PictureBox pb = new PictureBox();
        pb.Image = icon;
        pb.SizeMode = PictureBoxSizeMode.Zoom;
        pb.Bounds = R(208, 36, 64, 64);
        Controls.Add(pb);

        Label title = new Label();
        title.Text = Launcher.AppName;
        title.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
        title.TextAlign = ContentAlignment.MiddleCenter;
        title.Bounds = R(0, 108, 480, 44);
        Controls.Add(title);

        status.TextAlign = ContentAlignment.MiddleCenter;
        status.ForeColor = Color.FromArgb(78, 89, 105);
        status.Bounds = R(20, 196, 440, 30);
        status.Text = "正在启动…";
        Controls.Add(status);

        bar.Style = ProgressBarStyle.Marquee;
        bar.MarqueeAnimationSpeed = 30;
        // The progress bar and the two buttons share the same row; ShowError hides the bar when it
        // shows the buttons, and HideError reverses this.
        bar.Bounds = R(48, 236, 384, 4);
        Controls.Add(bar);

        error.ForeColor = Color.FromArgb(31, 33, 41);
        error.TextAlign = ContentAlignment.MiddleCenter;
        // The error label covers the status row, which ShowError hides.
        error.Bounds = R(24, 156, 432, 68);
        error.Visible = false;
        Controls.Add(error);

        StyleButton(btn1, true);
        btn1.Bounds = R(48, 236, 186, 40);
        btn1.Click += delegate { if (act1 != null) act1(); };
        Controls.Add(btn1);

        StyleButton(btn2, false);
        btn2.Bounds = R(246, 236, 186, 40);
        btn2.Click += delegate { if (act2 != null) act2(); };
        Controls.Add(btn2);

        // 无边框窗体四周画一圈细边框
        Paint += delegate(object s, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Color.FromArgb(213, 217, 224)))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        };

        // 先把窗口句柄建好：后台线程更新状态要靠 Invoke 转到界面线程
        CreateHandle();
    }

    /// <summary>
    /// Buttons start hidden and appear only through ShowError.
    /// </summary>
    private static void StyleButton(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = primary ? Color.FromArgb(22, 100, 255) : Color.FromArgb(213, 217, 224);
        b.BackColor = primary ? Color.FromArgb(22, 100, 255) : Color.White;
        b.ForeColor = primary ? Color.White : Color.FromArgb(29, 33, 41);
        b.Visible = false;
    }

    public void SetStatus(string text)
    {
        // Must run on the UI thread; Launcher.SetStatus marshals the call.
        status.Text = text;
    }

    public void ShowError(string text, string b1, Action a1, string b2, Action a2)
    {
        error.Text = text;
        error.Visible = true;
        // Status and progress are hidden while the error and its buttons are shown.
        status.Visible = false;
        bar.Visible = false;

        btn1.Text = b1; act1 = a1;
        btn1.Visible = true;
        btn2.Text = b2; act2 = a2;
        btn2.Visible = true;
    }

    public void HideError()
    {
        // Marshals itself because Retry can be called from a pool thread.
        if (InvokeRequired) { Invoke(new Action(HideError)); return; }
        error.Visible = false;
        btn1.Visible = false; btn2.Visible = false;
        status.Visible = true;
        bar.Visible = true;
    }

    // 点 × 不退出程序，藏起来（托盘里还有）
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close is cancelled; the close that comes from Application.Exit in Quit has a
        // different reason and proceeds.
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }
}
