/*
 * Keeps a local engine executable running in the background from a single tray icon and lets a
 * second copy of the program, started with "--exit", shut that tray down. Main takes a named mutex
 * so only one tray runs, builds the menu, then polls every 5 seconds on the UI thread. Each poll
 * restarts the engine if it is gone, updates the status item and icon, and reads the engine's
 * local queue endpoint to raise a balloon when a job finishes. The two processes coordinate
 * through a named manual-reset event that "--exit" sets and the tray's timer polls, and through
 * the tray mutex that the "--exit" side polls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class TrayHost
{
    /// <summary>
    /// Every path is resolved against the executable's folder, not the working directory, so
    /// launching from a shortcut or shell elsewhere finds the same files.
    /// </summary>
    private static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string EnginePath = Path.Combine(AppDir, EngineName);
    private static readonly string DiagnosticPath = Path.Combine(AppDir, "diagnostics", "Run-Photoshop-COM-Diagnostic.bat");
    private static readonly string IconPath = Path.Combine(AppDir, "draretix-assistant.ico");
    private static readonly string IntroMarker = Path.Combine(AppDir, ".tray-intro-seen");
    private const string EngineName = "图译工坊引擎.exe";
    private const string WorkbenchUrl = "https://imagetranslate.example/#workbench";
    private const string TrayMutexName = @"Local\DRARETIXLocalAssistantTray";
    private const string ExitSignalName = @"Local\DRARETIXAssistantExitRequested";
    /// <summary>
    /// Process exit codes returned by RequestExit; 0 means the tray closed and the engine was
    /// stopped.
    /// </summary>
    private const int ExitBusyRefused = 3;
    private const int ExitNotClosed = 4;
    private static NotifyIcon tray;
    private static Icon trayIcon;
    private static ToolStripMenuItem statusItem;
    private static System.Windows.Forms.Timer timer;
    private static ApplicationContext context;
    private static System.Threading.EventWaitHandle exitSignal;
    private static bool exiting;
    private static bool executionStatusInitialized;
    /// <summary>
    /// Time string of the last finished job already seen; a new notice is raised only when this
    /// changes.
    /// </summary>
    private static string lastObservedJobTime = "";

    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--self-test")
        {
            // Exit code 0 if the engine executable sits beside this program, otherwise 2; no tray
            // is created.
            Environment.Exit(File.Exists(EnginePath) ? 0 : 2);
        }
        else if (args.Length > 0 && args[0] == "--exit")
        {
            Environment.Exit(RequestExit());
        }
        bool startedNew = false, createdNew;
        // Manual-reset, so once "--exit" sets it the event stays signalled and every later tick
        // still sees it, even after a refused exit.
        exitSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, ExitSignalName, out createdNew);
        using (System.Threading.Mutex trayMutex = new System.Threading.Mutex(true, TrayMutexName, out startedNew))
        {
            // Another tray already owns the mutex, so this instance quits without showing a second
            // icon.
            if (!startedNew) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            context = new ApplicationContext();
            BuildTray();
            EnsureEngineRunning();
            RefreshStatus();
            RefreshExecutionStatus();
            ShowFirstRunNotice();
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 5000;
            // Windows Forms timer ticks run on the UI thread, so they never overlap menu handlers;
            // the exit check comes last so the status is fresh when ExitAssistant reads it.
            timer.Tick += delegate { EnsureEngineRunning(); RefreshStatus(); RefreshExecutionStatus(); if (ExitSignalled()) ExitAssistant(); };
            timer.Start();
            Application.Run(context);
            // Released before it is closed, so a "--exit" caller polling it does not find it abandoned.
            trayMutex.ReleaseMutex();
        }
    }

    private static Icon LoadTrayIcon()
    {
        // The loaded icon is cached, but the system fallback is not, so a missing or unreadable
        // file is tried again on each call.
        if (trayIcon != null) return trayIcon;
        try
        {
            if (File.Exists(IconPath)) trayIcon = new Icon(IconPath);
        }
        catch {}
        return trayIcon ?? SystemIcons.Application;
    }

    private static void BuildTray()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        statusItem = new ToolStripMenuItem("正在检查本地助手…");
        statusItem.Enabled = false;
        menu.Items.Add(statusItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("打开图译工坊工作台", null, delegate { OpenWorkbench(); });
        menu.Items.Add("重启本地助手", null, delegate { RestartEngine(); });
        menu.Items.Add("诊断 Photoshop", null, delegate { RunPhotoshopDiagnostic(); });
        menu.Items.Add("打开诊断报告位置", null, delegate { OpenDiagnosticReports(); });
        menu.Items.Add("打开安装目录", null, delegate { OpenInstallFolder(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出本地助手", null, delegate { ExitAssistant(); });

        tray = new NotifyIcon();
        tray.Icon = LoadTrayIcon();
        tray.Text = "talnonor";
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        tray.DoubleClick += delegate { OpenWorkbench(); };
        tray.BalloonTipClicked += delegate { OpenWorkbench(); };
    }

    /// <summary>
    /// Compares the full module path, not just the name.
    /// </summary>
    private static bool IsEngineRunning()
    {
        string processName = Path.GetFileNameWithoutExtension(EngineName);
        Process[] processes = Process.GetProcessesByName(processName);
        for (int i = 0; i < processes.Length; i++)
        {
            Process p = processes[i];
            // Reading MainModule can throw for processes that cannot be opened; such a process is
            // skipped rather than counted as the engine.
            // Only a process started from this install directory counts, so a same-named
            // engine elsewhere is neither reported nor killed.
            try { if (string.Equals(p.MainModule.FileName, EnginePath, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { }
            finally { p.Dispose(); }
        }
        return false;
    }

    private static void EnsureEngineRunning()
    {
        // The exiting flag stops the timer from relaunching the engine while the tray is shutting
        // down; start failures are ignored and simply retried on the next 5-second tick.
        if (exiting || IsEngineRunning() || !File.Exists(EnginePath)) return;
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(EnginePath);
            psi.WorkingDirectory = AppDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }
        catch { }
    }

    private static void StopEngine()
    {
        string processName = Path.GetFileNameWithoutExtension(EngineName);
        Process[] processes = Process.GetProcessesByName(processName);
        for (int i = 0; i < processes.Length; i++)
        {
            Process p = processes[i];
            try
            {
                if (string.Equals(p.MainModule.FileName, EnginePath, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    // Waits up to 3 seconds per process so a following start check is less likely
                    // to still see the old engine.
                    p.WaitForExit(3000);
                }
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    private static void RestartEngine()
    {
        // If the old process has not gone within the wait, EnsureEngineRunning still sees it and
        // skips the start; the regular poll covers the later restart.
        StopEngine();
        EnsureEngineRunning();
        RefreshStatus();
        tray.ShowBalloonTip(2500, "talnonor", "本地助手已重新启动。", ToolTipIcon.Info);
    }

    private static void RefreshStatus()
    {
        bool running = IsEngineRunning();
        statusItem.Text = running ? "本地助手正在运行" : "本地助手未运行";
        // A missing engine is signalled by swapping to the system warning icon.
        tray.Icon = running ? LoadTrayIcon() : SystemIcons.Warning;
        tray.Text = running ? "talnonor：正在运行" : "talnonor：未运行";
    }

    private static void RefreshExecutionStatus()
    {
        // Skipped when the engine is down so the 1.5-second request timeout does not stall the UI
        // tick.
        if (!IsEngineRunning()) return;
        try
        {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:49152/queue/status");
            request.Method = "GET";
            request.Timeout = 1500;
            request.ReadWriteTimeout = 1500;
            using (System.Net.WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string result = reader.ReadToEnd();
                // Lazily captures the success flag and time string from the "lastJob" object;
                // Singleline lets the match span line breaks in the reply.
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(result,
                    "\\\"lastJob\\\"\\s*:\\s*\\{.*?\\\"success\\\"\\s*:\\s*(true|false).*?\\\"time\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                // A reply without a last job still ends the first-poll phase, so the first job
                // seen later does raise a notice.
                if (!match.Success) { executionStatusInitialized = true; return; }
                bool success = string.Equals(match.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
                string jobTime = match.Groups[2].Value;
                // The first job seen is only recorded: a job that finished before the tray started
                // raises no balloon. Example: first poll sees time A and stores it, a later poll
                // sees B and notifies, further polls with B stay silent.
                if (!executionStatusInitialized) { executionStatusInitialized = true; lastObservedJobTime = jobTime; return; }
                if (string.Equals(lastObservedJobTime, jobTime, StringComparison.Ordinal)) return;
                lastObservedJobTime = jobTime;
                ShowExecutionNotice(success);
            }
        }
        catch { }
    }

    private static void ShowExecutionNotice(bool success)
    {
        tray.ShowBalloonTip(5000,
            success ? "selrebex：文件已生成" : "selrebex：任务未完成",
            success ? "替换结果已保存。点击这里回到工作台查看完整文件路径。" : "本次替换未完成。点击这里回到工作台查看原因。",
            success ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    private static void OpenWorkbench()
    {
        try { Process.Start(new ProcessStartInfo(WorkbenchUrl) { UseShellExecute = true }); }
        catch { }
    }

    private static void OpenInstallFolder()
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", AppDir) { UseShellExecute = true }); }
        catch { }
    }

    private static void RunPhotoshopDiagnostic()
    {
        try
        {
            if (!File.Exists(DiagnosticPath)) { tray.ShowBalloonTip(3000, "未找到诊断工具", "请覆盖安装最新版talnonor。", ToolTipIcon.Warning); return; }
            ProcessStartInfo psi = new ProcessStartInfo(DiagnosticPath);
            psi.UseShellExecute = true;
            psi.WorkingDirectory = Path.GetDirectoryName(DiagnosticPath);
            Process.Start(psi);
        }
        catch { }
    }

    private static void OpenDiagnosticReports()
    {
        try
        {
            // Opens the desktop folder in Explorer.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", desktop) { UseShellExecute = true });
        }
        catch { }
    }

    private static void ShowFirstRunNotice()
    {
        if (File.Exists(IntroMarker)) return;
        // Writing the marker is best effort; if it fails the notice appears again on the next
        // start.
        try { File.WriteAllText(IntroMarker, DateTime.UtcNow.ToString("O")); } catch { }
        tray.ShowBalloonTip(5000, "talnonor已启动", "助手会在后台保持运行。双击右下角图标可打开工作台。", ToolTipIcon.Info);
    }

    private static bool ExitSignalled()
    {
        // Zero timeout makes this a non-blocking test; any error counts as no exit request.
        try { return exitSignal != null && exitSignal.WaitOne(0); } catch { return false; }
    }

    /// <summary>
    /// Reports whether another process owns the tray mutex, by trying to take it without waiting
    /// and releasing it at once if that works; this is meaningful only from a process other than
    /// the tray, since a mutex is reentrant for its own owner.
    /// </summary>
    private static bool TrayMutexHeld()
    {
        bool createdNew;
        using (System.Threading.Mutex m = new System.Threading.Mutex(false, TrayMutexName, out createdNew))
        {
            bool owned = m.WaitOne(0);
            if (owned) m.ReleaseMutex();
            return !owned;
        }
    }

    private static bool ProbeBusy()
    {
        try
        {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:49152/queue/status");
            request.Method = "GET";
            request.Timeout = 1500;
            request.ReadWriteTimeout = 1500;
            using (System.Net.WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd().Replace(" ", "").Contains("\"busy\":true");
        }
        catch { return false; }
    }

    private static int RequestExit()
    {
        // Two probes 400 ms apart; the exit is refused if either reports busy.
        bool busy = ProbeBusy();
        System.Threading.Thread.Sleep(400);
        bool settle = ProbeBusy();
        if (busy || settle) return ExitBusyRefused;
        bool createdNew;
        using (System.Threading.EventWaitHandle signal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, ExitSignalName, out createdNew))
        {
            signal.Set();
            // Polls up to 16 times at 500 ms, about 8 seconds, for the tray to leave
            // Application.Run and release its mutex.
            for (int i = 0; i < 16; i++)
            {
                if (!TrayMutexHeld()) break;
                System.Threading.Thread.Sleep(500);
            }
        }
        if (TrayMutexHeld()) return ExitNotClosed;
        // Stops any engine from this install folder that is still running after the tray has gone.
        StopEngine();
        return 0;
    }

    private static bool ExitAssistant()
    {
        // When busy, the exit signal stays set, so the timer calls this again on each tick until
        // the engine is idle.
        if (ProbeBusy())
        {
            tray.ShowBalloonTip(5000, "talnonor", "正在执行替换任务，现在退出会打断这一批。请等任务完成后再退出。", ToolTipIcon.Warning);
            return false;
        }
        // Set before stopping the engine so EnsureEngineRunning cannot start it again.
        exiting = true;
        if (timer != null) timer.Stop();
        StopEngine();
        tray.Visible = false;
        tray.Dispose();
        if (trayIcon != null) trayIcon.Dispose();
        // Ends Application.Run, which lets Main release the tray mutex that "--exit" is waiting
        // on.
        context.ExitThread();
        return true;
    }
}
