using System.Diagnostics;
using System.Text.Json.Nodes;

namespace TidyPanel.Tests;

/// <summary>Where the repository and the programs' build output are.</summary>
internal static class Paths
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    // The test runs from tests/TidyPanel.Tests/bin/<Configuration>/net10.0/.
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static string Output(string project, string framework) =>
        Path.Combine(Root, project, "bin", Configuration, framework);

    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tidypanel-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "TidyPanel.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}

/// <summary>
/// The monitor run as a user runs it: its own data folder, the stand-in sensor file and
/// stubs/schtasks first on PATH. It never exits by itself, so it is killed at the end.
/// </summary>
internal sealed class MonitorRun : IDisposable
{
    public readonly string Home = Paths.NewTempDir();
    public string Data => Path.Combine(Home, "data", "TidyPanel");
    public string Tasks => Path.Combine(Home, "tasks");
    private string Sensors => Path.Combine(Home, "sensors.json");
    private readonly Process process;

    public MonitorRun(string sensors)
    {
        Directory.CreateDirectory(Path.Combine(Home, "data"));
        File.WriteAllText(Sensors, sensors);
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(Paths.Output("TidyPanelCPUM", "net10.0"), "TidyPanelCPUM.dll"));
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Home, "data");
        psi.Environment["LHM_SENSORS"] = Sensors;
        psi.Environment["SCHTASKS_DIR"] = Tasks;
        psi.Environment["PATH"] = Path.Combine(Paths.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        process = Process.Start(psi)!;
        process.BeginOutputReadLine();
    }

    public void WriteSensors(string json) => WriteAtomically(Sensors, json);

    /// <summary>
    /// Writes the edits into cpu_temp.json and waits for the first cycle that published them:
    /// the monitor's own writes carry gpu_list, these do not. A cycle that overwrote the edits
    /// unseen has them written again.
    /// </summary>
    public JsonObject Publish(JsonObject edits, JsonObject? echo = null)
    {
        echo ??= edits;
        string file = Path.Combine(Data, "cpu_temp.json");
        return WaitFor("cpu_temp.json", o =>
        {
            if (o["gpu_list"] == null) return false;
            if (echo.All(kv => JsonNode.DeepEquals(o[kv.Key], kv.Value))) return true;
            o.Remove("gpu_list");
            foreach (var kv in edits) o[kv.Key] = kv.Value?.DeepClone();
            WriteAtomically(file, o.ToJsonString());
            return false;
        });
    }

    /// <summary>Polls a file in the data folder until it parses and the condition holds.</summary>
    public JsonObject WaitFor(string name, Func<JsonObject, bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            JsonObject? o = null;
            try { o = JsonNode.Parse(File.ReadAllText(Path.Combine(Data, name)))!.AsObject(); }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { }
            if (o != null && condition(o)) return o;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"{name}: {o?.ToJsonString()}");
            Thread.Sleep(100);
        }
    }

    public static void WriteAtomically(string path, string text)
    {
        File.WriteAllText(path + ".test", text);
        File.Move(path + ".test", path, true);
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        Directory.Delete(Home, true);
    }
}
