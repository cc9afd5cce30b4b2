using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace TidyPanel.Tests;

public class UpdaterTests
{
    [Fact]
    public void UpdateRunsTheSetupForTheInstallFolder()
    {
        using var run = new UpdaterRun();
        var updater = run.Start($"--installDir={run.InstallDir}", $"--setupUrl={run.SetupUrl}", "--version=2.0.1", "--title=TidyPanel 2.0.1", "--tempMode=1");

        Assert.Contains($"/DIR={run.InstallDir}", run.WaitForSetup());
        // After starting the setup, the updater closes its window and exits.
        Assert.True(updater.WaitForExit(20000));
    }

    [Fact]
    public void LaunchRelaunchesItsTempCopyWithTheLaunchInfo()
    {
        using var run = new UpdaterRun();
        // The space in the file name checks that the path survives as one argument.
        string launchInfo = Path.Combine(run.Home, "launch info.json");
        File.WriteAllText(launchInfo, new JsonObject { ["installDir"] = run.InstallDir, ["setupUrl"] = run.SetupUrl, ["version"] = "2.0.1", ["title"] = "T" }.ToJsonString());

        Assert.True(run.Start($"--launchInfoFile={launchInfo}", "--tempMode=0").WaitForExit(20000));
        // The relaunch is expected to make exactly one SelfCopy_ folder under the run's temp
        // folder.
        Assert.Single(Directory.GetDirectories(Path.Combine(run.Temp, "TidyPanelUpdater"), "SelfCopy_*"));
        Assert.Contains($"/DIR={run.InstallDir}", run.WaitForSetup());
    }

    [Fact]
    public void ThemeSettingsAreCreatedWithDefaults()
    {
        using var run = new UpdaterRun();
        // No setup URL is given, since only the settings file written at start-up is checked.
        run.Start("--tempMode=1");
        string file = Path.Combine(run.Home, "data", "TidyPanel", "tidypanel_app.json");

        var o = JsonNode.Parse(UpdaterRun.WaitForFile(file))!;
        Assert.True((bool)o["showWelcome"]!);
        Assert.Equal("System", (string?)o["appThemeMode"]);
    }

    [Fact]
    public void FailedDownloadStartsNoSetupAndKeepsTheWindowOpen()
    {
        using var run = new UpdaterRun();
        // The .missing suffix makes the server answer 404, which increments NotFound.
        var updater = run.Start($"--installDir={run.InstallDir}", $"--setupUrl={run.SetupUrl}.missing", "--tempMode=1");

        Assert.True(SpinWait.SpinUntil(() => run.NotFound > 0, 20000));
        // A failed download leaves the window open, so the process is still running after two
        // seconds.
        Assert.False(updater.WaitForExit(2000));
        Assert.False(Directory.Exists(run.InstallDir));
    }
}

/// <summary>
/// The updater run with mono under the test's display, with its own temp and data folders and an
/// HTTP server on 127.0.0.1 that serves the stand-in setup. Every process whose command line names
/// this run's folder, the relaunched copy too, is killed at the end.
/// </summary>
internal sealed class UpdaterRun : IDisposable
{
    public readonly string Home = Paths.NewTempDir();
    public string Temp => Path.Combine(Home, "tmp");
    public string InstallDir => Path.Combine(Home, "install dir");
    public readonly string SetupUrl;
    public int NotFound;
    private readonly HttpListener listener = new();

    public UpdaterRun()
    {
        Directory.CreateDirectory(Temp);
        Directory.CreateDirectory(Path.Combine(Home, "data"));

        // Port 0 asks the system for a free port. It is released again so that HttpListener can
        // bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        SetupUrl = $"http://127.0.0.1:{port}/TidyPanelSetup.exe";
        byte[] setup = File.ReadAllBytes(Path.Combine(Paths.Output("stubs/TidyPanelSetup", "net48"), "TidyPanelSetup.exe"));
        // Answers requests on a background task. Only the exact setup path gets the file bytes;
        // any other path is a 404.
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                if (context.Request.Url!.AbsolutePath == "/TidyPanelSetup.exe")
                    context.Response.OutputStream.Write(setup);
                else
                {
                    context.Response.StatusCode = 404;
                    // Interlocked, because the test thread reads NotFound while this task writes
                    // it.
                    Interlocked.Increment(ref NotFound);
                }
                context.Response.Close();
            }
        });
    }

    public Process Start(params string[] args)
    {
        // The updater targets net48, so mono runs it.
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Paths.Output("TidyPanelUpdater", "net48"), "TidyPanelUpdater.exe"));
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        // On Unix, Path.GetTempPath reads TMPDIR. The download and the relaunched copy therefore
        // land in this run's Temp folder.
        psi.Environment["TMPDIR"] = Temp;
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Home, "data");
        return Process.Start(psi)!;
    }

    public string WaitForSetup() => WaitForFile(Path.Combine(InstallDir, "setup-ran.txt"));

    public static string WaitForFile(string path)
    {
        // Waits for a non-empty file, so the content is not read while it is still empty.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(path) && new FileInfo(path).Length > 0, 20000), path);
        return File.ReadAllText(path);
    }

    public void Dispose()
    {
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // /proc/<pid>/cmdline holds the process's arguments, so any argument that contains
                // Home matches. A process that has exited or cannot be read is skipped through the
                // caught exceptions.
                if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(Home)) process.Kill();
            }
            catch (Exception e) when (e is IOException or InvalidOperationException) { }
        }
        listener.Stop();
        Directory.Delete(Home, true);
    }
}
