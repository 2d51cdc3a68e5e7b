/*
 * Builds a point-in-time picture of the machine from WMI queries, the display-adapter registry key
 * and LibreHardwareMonitor sensors. Read calls one reader per area. The CPU and GPU readers take
 * fixed facts from WMI first, then add live temperature, load and clock readings from the shared
 * Computer, whose hardware is refreshed with Update before its sensors are read. Every reader
 * catches its own failures and returns defaults, so a missing source leaves empty, zero or null
 * fields instead of throwing. Scores still at zero are then filled in by heuristics based on core
 * count or name.
 */
using LibreHardwareMonitor.Hardware;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace PCGCAgent;

internal sealed class HardwareReader : IDisposable
{
    /// <summary>
    /// Opened in the constructor and shared by every sensor lookup; it is closed only in Dispose.
    /// </summary>
    private readonly Computer _computer;

    public HardwareReader()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMotherboardEnabled = true,
            IsMemoryEnabled = true,
            IsStorageEnabled = true
        };
        _computer.Open();
    }

    /// <summary>
    /// Each call builds a new snapshot, so every reader queries its sources again. ReadCpu never
    /// sets Score, so the CPU score always comes from the estimate here. GPUs matched to a sensor
    /// source were already scored in ReadGpus, so the loop below only scores entries still at zero.
    /// </summary>
    public HardwareSnapshot Read()
    {
        var snapshot = new HardwareSnapshot
        {
            CapturedAt = DateTimeOffset.UtcNow,
            Cpu = ReadCpu(),
            Gpus = ReadGpus(),
            Memory = ReadMemory(),
            Os = ReadOs(),
            Disks = ReadDisks(),
            ProcessCount = ReadProcessCount()
        };

        if (snapshot.Cpu.Score <= 0)
        {
            snapshot.Cpu.Score = EstimateCpuScore(snapshot.Cpu);
        }

        foreach (var gpu in snapshot.Gpus)
        {
            if (gpu.Score <= 0)
            {
                gpu.Score = EstimateGpuScore(gpu.Name);
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Name, core counts and rated clock come from the first WMI processor row only. A failed query
    /// keeps the defaults: zero counts, a null clock and the "No especificado" name. Each
    /// sensor-side CPU then overwrites temperature and load, so with several CPUs the last one's
    /// readings are kept.
    /// </summary>
    private CpuInfo ReadCpu()
    {
        var cpu = new CpuInfo();

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed FROM Win32_Processor");
            using var rows = searcher.Get();
            foreach (ManagementObject row in rows)
            {
                cpu.Name = Convert.ToString(row["Name"])?.Trim() ?? cpu.Name;
                cpu.Cores = ToInt(row["NumberOfCores"]);
                cpu.LogicalProcessors = ToInt(row["NumberOfLogicalProcessors"]);
                cpu.ClockMHz = ToDouble(row["MaxClockSpeed"]);
                break;
            }
        }
        catch
        {
        }

        foreach (var hardware in _computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu))
        {
            UpdateHardware(hardware);
            // The sensor name is used only when WMI gave nothing usable, so the WMI name wins when
            // both exist.
            if (string.IsNullOrWhiteSpace(cpu.Name) || cpu.Name == "No especificado")
            {
                cpu.Name = hardware.Name;
            }

            // Names are tried from most to least specific, ending with any temperature sensor.
            // Within each name, the first match in SensorsOf order is taken.
            cpu.TemperatureC = FirstSensorValue(hardware, SensorType.Temperature, "Package")
                ?? FirstSensorValue(hardware, SensorType.Temperature, "Tctl")
                ?? FirstSensorValue(hardware, SensorType.Temperature, "Tdie")
                ?? FirstSensorValue(hardware, SensorType.Temperature, "Core")
                ?? FirstSensorValue(hardware, SensorType.Temperature, null);

            cpu.LoadPercent = FirstSensorValue(hardware, SensorType.Load, "CPU Total")
                ?? FirstSensorValue(hardware, SensorType.Load, null);

            // A live core clock replaces the WMI rated maximum. If no core clock reads above zero,
            // the WMI figure stays.
            cpu.ClockMHz = FirstSensorValue(hardware, SensorType.Clock, "Core") ?? cpu.ClockMHz;
        }

        // Runs only when the CPU's own sensors gave no temperature. It searches every hardware
        // node, for example a motherboard chip with a sensor named with "CPU".
        cpu.TemperatureC ??= FirstGlobalSensorValue(SensorType.Temperature, "CPU")
            ?? FirstGlobalSensorValue(SensorType.Temperature, "Tctl")
            ?? FirstGlobalSensorValue(SensorType.Temperature, "Tdie")
            ?? FirstGlobalSensorValue(SensorType.Temperature, "Package");
        return cpu;
    }

    /// <summary>
    /// Lists adapters from WMI, skipping rows without a name. It then attaches live readings from
    /// each sensor-side GPU whose name matches by case-insensitive substring in either direction. A
    /// sensor GPU with no match is appended with an empty vendor and null VRAM. Every matched or
    /// appended entry is scored here.
    /// </summary>
    private List<GpuInfo> ReadGpus()
    {
        var gpus = new List<GpuInfo>();

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name,AdapterRAM,AdapterCompatibility FROM Win32_VideoController");
            using var rows = searcher.Get();
            foreach (ManagementObject row in rows)
            {
                var name = Convert.ToString(row["Name"])?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                gpus.Add(new GpuInfo
                {
                    Name = name,
                    Vendor = Convert.ToString(row["AdapterCompatibility"]) ?? "",
                    VramGB = BytesToGB(ReadAdapterMemory(name) ?? row["AdapterRAM"])
                });
            }
        }
        catch
        {
        }

        foreach (var hardware in _computer.Hardware.Where(h => h.HardwareType == HardwareType.GpuNvidia || h.HardwareType == HardwareType.GpuAmd || h.HardwareType == HardwareType.GpuIntel))
        {
            UpdateHardware(hardware);
            // A shorter name contained in a longer one matches, for example "geforce rtx 3060"
            // inside "nvidia geforce rtx 3060". The first list entry that fits is taken, so two
            // identical WMI names both map to the first entry.
            var gpu = gpus.FirstOrDefault(g => Normalize(g.Name).Contains(Normalize(hardware.Name)) || Normalize(hardware.Name).Contains(Normalize(g.Name)));
            if (gpu == null)
            {
                gpu = new GpuInfo { Name = hardware.Name };
                gpus.Add(gpu);
            }

            gpu.TemperatureC = FirstSensorValue(hardware, SensorType.Temperature, "Core") ?? FirstSensorValue(hardware, SensorType.Temperature, null);
            gpu.LoadPercent = FirstSensorValue(hardware, SensorType.Load, "Core") ?? FirstSensorValue(hardware, SensorType.Load, null);
            gpu.ClockMHz = FirstSensorValue(hardware, SensorType.Clock, "Core") ?? gpu.ClockMHz;
            gpu.Score = EstimateGpuScore(gpu.Name);
        }

        return gpus;
    }

    /// <summary>
    /// Win32_OperatingSystem reports both values in kilobytes, so dividing by 1024 twice gives GB;
    /// for example, 16,650,000 KB becomes 15.9. Used is worked out from the already rounded values
    /// and floored at zero, so a total that fails to parse gives 0 instead of a negative number.
    /// </summary>
    private static MemoryInfo ReadMemory()
    {
        var info = new MemoryInfo();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem");
            using var rows = searcher.Get();
            foreach (ManagementObject row in rows)
            {
                var total = ToDouble(row["TotalVisibleMemorySize"]) ?? 0;
                var free = ToDouble(row["FreePhysicalMemory"]) ?? 0;
                info.TotalGB = Math.Round(total / 1024 / 1024, 1);
                info.FreeGB = Math.Round(free / 1024 / 1024, 1);
                info.UsedGB = Math.Round(Math.Max(0, info.TotalGB - info.FreeGB), 1);
                break;
            }
        }
        catch
        {
        }

        return info;
    }

    private static OsInfo ReadOs()
    {
        var info = new OsInfo();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption,Version,OSArchitecture,BuildNumber FROM Win32_OperatingSystem");
            using var rows = searcher.Get();
            foreach (ManagementObject row in rows)
            {
                info.Caption = Convert.ToString(row["Caption"])?.Trim() ?? info.Caption;
                info.Version = Convert.ToString(row["Version"]) ?? "";
                info.Architecture = Convert.ToString(row["OSArchitecture"]) ?? "";
                info.BuildNumber = Convert.ToString(row["BuildNumber"]) ?? "";
                break;
            }
        }
        catch
        {
        }

        return info;
    }

    /// <summary>
    /// Only DriveType 3 (local fixed disks) is queried. When the partition mapping returned any
    /// drive letters, logical disks outside that set are skipped. When it returned none, every
    /// fixed disk is kept. Sizes are bytes divided by 1024 three times.
    /// </summary>
    private static List<DiskInfo> ReadDisks()
    {
        var disks = new List<DiskInfo>();
        try
        {
            var physicalVolumes = ReadPhysicalVolumeNames();
            using var searcher = new ManagementObjectSearcher("SELECT Name,FileSystem,Size,FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3");
            using var rows = searcher.Get();
            foreach (ManagementObject row in rows)
            {
                var name = Convert.ToString(row["Name"]) ?? "";
                if (physicalVolumes.Count > 0 && !physicalVolumes.Contains(name))
                {
                    continue;
                }

                disks.Add(new DiskInfo
                {
                    Name = name,
                    FileSystem = Convert.ToString(row["FileSystem"]) ?? "",
                    TotalGB = Math.Round((ToDouble(row["Size"]) ?? 0) / 1024 / 1024 / 1024, 1),
                    FreeGB = Math.Round((ToDouble(row["FreeSpace"]) ?? 0) / 1024 / 1024 / 1024, 1)
                });
            }
        }
        catch
        {
        }

        return disks;
    }

    /// <summary>
    /// AdapterRAM is a 32-bit field that tops out near 4 GB, so the 64-bit size that the display
    /// driver records under its class key, found by the adapter's name, is taken where there is one.
    /// </summary>
    private static object? ReadAdapterMemory(string? name)
    {
        try
        {
            using var adapters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // A missing class key gives an empty array, so the loop is skipped and null is
            // returned.
            foreach (var key in adapters?.GetSubKeyNames() ?? new string[0])
            {
                using var adapter = adapters!.OpenSubKey(key);
                // The driver description must equal the WMI adapter name, ignoring case. The first
                // matching subkey's value is returned unparsed, and BytesToGB parses it later.
                if (string.Equals(Convert.ToString(adapter?.GetValue("DriverDesc")), name, StringComparison.OrdinalIgnoreCase))
                {
                    return adapter!.GetValue("HardwareInformation.qwMemorySize");
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Each Dependent value is a WMI object path naming a logical disk. The pattern extracts the
    /// drive letter and colon, such as C:, for comparison with Win32_LogicalDisk names. The set
    /// ignores case and holds each letter once.
    /// </summary>
    private static HashSet<string> ReadPhysicalVolumeNames()
    {
        var volumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Dependent FROM Win32_LogicalDiskToPartition");
            using var rows = searcher.Get();
            foreach (ManagementObject row in rows)
            {
                var dependent = Convert.ToString(row["Dependent"]) ?? "";
                var match = Regex.Match(dependent, "DeviceID=\\\"(?<drive>[A-Z]:)\\\"", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    volumes.Add(match.Groups["drive"].Value);
                }
            }
        }
        catch
        {
        }

        return volumes;
    }

    private static int ReadProcessCount()
    {
        try
        {
            // Counts the processes visible at the moment of the call; any failure reports zero.
            return System.Diagnostics.Process.GetProcesses().Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Updates the node and then each nested sub-hardware depth-first, so sensors on child chips
    /// hold fresh values before they are read.
    /// </summary>
    private static void UpdateHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (var subHardware in hardware.SubHardware)
        {
            UpdateHardware(subHardware);
        }
    }

    /// <summary>
    /// Yields every hardware node depth-first, each parent before its nested sub-hardware. This
    /// order is the search order of FirstGlobalSensorValue.
    /// </summary>
    private IEnumerable<IHardware> AllHardware()
    {
        foreach (var hardware in _computer.Hardware)
        {
            yield return hardware;
            foreach (var subHardware in AllSubHardware(hardware))
            {
                yield return subHardware;
            }
        }
    }

    private static IEnumerable<IHardware> AllSubHardware(IHardware hardware)
    {
        foreach (var subHardware in hardware.SubHardware)
        {
            yield return subHardware;
            foreach (var nested in AllSubHardware(subHardware))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Returns the first usable reading of the given type whose sensor name contains the text,
    /// visiting nodes in AllHardware order. FirstSensorValue also descends into sub-hardware, so a
    /// parent can answer with a child's sensor before the child is visited on its own.
    /// </summary>
    private double? FirstGlobalSensorValue(SensorType type, string nameContains)
    {
        foreach (var hardware in AllHardware())
        {
            UpdateHardware(hardware);
            var value = FirstSensorValue(hardware, type, nameContains);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields the node's own sensors before those of its sub-hardware, recursively, so a parent's
    /// sensor comes first when both match.
    /// </summary>
    private static IEnumerable<ISensor> SensorsOf(IHardware hardware)
    {
        foreach (var sensor in hardware.Sensors)
        {
            yield return sensor;
        }

        foreach (var subHardware in hardware.SubHardware)
        {
            foreach (var sensor in SensorsOf(subHardware))
            {
                yield return sensor;
            }
        }
    }

    /// <summary>
    /// Skips sensors that are of another type, have no value, have a name without the text, or hold
    /// NaN or infinity. Name matching ignores case, and null or blank text accepts any name.
    /// Temperatures and clocks at or below zero are skipped, but a load of 0 is kept. The first
    /// remaining value is rounded to one decimal.
    /// </summary>
    private static double? FirstSensorValue(IHardware hardware, SensorType type, string? nameContains)
    {
        foreach (var sensor in SensorsOf(hardware))
        {
            if (sensor.SensorType != type || sensor.Value == null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(nameContains) && sensor.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            var value = sensor.Value.Value;
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                continue;
            }

            if ((type == SensorType.Temperature || type == SensorType.Clock) && value <= 0)
            {
                continue;
            }

            return Math.Round(value, 1);
        }

        return null;
    }

    /// <summary>
    /// Uses logical processors when known, otherwise physical cores, and assumes 2500 MHz when
    /// there is no clock. For 8 logical processors at 3600 MHz: 8*7 + 3600/180 = 56 + 20 = 76. With
    /// 16 at 4000 MHz: 112 + 22 = 134, clamped to 100. Zero cores and no clock give 13, raised to
    /// 18.
    /// </summary>
    private static int EstimateCpuScore(CpuInfo cpu)
    {
        var cores = cpu.LogicalProcessors > 0 ? cpu.LogicalProcessors : cpu.Cores;
        var score = cores * 7 + (int)((cpu.ClockMHz ?? 2500) / 180);
        return Clamp(score, 18, 100);
    }

    /// <summary>
    /// Tiers are checked from highest to lowest and the first hit returns, so order matters. "amd
    /// radeon rx 7900 xt" misses "7900 xtx" and scores 88. "nvidia geforce rtx 3060" scores 76
    /// before the brand-only checks are reached. A name matching nothing scores 35.
    /// </summary>
    private static int EstimateGpuScore(string name)
    {
        var value = Normalize(name);
        if (ContainsAny(value, "4090", "7900 xtx")) return 100;
        if (ContainsAny(value, "4080", "4070", "3090", "3080", "7900", "7800")) return 88;
        if (ContainsAny(value, "4060", "3070", "3060", "2080", "2070", "6800", "6700")) return 76;
        if (ContainsAny(value, "3050", "2060", "1660", "1080", "1070", "6600", "580")) return 60;
        if (ContainsAny(value, "1060", "1050", "970", "960", "770", "760")) return 42;
        if (ContainsAny(value, "intel", "uhd", "iris", "vega", "integrated")) return 18;
        if (ContainsAny(value, "nvidia", "geforce")) return 48;
        if (ContainsAny(value, "amd", "radeon")) return 44;
        return 35;
    }

    /// <summary>
    /// Ordinal, case-sensitive substring test, so callers pass lowercased text and lowercase
    /// needles.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        return needles.Any(value.Contains);
    }

    /// <summary>
    /// Maps null to empty and lowercases with the invariant culture, so the matching code never
    /// receives null.
    /// </summary>
    private static string Normalize(string? value)
    {
        return (value ?? "").ToLowerInvariant();
    }

    private static int Clamp(int value, int min, int max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Null or non-numeric input gives 0, which the CPU estimate treats as an unknown count.
    /// </summary>
    private static int ToInt(object? value)
    {
        return int.TryParse(Convert.ToString(value), out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Gives null instead of 0 when parsing fails, so callers can tell a missing value apart or
    /// supply their own default with ??.
    /// </summary>
    private static double? ToDouble(object? value)
    {
        return double.TryParse(Convert.ToString(value), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// For example, 8,589,934,592 bytes becomes 8.0. Input that does not parse stays null.
    /// </summary>
    private static double? BytesToGB(object? value)
    {
        var parsed = ToDouble(value);
        return parsed == null ? null : Math.Round(parsed.Value / 1024 / 1024 / 1024, 1);
    }

    /// <summary>
    /// Closes the Computer opened in the constructor.
    /// </summary>
    public void Dispose()
    {
        _computer.Close();
    }
}
