// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), which the package registry
// here does not serve. The sensor chips are a device this machine lacks: the hardware and its sensor
// values are read from the JSON file named by the environment variable LHM_SENSORS (no variable or no
// file means no hardware), and Update() reads that file again so an edit shows on the next cycle.
using System.Text.Json;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, Motherboard, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Temperature, Load }

public interface IVisitor
{
    void VisitComputer(Computer computer);
    void VisitHardware(IHardware hardware);
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

    /// <summary>Lists the hardware of the enabled kinds from the sensor file.</summary>
    public void Open()
    {
        Hardware = SensorFile.Read() is JsonElement root
            ? SensorFile.CreateAll(root, []).Where(hw => IsEnabled(hw.HardwareType)).ToList<IHardware>()
            : new List<IHardware>();
    }

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    private bool IsEnabled(HardwareType type) => type switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.Motherboard => IsMotherboardEnabled,
        _ => IsGpuEnabled
    };
}

internal sealed record Sensor(string Name, SensorType SensorType, float? Value) : ISensor;

internal sealed class Hardware(string name, HardwareType type, int[] path, IHardware[] subHardware, ISensor[] sensors) : IHardware
{
    public string Name => name;
    public HardwareType HardwareType => type;
    public ISensor[] Sensors { get; private set; } = sensors;
    public IHardware[] SubHardware => subHardware;

    /// <summary>Reads the sensor file again; an unreadable file keeps the last values.</summary>
    public void Update()
    {
        if (SensorFile.Find(path) is JsonElement element) Sensors = SensorFile.ReadSensors(element);
    }
}

internal static class SensorFile
{
    public static JsonElement? Read()
    {
        try
        {
            string? file = Environment.GetEnvironmentVariable("LHM_SENSORS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            return doc.RootElement.Clone();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Follows the hardware's indexes: the top-level entry, then its subHardware.</summary>
    public static JsonElement? Find(int[] path)
    {
        if (Read() is not JsonElement element) return null;
        for (int depth = 0; depth < path.Length; depth++)
        {
            if (depth > 0 && !element.TryGetProperty("subHardware", out element)) return null;
            if (element.ValueKind != JsonValueKind.Array || path[depth] >= element.GetArrayLength()) return null;
            element = element[path[depth]];
        }
        return element;
    }

    /// <summary>Creates the hardware that an array lists; a kind the stand-in does not know is left out.</summary>
    public static List<Hardware> CreateAll(JsonElement array, int[] parentPath)
    {
        var list = new List<Hardware>();
        int i = 0;
        foreach (var element in array.EnumerateArray())
        {
            int[] path = [.. parentPath, i++];
            if (!Enum.TryParse(element.GetProperty("type").GetString(), out HardwareType type)) continue;
            IHardware[] subs = element.TryGetProperty("subHardware", out var subElements) ? [.. CreateAll(subElements, path)] : [];
            list.Add(new Hardware(element.GetProperty("name").GetString() ?? "", type, path, subs, ReadSensors(element)));
        }
        return list;
    }

    public static ISensor[] ReadSensors(JsonElement element)
    {
        if (!element.TryGetProperty("sensors", out var sensors)) return [];
        var list = new List<ISensor>();
        foreach (var s in sensors.EnumerateArray())
        {
            if (!Enum.TryParse(s.GetProperty("type").GetString(), out SensorType type)) continue;
            bool hasValue = s.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number;
            list.Add(new Sensor(s.GetProperty("name").GetString() ?? "", type, hasValue ? value.GetSingle() : null));
        }
        return list.ToArray();
    }
}
