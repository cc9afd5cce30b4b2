using System.Text.Json.Nodes;
using Xunit;

namespace TidyPanel.Tests;

public class MonitorTests
{
    private static readonly string Sample = File.ReadAllText(Path.Combine(Paths.Root, "stubs", "sensors.json"));

    private static string Sensors(params JsonObject[] hardware) => new JsonArray(hardware).ToJsonString();

    private static JsonObject Hw(string type, string name, params JsonObject[] sensors) =>
        new() { ["type"] = type, ["name"] = name, ["sensors"] = new JsonArray(sensors) };

    private static JsonObject T(string name, double? value) => new() { ["type"] = "Temperature", ["name"] = name, ["value"] = value };

    private static JsonObject L(string name, double? value) => new() { ["type"] = "Load", ["name"] = name, ["value"] = value };

    [Fact]
    public void PublishesTheReadings()
    {
        using var run = new MonitorRun(Sample);
        // gpu_list marks a write made by the monitor itself, so this waits for its first published
        // cycle.
        var o = run.WaitFor("cpu_temp.json", o => o["gpu_list"] != null);

        Assert.Equal(61.5, (double)o["cpu_temp"]!);
        Assert.Equal(66, (double)o["gpu_temp"]!);
        Assert.Equal(37, (double)o["gpu_load"]!);
        Assert.Equal("Stand-in GeForce", (string?)o["gpu_name"]);
        Assert.Equal(["Stand-in GeForce", "Stand-in Intel Graphics"], o["gpu_list"]!.AsArray().Select(n => (string?)n));
        // The modes come from the defaults file that the monitor created.
        Assert.Equal(("Default", "Auto", ""), ((string?)o["cpu_temp_mode"], (string?)o["gpu_mode"], (string?)o["gpu_preferred"]));
        // No cpu_temp.json.tmp may be left behind once a cycle has published.
        Assert.False(File.Exists(Path.Combine(run.Data, "cpu_temp.json.tmp")));
    }

    [Fact]
    public void CpuTemperatureFollowsTheMode()
    {
        using var run = new MonitorRun(Sensors(Hw("Cpu", "CPU", T("CPU Package", 61.5), T("Core #1", 58), T("Core #2", 66))));
        // Publishes one mode and returns cpu_temp. echo is the mode the file is expected to hold
        // afterwards, which defaults to the mode that was sent.
        double Temp(JsonNode mode, string? echo = null) =>
            (double)run.Publish(new() { ["cpu_temp_mode"] = mode }, new() { ["cpu_temp_mode"] = (JsonNode?)echo ?? mode.DeepClone() })["cpu_temp"]!;

        Assert.Equal(61.5, Temp("Default"));
        Assert.Equal(66, Temp("Highest Core"));
        Assert.Equal(61.5, Temp("Overall"));
        // An unknown mode name is expected to be kept in the file, but to read 0.
        Assert.Equal(0, Temp("Warmest"));
        // A non-string mode is expected to come back as Default, with the package reading of 61.5.
        Assert.Equal(61.5, Temp(7, "Default"));

        // Without a package reading, Overall is the mean of all.
        run.WriteSensors(Sensors(Hw("Cpu", "CPU", T("CPU Package", null), T("Core #1", 58), T("Core #2", 66))));
        // The mean of 58 and 66 is 62.
        Assert.Equal(62, Temp("Overall"));

        // Without core readings, Highest Core takes the package.
        run.WriteSensors(Sensors(Hw("Cpu", "CPU", T("CPU Package", 61.5), T("Core #1", null), T("Core #2", null))));
        Assert.Equal(61.5, Temp("Highest Core"));
    }

