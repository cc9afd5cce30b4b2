/*
 * Every two seconds this reads hardware sensors through LibreHardwareMonitor and picks a CPU
 * temperature plus one GPU's temperature, load and name. It writes them to a JSON file under local
 * application data through a temporary file. Modes are read back from that same file at the start
 * of each cycle and echoed in the output, so another process can change them by editing it. When
 * library sensors give no load, it falls back to the Windows "GPU Engine" performance counters.
 * These are grouped by LUID substring, cached in lock-guarded dictionaries, and give real values
 * only after one priming read. A separate three-second timer compares a startup flag in a second
 * JSON file with a recorded task state, then creates or deletes a logon task through schtasks.
 */
using LibreHardwareMonitor.Hardware;
using Newtonsoft.Json;
using System.Timers;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace TidyPanelCPUM
{
    internal static class Program
    {
        /// <summary>
        /// Raises TaskMonitorTimer_Elapsed on a pool thread, alongside the sensor loop in Main; the
        /// handler uses only taskJsonPath, so the two share no changing state.
        /// </summary>
        private static System.Timers.Timer? taskMonitorTimer;
        /// <summary>
        /// Read from the settings file every cycle; GetCpuTemperature knows "Default", "Overall"
        /// and "Highest Core", and any other value makes it return 0.
        /// </summary>
        private static string selectedCpuTempMode = "Default";
        /// <summary>
        /// Assigned in Main before the timer starts, so the handler never runs with the empty
        /// value.
        /// </summary>
        private static string taskJsonPath = "";
        /// <summary>
        /// "Manual" (ignoring case) makes PickGpu try gpu_preferred first; any other value gives
        /// the automatic choice by load, then temperature.
        /// </summary>
        private static string selectedGpuMode = "Auto";
        /// <summary>
        /// Substring matched case-insensitively against GPU names in Manual mode; empty or
        /// whitespace skips the manual match.
        /// </summary>
        private static string selectedGpuPreferred = "";
        /// <summary>
        /// MinValue makes the first call to DumpIntelLoadSensorsToFile write at once, since the gap
        /// from MinValue is far over ten seconds.
        /// </summary>
        private static DateTime _lastIntelDump = DateTime.MinValue;
        /// <summary>
        /// Guards _intelCounters, _intelLuidCached and _intelPrimed for EnsureIntelCounters and
        /// TryGetIntelGpuLoadFromPerfCounters.
        /// </summary>
        private static readonly object _intelLock = new object();
        /// <summary>
        /// Null until EnsureIntelCounters first runs; an empty list makes the next call to it
        /// search and rebuild again.
        /// </summary>
        private static List<PerformanceCounter> _intelCounters = null;
        private static string _intelLuidCached = null;

        /// <summary>
        /// The first NextValue on a rate counter returns 0, so this stays false until one priming
        /// pass has been made.
        /// </summary>
        private static bool _intelPrimed = false;
        /// <summary>
        /// Guards the three dictionaries below; Monitor locks are reentrant, so a method holding it
        /// may call another that takes it too.
        /// </summary>
        private static readonly object _gpuPerfLock = new object();
        /// <summary>
        /// One "Utilization Percentage" counter per matching engine instance, grouped by the LUID
        /// substring; keys ignore case, like the substring searches.
        /// </summary>
        private static readonly Dictionary<string, List<PerformanceCounter>> _countersByLuid = new Dictionary<string, List<PerformanceCounter>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// False means the next TryGetGpuLoadByLuid call only primes the counters and returns
        /// false; a LUID with no counters is stored as true.
        /// </summary>
        private static readonly Dictionary<string, bool> _primedByLuid = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A null value records a failed lookup, and EnsureCountersForGpuName then returns false
        /// for that name without searching again.
        /// </summary>
        private static readonly Dictionary<string, string> _luidByGpuName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Picked on first need and kept once found; while it is null, every
        /// TryGetIntegratedGpuLoad call tries to pick again.
        /// </summary>
        private static string _igpuLuid = null;
        private static bool _igpuPrimed = false;

        /// <summary>
        /// Creates both JSON files if missing, starts the task timer, opens the sensors, then loops
        /// forever: read modes, update sensors, resolve CPU and GPU values, write the result file,
        /// sleep.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The same file is both the input for modes and the output for readings.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "TidyPanel",
                                        "cpu_temp.json");

            // Creates the shared TidyPanel folder that both JSON files need; nothing happens if it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            if (!File.Exists(path))
            {
                // Written only when the file is missing; later reads fall back to the same
                // defaults for absent keys, so this content matters only until the first cycle
                // overwrites it.
                var defaultJson = JsonConvert.SerializeObject(new
                {
                    cpu_temp = 0,
                    cpu_temp_mode = "Default",
                    gpu_temp = 0,
                    gpu_name = "",
                    gpu_mode = "Auto",
                    gpu_preferred = ""
                }, Formatting.Indented);

                File.WriteAllText(path, defaultJson);
            }

            // Path of the startup task settings file
            taskJsonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "TidyPanel",
                                        "cpumtask.json");

            // Ensure the file exists
            if (!File.Exists(taskJsonPath))
            {
                // With both flags false the timer handler changes nothing until startwithwindows
                // is set to true.
                var defaultJson = JsonConvert.SerializeObject(new
                {
                    startwithwindows = false,
                    cpumtaskcreated = false
                }, Formatting.Indented);

                File.WriteAllText(taskJsonPath, defaultJson);
            }

            // Start monitoring timer
            taskMonitorTimer = new System.Timers.Timer(3000);
            // Must be wired before Start so no tick is missed; each tick runs
            // TaskMonitorTimer_Elapsed.
            taskMonitorTimer.Elapsed += TaskMonitorTimer_Elapsed;
            taskMonitorTimer.AutoReset = true;
            taskMonitorTimer.Start();

            // Only CPU, motherboard and GPU groups are opened; later code still filters
            // computer.Hardware by type.
            Computer computer = new Computer
            {
                IsCpuEnabled = true,
                IsMotherboardEnabled = true,
                IsGpuEnabled = true
            };
            // Open must come before the first Accept or Update in the loop.
            computer.Open();

            // The loop has no exit; every step is wrapped in a catch, so a failure costs one cycle
            // and the sleep still follows.
            while (true)
            {
                // Any exception that escapes, including the rethrow after the third failed move,
                // drops this cycle's output.
                try
                {
                    // Mode settings are read back from the same file on every loop, so an edit by
                    // another process takes effect on the next two-second cycle. Any missing or
                    // non-string value goes back to its default; a file that can't be read or
                    // parsed keeps the last modes, so they are not written back over it.
                    if (File.Exists(path))
                    {
                        try
                        {
                            JObject settings = JObject.Parse(File.ReadAllText(path));
                            JToken? tm = settings["cpu_temp_mode"];
                            selectedCpuTempMode = tm != null && tm.Type == JTokenType.String ? (string)tm : "Default";
                            JToken? gm = settings["gpu_mode"];
                            selectedGpuMode = gm != null && gm.Type == JTokenType.String ? (string)gm : "Auto";
                            JToken? gp = settings["gpu_preferred"];
                            selectedGpuPreferred = gp != null && gp.Type == JTokenType.String ? (string)gp : "";
                        }
                        catch { }
                    }

                    // A failure here is ignored; the sensor walkers below also call Update on each
                    // GPU and CPU hardware before reading it.
                    try { computer.Accept(new UpdateVisitor()); } catch { }

                    // Throttled inside to once per ten seconds, so calling it on every two-second
                    // cycle adds a write only every fifth cycle or so.
                    DumpIntelLoadSensorsToFile(computer);

                    float cpuTemp = 0;
                    // An exception gives 0, the same value as a CPU with no temperature sensor.
                    try { cpuTemp = GetCpuTemperature(computer); } catch { cpuTemp = 0; }

                    float gpuTemp = 0, gpuLoad = 0;
                    string selName = "";
                    try
                    {
                        // GPU values are resolved as a chain: PickGpu chooses a name and
                        // temperature, the load comes from that sample, GetGpuData covers a
                        // missing name, and performance counters cover a missing load.
                        var gpus = GetGpuSamples(computer);
                        var picked = PickGpu(gpus, selectedGpuMode, selectedGpuPreferred);
                        gpuTemp = picked.Temp;
                        selName = picked.Name;
                        // PickGpu returns no load, so it is looked up by name; with two GPUs of
                        // the same name the first sample's load is taken, and a null load becomes
                        // 0.
                        gpuLoad = gpus.FirstOrDefault(s => string.Equals(s.Name, selName, StringComparison.OrdinalIgnoreCase))?.Load ?? 0f;
                        // The name is empty only when no GPU sample exists or the chosen GPU has a
                        // blank name; GetGpuData then returns zeros and "" when it finds no
                        // temperature either.
                        if (string.IsNullOrWhiteSpace(selName))
                        {
                            var fb = GetGpuData(computer);
                            gpuTemp = fb.Temp;
                            gpuLoad = fb.Load;
                            selName = fb.Name;
                        }
                        // A load of exactly 0 counts as missing, so an idle GPU reporting 0 is
                        // also checked against the counters.
                        if ((gpuLoad <= 0f || float.IsNaN(gpuLoad)))
                        {
                            // The first call for a LUID only primes its counters and returns
                            // false, so on that cycle control falls through to the integrated-GPU
                            // branch below.
                            if (!string.IsNullOrWhiteSpace(selName) && TryGetGpuLoadByName(selName, out float alt))
                            {
                                gpuLoad = alt;
                            }
                            else if ((!string.IsNullOrWhiteSpace(selName) && selName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) || (gpuTemp <= 0f || float.IsNaN(gpuTemp)))
                            {
                                // This may share a LUID, and with it the same counters and primed
                                // flag, with the by-name lookup above.
                                if (TryGetIntegratedGpuLoad(out float intel))
                                {
                                    gpuLoad = intel;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Resets all three values together, so a partial result from a failing
                        // step is never written.
                        gpuTemp = 0; gpuLoad = 0; selName = "";
                    }

                    List<string> gpuNames;
                    // Lists every GPU name with a non-blank name, in hardware order, whichever GPU
                    // was picked.
                    try { gpuNames = GetGpuNames(computer); } catch { gpuNames = new List<string>(); }
                    // The modes read at the top of the cycle are written back unchanged, so the
                    // file keeps its settings while the readings are replaced.
                    var json = JsonConvert.SerializeObject(new
                    {
                        cpu_temp = cpuTemp,
                        cpu_temp_mode = selectedCpuTempMode,
                        gpu_temp = gpuTemp,
                        gpu_load = gpuLoad,
                        gpu_name = selName,
                        gpu_mode = selectedGpuMode,
                        gpu_preferred = selectedGpuPreferred,
                        gpu_list = gpuNames
                    }, Formatting.Indented);
                    // The JSON goes to a side file first and is then moved over the target, so the
                    // target is replaced as a whole rather than rewritten in place.
                    var tmpPath = path + ".tmp";
                    File.WriteAllText(tmpPath, json);
                    // Up to three moves, 50 ms apart; the third failure is rethrown to the outer
                    // catch, and the leftover .tmp file is overwritten on the next cycle.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            File.Move(tmpPath, path, true);
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(50);
                            if (attempt == 2) throw;
                        }
                    }
                }
                catch { }

                // The cycle period is two seconds plus however long the sensor and counter work
                // took.
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Maps a GPU Engine instance name to a bucket by the first substring found, checked in
        /// this order; "Video Encode" and "VideoEncode" both give "VideoEncode", and anything
        /// unmatched, including null or empty, gives "Other", which still counts as its own bucket.
        /// </summary>
        private static string EngineTypeFromInstance(string inst)
        {
            if (string.IsNullOrEmpty(inst)) return "Other";
            if (inst.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) >= 0) return "3D";
            if (inst.IndexOf("Video Encode", StringComparison.OrdinalIgnoreCase) >= 0 || inst.IndexOf("VideoEncode", StringComparison.OrdinalIgnoreCase) >= 0) return "VideoEncode";
            if (inst.IndexOf("Video Decode", StringComparison.OrdinalIgnoreCase) >= 0 || inst.IndexOf("VideoDecode", StringComparison.OrdinalIgnoreCase) >= 0) return "VideoDecode";
            if (inst.IndexOf("engtype_Compute", StringComparison.OrdinalIgnoreCase) >= 0) return "Compute";
            if (inst.IndexOf("engtype_Copy", StringComparison.OrdinalIgnoreCase) >= 0) return "Copy";
            return "Other";
        }

        /// <summary>
        /// Appends a timestamped block listing every Load sensor of GpuIntel hardware and of its
        /// sub-hardware to gpu_debug.txt, at most once every ten seconds; the header line is
        /// written even if no such hardware exists.
        /// </summary>
        private static void DumpIntelLoadSensorsToFile(Computer computer)
        {
            try
            {
                // The interval is measured in UTC; local time is used only for the printed stamp.
                if ((DateTime.UtcNow - _lastIntelDump).TotalSeconds < 10) { return; }
                // The stamp moves before anything is written, so a failed write still waits the
                // full ten seconds before the next try.
                _lastIntelDump = DateTime.UtcNow;
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TidyPanel");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "gpu_debug.txt");
                using var sw = new StreamWriter(path, append: true);
                sw.WriteLine($"[{DateTime.Now:HH:mm:ss}] --- Intel GPU sensors ---");
                foreach (var hw in computer.Hardware)
                {
                    if (hw.HardwareType == HardwareType.GpuIntel)
                    {
                        // Each hardware and sub-hardware is updated before printing, so the values
                        // shown are current ones.
                        hw.Update();
                        sw.WriteLine("[INTEL GPU] " + hw.Name);
                        foreach (var s in hw.Sensors)
                        {
                            if (s.SensorType == SensorType.Load)
                            {
                                sw.WriteLine($"  [LOAD] {s.Name} = {s.Value}");
                            }
                        }
                        foreach (var sub in hw.SubHardware)
                        {
                            sub.Update();
                            sw.WriteLine("  [SUB] " + sub.Name);
                            foreach (var s in sub.Sensors)
                            {
                                if (s.SensorType == SensorType.Load)
                                {
                                    sw.WriteLine($"    [LOAD] {s.Name} = {s.Value}");
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the distinct LUID substrings (case-insensitive) found in GPU Engine instance
        /// names; the list is empty when the category is missing or listing fails.
        /// </summary>
        private static List<string> GetEngineLuids()
        {
            var outSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (PerformanceCounterCategory.Exists("GPU Engine"))
                {
                    var cat = new PerformanceCounterCategory("GPU Engine");
                    foreach (var inst in cat.GetInstanceNames())
                    {
                        string luid = ExtractLuid(inst);
                        if (!string.IsNullOrEmpty(luid)) outSet.Add(luid);
                    }
                }
            }
            catch { }
            return outSet.ToList();
        }

        /// <summary>
        /// Reads "Dedicated Limit" and "Shared Limit" once per GPU Adapter Memory instance and
        /// groups them by LUID substring; a failed read leaves that value at 0.
        /// </summary>
        private static Dictionary<string, (float dedicated, float shared)> GetAdapterLimitsByLuid()
        {
            var limits = new Dictionary<string, (float dedicated, float shared)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!PerformanceCounterCategory.Exists("GPU Adapter Memory")) return limits;
                var cat = new PerformanceCounterCategory("GPU Adapter Memory");
                foreach (var inst in cat.GetInstanceNames())
                {
                    string luid = ExtractLuid(inst);
                    if (string.IsNullOrEmpty(luid)) continue;
                    float dedicated = 0f, shared = 0f;
                    try
                    {
                        using var pDed = new PerformanceCounter("GPU Adapter Memory", "Dedicated Limit", inst, readOnly: true);
                        dedicated = pDed.NextValue();
                    }
                    catch { }
                    try
                    {
                        using var pShr = new PerformanceCounter("GPU Adapter Memory", "Shared Limit", inst, readOnly: true);
                        shared = pShr.NextValue();
                    }
                    catch { }
                    // A LUID seen in several instances keeps the larger value of each field; for
                    // example (0, 8e9) then (2e9, 8e9) gives (2e9, 8e9).
                    if (!limits.TryGetValue(luid, out var cur)) limits[luid] = (dedicated, shared);
                    else limits[luid] = (Math.Max(cur.dedicated, dedicated), Math.Max(cur.shared, shared));
                }
            }
            catch { }
            return limits;
        }

        /// <summary>
        /// Rebuilds the engine counter list for one LUID and returns whether it now holds any
        /// counter; instances must contain the LUID and "engtype_", plus one of the four type words
        /// anywhere in the name.
        /// </summary>
        private static bool EnsureCountersForLuid(string luid)
        {
            if (string.IsNullOrEmpty(luid)) return false;
            lock (_gpuPerfLock)
            {
                // The engine instances are listed again on every call, since each process that
                // uses the GPU has its own; counters already built are kept, and those of gone
                // instances are released.
                _countersByLuid.TryGetValue(luid, out var existing);
                var created = new List<PerformanceCounter>();
                try
                {
                    if (PerformanceCounterCategory.Exists("GPU Engine"))
                    {
                        var cat = new PerformanceCounterCategory("GPU Engine");
                        foreach (var inst in cat.GetInstanceNames())
                        {
                            if (inst.IndexOf(luid, StringComparison.OrdinalIgnoreCase) >= 0 && inst.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (inst.IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0 || inst.IndexOf("Video", StringComparison.OrdinalIgnoreCase) >= 0 || inst.IndexOf("Compute", StringComparison.OrdinalIgnoreCase) >= 0 || inst.IndexOf("Copy", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // An existing counter with the same instance name is reused,
                                    // so it keeps its last sample and needs no new priming; a
                                    // constructor that throws skips that instance.
                                    try { created.Add(existing?.FirstOrDefault(c => c.InstanceName == inst) ?? new PerformanceCounter("GPU Engine", "Utilization Percentage", inst, readOnly: true)); } catch { }
                                }
                            }
                        }
                    }
                }
                catch { }
                // Reused counters are the same objects, so the reference check in Contains keeps
                // them and disposes only those whose instances are gone.
                foreach (var c in existing ?? new List<PerformanceCounter>()) if (!created.Contains(c)) c.Dispose();
                _countersByLuid[luid] = created;
                // A LUID with no counters is marked primed so the priming branch never runs for
                // it; callers stop earlier on the empty list anyway. A refreshed list keeps its
                // primed state, and its new counters give their first real value on the next read.
                if (existing == null || existing.Count == 0) _primedByLuid[luid] = created.Count == 0;
                return created.Count > 0;
            }
        }

        /// <summary>
        /// Picks the adapter with the smallest dedicated limit, then the largest shared limit; for
        /// example (4e9, 8e9) and (1.3e8, 8e9) give the second. Every key in the limits map is
        /// non-empty, so the engine fallback runs only when no adapter limits were read, and it
        /// returns null unless exactly one LUID exists.
        /// </summary>
        private static string PickIntegratedGpuLuid()
        {
            var limits = GetAdapterLimitsByLuid();
            if (limits.Count > 0)
            {
                var best = limits
                    .OrderBy(kv => kv.Value.dedicated) // prefer smaller dedicated
                    .ThenByDescending(kv => kv.Value.shared) // prefer larger shared
                    .Select(kv => kv.Key)
                    .FirstOrDefault();
                if (!string.IsNullOrEmpty(best)) return best;
            }
            // Fallback: if only one LUID with engines exists, use it
            var luids = GetEngineLuids();
            if (luids.Count == 1) return luids[0];
            return null;
        }

        /// <summary>
        /// Returns the busiest engine type's load for a LUID, clamped to 0–100; the first call
        /// after new counters are built only primes them and returns false.
        /// </summary>
        private static bool TryGetGpuLoadByLuid(string luid, out float loadOut)
        {
            loadOut = 0f;
            // This refreshes the counter list on every call, listing all GPU Engine instances each
            // time.
            if (!EnsureCountersForLuid(luid)) return false;
            lock (_gpuPerfLock)
            {
                // Checked again under the lock after the refresh, before reading the list.
                if (!_countersByLuid.TryGetValue(luid, out var counters) || counters.Count == 0) return false;

                // Prime counters if needed
                if (!_primedByLuid.TryGetValue(luid, out var primed) || !primed)
                {
                    // Priming reads every counter once and reports no value, so the caller keeps
                    // its earlier load for this cycle.
                    foreach (var c in counters) { try { c.NextValue(); } catch { } }
                    _primedByLuid[luid] = true;
                    return false;
                }

                // Each process has its own instance per engine, so load is summed within each
                // engine type and the busiest type wins. Example: two processes on the 3D engine
                // at 50 and 10 sum to 60, copy engines at 0 and 10 sum to 10, so the result is 60.
                var perEngineType = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in counters)
                {
                    float v = 0f;
                    try { v = c.NextValue(); } catch { }
                    string et = EngineTypeFromInstance(c.InstanceName);
                    if (!perEngineType.TryGetValue(et, out var cur)) perEngineType[et] = v;
                    else perEngineType[et] = cur + v;
                }
                if (perEngineType.Count == 0) return false;
                float max = 0f;
                foreach (var kv in perEngineType)
                {
                    if (kv.Value > max) max = kv.Value;
                }
                // Clamped because sums can pass 100; for example 3D instances at 70 and 45 sum to
                // 115, and the result is 100.
                loadOut = Math.Max(0f, Math.Min(100f, max));
                return true;
            }
        }

        /// <summary>
        /// Resolves and caches the LUID on first success, then reads it through
        /// TryGetGpuLoadByLuid, so the first successful pick returns false while its counters
        /// prime.
        /// </summary>
        private static bool TryGetIntegratedGpuLoad(out float loadOut)
        {
            loadOut = 0f;
            if (string.IsNullOrEmpty(_igpuLuid))
            {
                _igpuLuid = PickIntegratedGpuLuid();
            }
            if (string.IsNullOrEmpty(_igpuLuid)) return false;
            return TryGetGpuLoadByLuid(_igpuLuid, out loadOut);
        }

        /// <summary>
        /// Skips blank names, whereas GetGpuSamples keeps them as "", so this list can be shorter
        /// than the sample list.
        /// </summary>
        private static List<string> GetGpuNames(Computer computer)
        {
            var list = new List<string>();
            foreach (var hw in computer.Hardware)
            {
                if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd || hw.HardwareType == HardwareType.GpuIntel)
                {
                    if (!string.IsNullOrWhiteSpace(hw.Name)) list.Add(hw.Name);
                }
            }
            return list;
        }

        /// <summary>
        /// Runs schtasks to create, or with /F overwrite, a task named TidyPanelCPUM that starts
        /// the exe at logon with the highest run level; the exe path is built from the base
        /// directory, and all results go only to the console.
        /// </summary>
        private static void CreateTaskSchedulerEntry()
        {
            try
            {
                // Path to TidyPanelCPUM.exe inside TidyPanel folder
                string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TidyPanelCPUM.exe");

                // The exe path is wrapped in escaped quotes inside /TR, so a path containing
                // spaces stays one command for the task.
                string args =
                    $"/Create /TN \"TidyPanelCPUM\" /TR \"\\\"{exePath}\\\"\" /SC ONLOGON /RL HIGHEST /F";

                var psi = new ProcessStartInfo("schtasks", args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using var proc = Process.Start(psi);
                // Both streams are read to the end before WaitForExit, so the output is complete
                // when it is printed.
                string stdout = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                Console.WriteLine("[Task Scheduler] Output: " + stdout);
                if (!string.IsNullOrEmpty(stderr))
                    Console.WriteLine("[Task Scheduler] Error: " + stderr);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Task Scheduler] Exception: " + ex.Message);
            }
        }
        /// <summary>
        /// Builds the same schtasks command as CreateTaskSchedulerEntry, but takes the exe path
        /// from the running process's main module instead of the base directory.
        /// </summary>
        private static void CreateTaskSchedulerEntryOld()
        {
            try
            {
                string exePath = Process.GetCurrentProcess().MainModule.FileName;

                var args =
                    $"/Create /TN \"TidyPanelCPUM\" /TR \"\\\"{exePath}\\\"\" /SC ONLOGON /RL HIGHEST /F";

                var psi = new ProcessStartInfo("schtasks", args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using var proc = Process.Start(psi);
                string stdout = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                Console.WriteLine("[Task Scheduler] Output: " + stdout);
                if (!string.IsNullOrEmpty(stderr))
                    Console.WriteLine("[Task Scheduler] Error: " + stderr);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Task Scheduler] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the task named TidyPanelCPUM; /F skips the confirmation prompt so the hidden
        /// process cannot wait on input.
        /// </summary>
        private static void DeleteTaskSchedulerEntry()
        {
            try
            {
                var args = "/Delete /TN \"TidyPanelCPUM\" /F";

                var psi = new ProcessStartInfo("schtasks", args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using var proc = Process.Start(psi);
                string stdout = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                Console.WriteLine("[Task Scheduler] Delete Output: " + stdout);
                if (!string.IsNullOrEmpty(stderr))
                    Console.WriteLine("[Task Scheduler] Delete Error: " + stderr);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Task Scheduler] Delete Exception: " + ex.Message);
            }
        }


        /// <summary>
        /// Compares the wanted startup state with the recorded task state and acts only when they
        /// differ; true/true and false/false change nothing, so a tick normally costs one file
        /// read.
        /// </summary>
        private static void TaskMonitorTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                if (!File.Exists(taskJsonPath))
                    return;

                // Untyped deserialization gives a JObject, so dynamic member access reads
                // properties, a missing one yields null (hence the ?? false), and assignment sets
                // or adds a property.
                dynamic json = JsonConvert.DeserializeObject(File.ReadAllText(taskJsonPath));

                // A non-boolean value makes the cast throw, which is caught and logged below, and
                // no action is taken on that tick.
                bool wantStartup = (bool)(json?.startwithwindows ?? false);
                bool taskCreated = (bool)(json?.cpumtaskcreated ?? false);

                // --- Create task only if needed ---
                if (wantStartup && !taskCreated)
                {
                    Console.WriteLine("[TidyPanelCPUM] Creating Task Scheduler entry...");
                    CreateTaskSchedulerEntry();

                    // The flag is written once the call returns; CreateTaskSchedulerEntry reports
                    // no result, so it records that creation was attempted. Re-serializing the
                    // same object keeps any other keys in the file.
                    json.cpumtaskcreated = true;
                    File.WriteAllText(taskJsonPath,
                        JsonConvert.SerializeObject(json, Formatting.Indented));

                    Console.WriteLine("[TidyPanelCPUM] Task Created. Updated cpumtaskcreated = true");
                }

                // --- Remove task only if needed ---
                else if (!wantStartup && taskCreated)
                {
                    Console.WriteLine("[TidyPanelCPUM] Removing Task Scheduler entry...");
                    DeleteTaskSchedulerEntry();

                    // Mirrors the creation branch: the flag is cleared after
                    // DeleteTaskSchedulerEntry returns, whatever schtasks reported.
                    json.cpumtaskcreated = false;
                    File.WriteAllText(taskJsonPath,
                        JsonConvert.SerializeObject(json, Formatting.Indented));

                    Console.WriteLine("[TidyPanelCPUM] Task Deleted. Updated cpumtaskcreated = false");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TidyPanelCPUM] Task Timer Error: " + ex.Message);
            }
        }

        // ---------------------------- TEMPERATURE SENSOR WALKER ----------------------------
        private static IEnumerable<ISensor> EnumerateTempSensors(IHardware hw)
        {
            // Updates the hardware and then each direct sub-hardware as the sequence is walked;
            // callers use ToList, so all updates happen at that point. Only one level of
            // sub-hardware is visited.
            hw.Update();

            // Yield all temperature sensors on this hardware
            foreach (var s in hw.Sensors)
                if (s.SensorType == SensorType.Temperature)
                    yield return s;

            // Walk subhardware
            foreach (var sub in hw.SubHardware)
            {
                sub.Update();
                foreach (var s in sub.Sensors)
                    if (s.SensorType == SensorType.Temperature)
                        yield return s;
            }
        }
        // ---------------------------- LOAD SENSOR WALKER -----------------------------------
        private static IEnumerable<ISensor> EnumerateLoadSensors(IHardware hw)
        {
            // Same walk as EnumerateTempSensors, keeping Load sensors instead; each call updates
            // the hardware again.
            hw.Update();
            foreach (var s in hw.Sensors)
                if (s.SensorType == SensorType.Load)
                    yield return s;
            foreach (var sub in hw.SubHardware)
            {
                sub.Update();
                foreach (var s in sub.Sensors)
                    if (s.SensorType == SensorType.Load)
                        yield return s;
            }
        }

        // ---------------------------- GPU MANUAL SELECTION HELPERS -----------------------------
        private class GpuSample
        {
            public string Name = "";
            public HardwareType Type;
            /// <summary>
            /// Null means no usable reading, distinct from a reading of 0; PickGpu skips null loads
            /// and temperatures when choosing.
            /// </summary>
            public float? Temp;
            public float? Load;
        }

        /// <summary>
        /// Returns the text from "luid_" up to, but not including, the next ')' after it, or to the
        /// end of the string; for example "a luid_0x1) b" gives "luid_0x1", "a luid_0x1_b" gives
        /// "luid_0x1_b", and a string without "luid_" gives null.
        /// </summary>
        private static string ExtractLuid(string instance)
        {
            if (string.IsNullOrEmpty(instance)) return null;
            int idx = instance.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            int end = instance.IndexOf(')', idx);
            if (end < 0) end = instance.Length;
            return instance.Substring(idx, end - idx);
        }

        /// <summary>
        /// Maps a GPU name to a LUID, caches that mapping, and builds engine counters for it when
        /// none exist; returns true only when counters exist for the LUID.
        /// </summary>
        private static bool EnsureCountersForGpuName(string gpuName, out string luidOut)
        {
            luidOut = null;
            if (string.IsNullOrWhiteSpace(gpuName)) return false;
            lock (_gpuPerfLock)
            {
                // A cached name returns at once; a cached null always yields false, and a cached
                // LUID yields true only while its counter list is non-empty.
                if (_luidByGpuName.TryGetValue(gpuName, out var cached)) { luidOut = cached; return luidOut != null && _countersByLuid.ContainsKey(luidOut) && _countersByLuid[luidOut].Count > 0; }

                string luid = null;
                // Try mapping via GPU Adapter Memory instances
                try
                {
                    if (PerformanceCounterCategory.Exists("GPU Adapter Memory"))
                    {
                        var catMem = new PerformanceCounterCategory("GPU Adapter Memory");
                        foreach (var inst in catMem.GetInstanceNames())
                        {
                            // The GPU name must appear as a substring of the adapter instance
                            // name; the first instance that contains it and yields a LUID wins.
                            if (inst.IndexOf(gpuName, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                luid = ExtractLuid(inst);
                                if (!string.IsNullOrEmpty(luid)) break;
                            }
                        }
                    }
                }
                catch { }

                // Fallback: single engine LUID on system, assume it's the GPU
                if (string.IsNullOrEmpty(luid))
                {
                    try
                    {
                        if (PerformanceCounterCategory.Exists("GPU Engine"))
                        {
                            var catEng = new PerformanceCounterCategory("GPU Engine");
                            var luids = catEng.GetInstanceNames()
                                .Select(ExtractLuid)
                                .Where(s => !string.IsNullOrEmpty(s))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();
                            // With zero or several engine LUIDs nothing is assumed, and the name
                            // is cached as unmapped below.
                            if (luids.Count == 1) luid = luids[0];
                        }
                    }
                    catch { }
                }

                if (string.IsNullOrEmpty(luid)) { _luidByGpuName[gpuName] = null; return false; }
                _luidByGpuName[gpuName] = luid;
                luidOut = luid;

                // Build/refresh counters for this luid
                if (_countersByLuid.ContainsKey(luid) && _countersByLuid[luid].Count > 0) return true;

                var counters = new List<PerformanceCounter>();
                try
                {
                    if (PerformanceCounterCategory.Exists("GPU Engine"))
                    {
                        var cat = new PerformanceCounterCategory("GPU Engine");
                        foreach (var inst in cat.GetInstanceNames())
                        {
                            if (inst.IndexOf(luid, StringComparison.OrdinalIgnoreCase) >= 0 &&
                                inst.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (inst.IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    inst.IndexOf("Video", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    inst.IndexOf("Compute", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    inst.IndexOf("Copy", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    try { counters.Add(new PerformanceCounter("GPU Engine", "Utilization Percentage", inst, readOnly: true)); }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                catch { }

                // No counters found: an empty list is stored and marked primed, as
                // EnsureCountersForLuid does.
                if (counters.Count == 0) { _countersByLuid[luid] = new List<PerformanceCounter>(); _primedByLuid[luid] = true; return false; }
                _countersByLuid[luid] = counters;
                // New counters start unprimed, so the next TryGetGpuLoadByLuid call only primes
                // them and returns false.
                _primedByLuid[luid] = false;
                return true;
            }
        }

        /// <summary>
        /// Resolves the LUID by name, then reads it; TryGetGpuLoadByLuid refreshes the same list
        /// again and reuses these counter objects, so their primed state carries over.
        /// </summary>
        private static bool TryGetGpuLoadByName(string gpuName, out float loadOut)
        {
            loadOut = 0f;
            if (!EnsureCountersForGpuName(gpuName, out var luid) || string.IsNullOrEmpty(luid)) return false;
            return TryGetGpuLoadByLuid(luid, out loadOut);
        }

        /// <summary>
        /// Builds the counter list once; a non-empty list returns at once, while an empty one is
        /// reset and searched again on every call. The LUID comes from the first engine instance
        /// naming the vendor with "engtype_", else from a matching GPU Adapter Memory instance.
        /// </summary>
        private static void EnsureIntelCounters()
        {
            lock (_intelLock)
            {
                if (_intelCounters != null && _intelCounters.Count > 0) return;
                _intelCounters = new List<PerformanceCounter>();
                _intelLuidCached = null;
                _intelPrimed = false;
                if (!PerformanceCounterCategory.Exists("GPU Engine")) return;
                var cat = new PerformanceCounterCategory("GPU Engine");
                string[] instances = cat.GetInstanceNames();
                // Pick LUID from Intel engine instance first
                for (int i = 0; i < instances.Length; i++)
                {
                    var inst = instances[i];
                    if (inst.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 && inst.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _intelLuidCached = ExtractLuid(inst);
                        if (!string.IsNullOrEmpty(_intelLuidCached)) break;
                    }
                }
                // Fallback: pick LUID from Intel GPU Adapter Memory instance
                if (string.IsNullOrEmpty(_intelLuidCached) && PerformanceCounterCategory.Exists("GPU Adapter Memory"))
                {
                    var catMem = new PerformanceCounterCategory("GPU Adapter Memory");
                    foreach (var inst in catMem.GetInstanceNames())
                    {
                        if (inst.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string luid = ExtractLuid(inst);
                            if (!string.IsNullOrEmpty(luid)) { _intelLuidCached = luid; break; }
                        }
                    }
                }
                // Without a LUID the list stays empty, so the next call searches again.
                if (string.IsNullOrEmpty(_intelLuidCached)) return;
                foreach (var inst in instances)
                {
                    if (inst.IndexOf(_intelLuidCached, StringComparison.OrdinalIgnoreCase) >= 0 && inst.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (inst.IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            inst.IndexOf("Video", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            inst.IndexOf("Compute", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            inst.IndexOf("Copy", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            try { _intelCounters.Add(new PerformanceCounter("GPU Engine", "Utilization Percentage", inst, readOnly: true)); }
                            catch { }
                        }
                    }
                }
                // Any new list starts unprimed, so the first load read only primes it.
                _intelPrimed = false;
            }
        }

        /// <summary>
        /// Appends one line stamped with local time to gpu_perf_debug.txt, creating the folder if
        /// needed; any error is swallowed.
        /// </summary>
        private static void AppendGpuPerfDebug(string line)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TidyPanel");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "gpu_perf_debug.txt"), $"[{DateTime.Now:HH:mm:ss}] {line}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Unlike TryGetGpuLoadByLuid, this averages the instances within each engine type instead
        /// of summing them; for example 3D at 60 and 20 averages 40, copy at 10 gives 10, and the
        /// result is 40. The first call only primes and returns false.
        /// </summary>
        private static bool TryGetIntelGpuLoadFromPerfCounters(out float loadOut)
        {
            loadOut = 0f;
            try
            {
                EnsureIntelCounters();
                lock (_intelLock)
                {
                    if (_intelCounters == null || _intelCounters.Count == 0) return false;
                    if (!_intelPrimed)
                    {
                        foreach (var c in _intelCounters) { try { c.NextValue(); } catch { } }
                        _intelPrimed = true;
                        return false; // need one more cycle for first real value
                    }
                    var perEngineType = new Dictionary<string, (float sum, int n)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in _intelCounters)
                    {
                        float v = 0f;
                        try { v = c.NextValue(); } catch { }
                        string et = EngineTypeFromInstance(c.InstanceName);
                        if (!perEngineType.TryGetValue(et, out var cur)) perEngineType[et] = (v, 1);
                        else perEngineType[et] = (cur.sum + v, cur.n + 1);
                    }
                    if (perEngineType.Count == 0) return false;
                    float max = 0f;
                    foreach (var kv in perEngineType)
                    {
                        // Each bucket is created with a count of 1, so the divisor is at least 1.
                        float avg = kv.Value.sum / Math.Max(1, kv.Value.n);
                        if (avg > max) max = avg;
                    }
                    loadOut = Math.Max(0f, Math.Min(100f, max));
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds one sample per NVIDIA, AMD or GpuIntel hardware item, in hardware order, choosing
        /// one temperature and one load sensor by name patterns.
        /// </summary>
        private static List<GpuSample> GetGpuSamples(Computer computer)
        {
            var list = new List<GpuSample>();
            foreach (var hw in computer.Hardware)
            {
                if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd || hw.HardwareType == HardwareType.GpuIntel)
                {
                    var tempsRaw = EnumerateTempSensors(hw).ToList();
                    var loadsRaw = EnumerateLoadSensors(hw).ToList();

                    // Temperature heuristic per GPU
                    float? temp = null;
                    // The first pattern with any matching sensor wins even if its value is
                    // missing; a hot-spot sensor without a value leaves Temp null rather than
                    // trying the "Core" sensor.
                    var tempSensor = tempsRaw.FirstOrDefault(s => Contains(s, "Hot Spot", "Hotspot"))
                                    ?? tempsRaw.FirstOrDefault(s => Contains(s, "Core"))
                                    ?? tempsRaw.FirstOrDefault(s => Contains(s, "GPU", "Graphics", "GT", "iGPU"));
                    if (tempSensor?.Value is float tv && !float.IsNaN(tv)) temp = tv;

                    // Load heuristic per GPU
                    float? load = null;
                    // Same rule as the temperature: a matched "GPU Core" sensor with no value
                    // leaves load null here, which the next step then fills.
                    var loadSensor = loadsRaw.FirstOrDefault(s => Contains(s, "GPU Core"))
                                    ?? loadsRaw.FirstOrDefault(s => Contains(s, "Graphics", "3D", "Render"))
                                    ?? loadsRaw.FirstOrDefault(s => Contains(s, "GPU"));
                    if (loadSensor?.Value is float lv && !float.IsNaN(lv)) load = lv;
                    // With no usable named sensor, the highest valid load of any sensor is used,
                    // for example 12, 30 and 5 gives 30.
                    if (load == null)
                    {
                        float? maxLoad = loadsRaw.Where(x => x.Value is float && !float.IsNaN(x.Value.Value))
                                                 .OrderByDescending(x => x.Value!.Value)
                                                 .FirstOrDefault()?.Value;
                        if (maxLoad != null) load = maxLoad;
                    }

                    // Intel fallback: aggregate engine loads so it's available in the list
                    if (hw.HardwareType == HardwareType.GpuIntel && (load == null || load <= 0))
                    {
                        var engineLoads = loadsRaw.Where(x => x.Value is float && !float.IsNaN(x.Value.Value))
                                                  .Select(x => x.Value!.Value)
                                                  .ToList();
                        if (engineLoads.Count > 0)
                        {
                            float sum = engineLoads.Sum();
                            load = Math.Max(0f, Math.Min(100f, sum));
                        }
                    }

                    // A null hardware name becomes "", which PickGpu and the caller treat as no
                    // name.
                    list.Add(new GpuSample { Name = hw.Name ?? "", Type = hw.HardwareType, Temp = temp, Load = load });
                }
            }
            return list;
        }
        // ---------------------------- CPU TEMP MULTI-MODE ---------------------------------
        private static float GetCpuTemperature(Computer computer)
        {
            // Only the first Cpu hardware counts for the three known modes: each returns inside
            // the first pass, and an empty sensor list returns 0 without checking further CPUs. An
            // unknown mode skips every CPU and returns 0.
            float Fallback = 0f;

            foreach (var hw in computer.Hardware)
            {
                if (hw.HardwareType != HardwareType.Cpu)
                    continue;

                var cpuTemps = EnumerateTempSensors(hw).ToList();
                if (cpuTemps.Count == 0)
                    return Fallback;

                // ---------------- DEFAULT MODE -----------------
                if (selectedCpuTempMode == "Default")
                {
                    // The first sensor, in sensor order, whose name contains any key wins, so the
                    // key order does not set priority; a sensor named with "CCD" listed before the
                    // package sensor is chosen over it. A matched sensor with a null value moves
                    // on to the next pattern.
                    var pkg = cpuTemps.FirstOrDefault(s => Contains(s, "CPU Package", "Package", "CPU Die", "Die (average)", "Tctl/Tdie", "CCD", "Core (Tctl/Tdie)"))
                            ?.Value;
                    if (pkg != null) return pkg.Value;

                    var cpu = cpuTemps.FirstOrDefault(s => Contains(s, "CPU"))?.Value;
                    if (cpu != null) return cpu.Value;

                    // The highest of all sensors whose names contain "Core"; for example 61, 74
                    // and 68 give 74.
                    var cores = cpuTemps.Where(s => Contains(s, "Core") && s.Value != null)
                                        .Select(s => s.Value!.Value)
                                        .ToList();
                    if (cores.Count > 0) return cores.Max();

                    var any = cpuTemps.FirstOrDefault(s => s.Value != null)?.Value;
                    if (any != null) return any.Value;
                    return Fallback;
                }

                // ---------------- OVERALL MODE -----------------
                if (selectedCpuTempMode == "Overall")
                {
                    var pkg = cpuTemps.FirstOrDefault(s => Contains(s, "Package", "CPU Package", "CPU Die", "Die (average)", "Tctl/Tdie"))
                            ?.Value;
                    if (pkg != null) return pkg.Value;

                    // Averages every valued temperature sensor of the CPU, not only the cores; for
                    // example 50, 60 and 70 give 60.
                    var all = cpuTemps.Where(t => t.Value != null)
                                      .Select(t => t.Value!.Value)
                                      .ToList();
                    if (all.Count > 0) return all.Average();
                    return Fallback;
                }

                // ---------------- HIGHEST CORE MODE -----------------
                if (selectedCpuTempMode == "Highest Core")
                {
                    // Cores come first here, and the package reading is used only when no core
                    // sensor has a value.
                    var cores = cpuTemps.Where(s => Contains(s, "Core") && s.Value != null)
                                        .Select(s => s.Value!.Value)
                                        .ToList();
                    if (cores.Count > 0) return cores.Max();

                    var pkg = cpuTemps.FirstOrDefault(s => Contains(s, "Package", "CPU Package", "CPU Die", "Die (average)", "Tctl/Tdie"))
                                  ?.Value;
                    if (pkg != null) return pkg.Value;

                    return Fallback;
                }
            }

            return Fallback;
        }
        // ---------------------------- GPU PREFERENCE PICKER -------------------------------
        private static (float Temp, string Name) PickGpu(List<GpuSample> all, string mode, string preferred)
        {
            // Returns only a temperature and a name; the caller looks up the load of the chosen
            // name.
            if (all.Count == 0) return (0f, "");

            // Manual mode with no matching name falls through to the automatic choice below.
            if (string.Equals(mode, "Manual", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(preferred))
            {
                // Substring match ignoring case; the first GPU in hardware order whose name
                // contains the text wins.
                var match = all.FirstOrDefault(g => (g.Name ?? "").IndexOf(preferred, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match != null) return (match.Temp ?? 0f, match.Name ?? "");
            }

            // Auto: prefer the GPU with highest load
            var withLoad = all.Where(g => g.Load != null).ToList();
            if (withLoad.Count > 0)
            {
                // OrderByDescending is a stable sort, so equal loads keep hardware order; for
                // example loads 5 and 35 pick the second GPU even if it is cooler.
                var chosen = withLoad.OrderByDescending(g => g.Load!.Value).First();
                return (chosen.Temp ?? 0f, chosen.Name ?? "");
            }

            // Reached only when no GPU has a load; picks the hottest one.
            var withTemp = all.Where(g => g.Temp != null).ToList();
            if (withTemp.Count > 0)
            {
                var chosenT = withTemp.OrderByDescending(g => g.Temp!.Value).First();
                return (chosenT.Temp!.Value, chosenT.Name ?? "");
            }

            // Fallback: first GPU
            var first = all[0];
            // No GPU has any reading, so the first one's name is returned with temperature 0.
            return (0f, first.Name ?? "");
        }

        private static bool Contains(ISensor s, params string[] keys)
        {
            // True when the sensor name contains any key, ignoring case; a null name gives -1 and
            // never matches.
            return keys.Any(k => (s.Name?.IndexOf(k, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0);
        }
        // -------- GPU FALLBACK (used when explicit selection missing) --------
        private static (float Temp, float Load, string Name) GetGpuData(Computer computer)
        {
            // Picks the hottest GPU by its chosen temperature sensor and returns that GPU's load
            // and name; the -1 start lets a reading of 0 win, and the strict > keeps the first GPU
            // on ties.
            float maxTemp = -1;
            float load = 0;
            string sourceName = "";

            foreach (var hw in computer.Hardware)
            {
                if (hw.HardwareType == HardwareType.GpuNvidia ||
                    hw.HardwareType == HardwareType.GpuAmd ||
                    hw.HardwareType == HardwareType.GpuIntel)
                {
                    var temps = EnumerateTempSensors(hw).ToList();
                    var loads = EnumerateLoadSensors(hw).ToList();

                    // -------- GPU TEMPERATURE ---------
                    var tempSensor =
                        temps.FirstOrDefault(s => s.Name?.IndexOf("Hot Spot", StringComparison.OrdinalIgnoreCase) >= 0) ??
                        temps.FirstOrDefault(s => s.Name?.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0) ??
                        temps.FirstOrDefault(s => s.Name?.IndexOf("GPU", StringComparison.OrdinalIgnoreCase) >= 0);
                    float? t = null;
                    if (tempSensor?.Value is float tv && !float.IsNaN(tv)) t = tv;

                    // -------- GPU LOAD ----------
                    var loadSensor =
                        loads.FirstOrDefault(s => s.Name?.IndexOf("GPU Core", StringComparison.OrdinalIgnoreCase) >= 0) ??
                        loads.FirstOrDefault(s => s.Name?.IndexOf("GPU", StringComparison.OrdinalIgnoreCase) >= 0);
                    float? l = null;
                    // A GPU without a usable load sensor contributes 0 if it is the hottest.
                    if (loadSensor?.Value is float lv && !float.IsNaN(lv)) l = lv;

                    // Choose hottest GPU
                    if (t != null && t.Value > maxTemp)
                    {
                        maxTemp = t.Value;
                        load = l ?? 0;
                        sourceName = hw.Name ?? "";
                    }
                }
            }

            // No GPU had a usable temperature, so zeros and "" are returned even if load sensors
            // had values.
            if (maxTemp < 0)
                return (0f, 0f, "");

            return (maxTemp, load, sourceName);
        }
    }
}
