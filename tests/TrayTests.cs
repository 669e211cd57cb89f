using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Xunit;

// Runs the built tray as its users do (mono TrayHost.exe …) against the engine stand-in. The tests
// share port 49152, so they stay in one class and run one at a time.
public class TrayTests : IDisposable
{
    /// <summary>
    /// First throws when no attribute has the key "TrayDir", so a build without it fails every test
    /// when the type is initialized.
    /// </summary>
    private static readonly string TrayDir = Path.GetFullPath(typeof(TrayTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "TrayDir").Value);
    private const string EngineFile = "图译工坊引擎.exe"; // .NET names the process by its whole file name
    /// <summary>
    /// The two-second timeout stops a hung port from holding one Status call far past WaitFor's
    /// deadline.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    private readonly List<Process> started = new List<Process>();

    public TrayTests() { KillEngines(); }

    public void Dispose()
    {
        foreach (Process p in started) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
        KillEngines();
    }

    [Fact]
    public void SelfTestFindsTheEngineBesideTheProgram()
    {
        Assert.Equal(0, RunTray(TrayDir, "--self-test"));
        // The temporary folder holds TrayHost.exe alone, without the engine file, and there the
        // self-test is expected to return 2 instead of 0.
        string bare = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(TrayDir, "TrayHost.exe"), Path.Combine(bare, "TrayHost.exe"));
        Assert.Equal(2, RunTray(bare, "--self-test"));
    }

    [Fact]
    public void TrayStartsTheEngineAndStartsItAgainAfterItDies()
    {
        string marker = Path.Combine(TrayDir, ".tray-intro-seen");
        // With the marker gone, the test can see the tray create it again; File.Delete does
        // nothing when the file is absent.
        File.Delete(marker);
        StartTray();
        Assert.True(WaitFor(() => Status() != null, 15), "the tray did not start the engine");
        Assert.True(WaitFor(() => File.Exists(marker), 5), "the first-start notice left no marker");
        // Killing the engine after the tray started it checks that the tray starts it again within
        // 15 seconds.
        KillEngines();
        Assert.True(WaitFor(() => Status() != null, 15), "the tray did not start the engine again");
    }

    [Fact]
    public void ExitIsRefusedWhileAJobIsBusyAndStopsTheEngineOtherwise()
    {
        StartEngine();
        // A three-second job keeps the queue busy, so the first --exit is expected to return 3 and
        // leave the engine running.
        Post("success=true&seconds=3");
        Assert.Equal(3, RunTray(TrayDir, "--exit"));
        Assert.True(WaitFor(() => Status()?.Contains("\"busy\": false") == true, 10));
        Assert.Equal(0, RunTray(TrayDir, "--exit"));
        Assert.Null(Status());
        Assert.Empty(Process.GetProcessesByName(EngineFile));
    }

    [Fact]
    public void AJobThatEndsIsAnnouncedButOneFromBeforeTheStartIsNot()
    {
        StartEngine();
        // This failed job ends before the tray starts, so the notice with the text tracked by
        // failureShown must never appear.
        Post("success=false&seconds=0");
        Assert.True(WaitFor(() => Status()?.Contains("lastJob") == true, 5));
        StartTray();
        Thread.Sleep(6000); // time for the starting tray to read that job as its baseline
        Post("success=true&seconds=1");
        bool failureShown = false;
        Assert.True(WaitFor(() =>
        {
            string windows = Windows();
            // The or keeps failureShown true once any poll has seen that text, even if its window
            // is gone later.
            failureShown |= windows.Contains("本次替换未完成");
            return windows.Contains("替换结果已保存");
        }, 20), "no notice for the finished job");
        Assert.False(failureShown, "the job from before the start was announced");
    }

    private static int RunTray(string dir, string argument)
    {
        using Process p = Process.Start(new ProcessStartInfo("mono", "TrayHost.exe " + argument) { WorkingDirectory = dir, UseShellExecute = false });
        // The test fails instead of hanging when the tray runs past 30 seconds, and ExitCode is
        // read only after the exit.
        Assert.True(p.WaitForExit(30000));
        return p.ExitCode;
    }

    private void StartTray()
    {
        started.Add(Process.Start(new ProcessStartInfo("mono", "TrayHost.exe") { WorkingDirectory = TrayDir, UseShellExecute = false }));
    }

    private void StartEngine()
    {
        started.Add(Process.Start(new ProcessStartInfo(Path.Combine(TrayDir, EngineFile)) { WorkingDirectory = TrayDir, UseShellExecute = false }));
        Assert.True(WaitFor(() => Status() != null, 10), "the engine stand-in did not answer");
    }

    private static void KillEngines()
    {
        foreach (Process p in Process.GetProcessesByName(EngineFile)) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
    }

    private static string Status()
    {
        // Refused connections, timeouts and error statuses all give null here.
        try { return Http.GetStringAsync("http://127.0.0.1:49152/queue/status").Result; } catch { return null; }
    }

    private static void Post(string query)
    {
        Http.PostAsync("http://127.0.0.1:49152/queue/run?" + query, null).Result.EnsureSuccessStatusCode();
    }

    // Balloon notices show as windows named by their text.
    private static string Windows()
    {
        using Process p = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { RedirectStandardOutput = true });
        // All output is read before WaitForExit, so a full pipe cannot block xwininfo while the
        // test waits.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    private static bool WaitFor(Func<bool> condition, int seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            if (condition()) return true;
            Thread.Sleep(250);
        }
        // One last check after the deadline counts a condition that came true during the final
        // sleep.
        return condition();
    }
}