    [Fact]
    public void GpuIsChosenByModeAndReadings()
    {
        JsonObject GeForce(double? core, double? hotSpot, double? load) =>
            Hw("GpuNvidia", "Stand-in GeForce", T("GPU Core", core), T("GPU Hot Spot", hotSpot), L("GPU Core", load));
        JsonObject Radeon(double? gpu, double? core, double? load) =>
            Hw("GpuAmd", "Stand-in Radeon", T("GPU Temperature", gpu), T("GPU Core", core), L("GPU Core", load));
        JsonObject Intel(double? d3d, double? decode, double? copy) =>
            Hw("GpuIntel", "Stand-in Intel", L("D3D 3D", d3d), L("D3D Video Decode", decode), L("D3D Copy", copy));

        // Loads are GeForce 30, Radeon 60 and Intel 0. Temperatures are GeForce Core 60 and Hot
        // Spot 75, and Radeon general 50 and Core 65.
        using var run = new MonitorRun(Sensors(GeForce(60, 75, 30), Radeon(50, 65, 60), Intel(0, 0, 0)));
        // Returns name, temperature and load in one string, so each assertion checks all three at
        // once.
        string Gpu(string mode, string preferred)
        {
            var o = run.Publish(new() { ["gpu_mode"] = mode, ["gpu_preferred"] = preferred });
            return $"{o["gpu_name"]} {(double)o["gpu_temp"]!} {(double)o["gpu_load"]!}";
        }

        // Auto takes the busiest card; a Core temperature comes before a general GPU one.
        Assert.Equal("Stand-in Radeon 65 60", Gpu("Auto", ""));
        // Manual takes a part of a name in any case; Hot Spot comes before Core.
        Assert.Equal("Stand-in GeForce 75 30", Gpu("Manual", "geforce"));
        // A preferred name that matches no card leaves the same Radeon pick as Auto.
        Assert.Equal("Stand-in Radeon 65 60", Gpu("Manual", "Matrox"));

        run.WriteSensors(Sensors(GeForce(60, 75, null), Radeon(50, 80, null), Intel(null, null, null)));
        // With every load missing, loads read as 0 and the Radeon at 80 is expected. The preferred
        // name is not used in Auto.
        Assert.Equal("Stand-in Radeon 80 0", Gpu("Auto", "Matrox"));
        // The later cycles, which find the card's failed counter lookup cached, keep it too.
        Assert.Equal("Stand-in Radeon 80 0", Gpu("Auto", "radeon"));

        run.WriteSensors(Sensors(GeForce(null, null, null), Radeon(null, null, null), Intel(null, null, null)));
        // With no readings at all, the GeForce, listed first in the file, is expected with 0 for
        // both values.
        Assert.Equal("Stand-in GeForce 0 0", Gpu("Auto", ""));

        // An idle 3D engine makes the Intel load the sum of its engines, capped at 100.
        run.WriteSensors(Sensors(GeForce(null, null, null), Radeon(null, null, null), Intel(0, 70, 50)));
        // 0 + 70 + 50 = 120, capped to 100. The Intel card has no temperature sensors, so the
        // temperature reads 0.
        Assert.Equal("Stand-in Intel 0 100", Gpu("Manual", "intel"));
    }

    [Fact]
    public void StartupTaskFollowsTheSetting()
    {
        // An empty array means no hardware, which is enough here because only the task setting is
        // tested.
        using var run = new MonitorRun("[]");
        string settings = Path.Combine(run.Data, "cpumtask.json");
        string task = Path.Combine(run.Tasks, "TidyPanelCPUM");
        // The monitor first writes the settings file with the task not created.
        run.WaitFor("cpumtask.json", o => (bool?)o["cpumtaskcreated"] == false);

        MonitorRun.WriteAtomically(settings, """{ "startwithwindows": true, "cpumtaskcreated": false }""");
        run.WaitFor("cpumtask.json", o => (bool?)o["cpumtaskcreated"] == true);
        // The schtasks stub on PATH records the call in a file named after the task. The check
        // expects /SC and ONLOGON as consecutive lines of that file.
        Assert.Contains("/SC\nONLOGON\n", File.ReadAllText(task));

        MonitorRun.WriteAtomically(settings, """{ "startwithwindows": false, "cpumtaskcreated": true }""");
        run.WaitFor("cpumtask.json", o => (bool?)o["cpumtaskcreated"] == false);
        // Turning the setting off is expected to remove the task, so its file disappears.
        Assert.False(File.Exists(task));
    }

    [Fact]
    public void DumpsTheIntelLoadSensorsAtMostEveryTenSeconds()
    {
        using var run = new MonitorRun(Sample);
        // The value is arbitrary. Publishing it only guarantees that at least one full cycle, and
        // with it the dump, has run.
        run.Publish(new() { ["gpu_preferred"] = "next cycle" });

        string dump = File.ReadAllText(Path.Combine(run.Data, "gpu_debug.txt"));
        // Exactly one header line means only one dump was written during the run so far.
        Assert.Single(dump.Split('\n'), line => line.EndsWith("--- Intel GPU sensors ---"));
        Assert.Contains("[INTEL GPU] Stand-in Intel Graphics", dump);
        Assert.Contains("[LOAD] D3D Video Decode = 12", dump);
        // Only Intel hardware is dumped, even though the sample also has a GeForce.
        Assert.DoesNotContain("GeForce", dump);
    }
}
