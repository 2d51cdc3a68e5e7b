// A small working replacement of System.Management (WMI), which Mono only declares; built instead of
// the framework's off Windows. It holds only what HardwareReader calls and answers its WQL
// (SELECT ... FROM class [WHERE Property = value]) from Linux, in WMI's units.
using System.Text.RegularExpressions;
using PCGCAgent.Stubs;

namespace System.Management;

/// <summary>
/// Answers WQL from Linux files instead of from the WMI service. Get matches the query with one
/// pattern and builds rows for only four Win32 classes; any other class gives no rows. It keeps
/// rows whose WHERE property equals the value when both are compared as text, ignoring case. A
/// property that a row lacks reads as null in this stub, where WMI throws.
/// </summary>
public class ManagementObject
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementObject(Dictionary<string, object?> properties)
    {
        _properties = properties;
    }

    /// <summary>
    /// A property's value, or null where the machine gives none.
    /// </summary>
    public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
}

/// <summary>
/// The rows of one query; the replacement holds nothing to release.
/// </summary>
public class ManagementObjectCollection : List<ManagementObject>, IDisposable
{
    internal ManagementObjectCollection(IEnumerable<ManagementObject> rows) : base(rows)
    {
    }

    public void Dispose()
    {
    }
}

public class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Wql = new(@"^\s*SELECT\s+.+?\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*(?<value>.+?))?\s*$", RegexOptions.IgnoreCase);
    private static readonly Dictionary<string, string> PciVendors = new()
    {
        ["0x10de"] = "NVIDIA",
        ["0x1002"] = "Advanced Micro Devices, Inc.",
        ["0x8086"] = "Intel Corporation"
    };

    private readonly string _query;

    public ManagementObjectSearcher(string queryString)
    {
        _query = queryString;
    }

    public ManagementObjectCollection Get()
    {
        var match = Wql.Match(_query);
        if (!match.Success)
        {
            throw new ArgumentException("Not a WQL query this replacement reads: " + _query);
        }

        var rows = match.Groups["class"].Value.ToLowerInvariant() switch
        {
            "win32_processor" => new[] { Processor() },
            "win32_videocontroller" => VideoControllers(),
            "win32_operatingsystem" => new[] { OperatingSystem() },
            "win32_logicaldisk" => LogicalDisks(),
            _ => Enumerable.Empty<Dictionary<string, object?>>()
        };
        var property = match.Groups["property"];
        var wanted = match.Groups["value"].Value.Trim('\'', '"');
        return new ManagementObjectCollection(rows.Select(row => new ManagementObject(row))
            .Where(row => !property.Success || string.Equals(Convert.ToString(row[property.Value]), wanted, StringComparison.OrdinalIgnoreCase)));
    }

    public void Dispose()
    {
    }

    private static Dictionary<string, object?> Processor()
    {
        var processors = LinuxFiles.CpuInfo();
        var cores = processors.Where(p => p.ContainsKey("physical id") && p.ContainsKey("core id"))
            .Select(p => p["physical id"] + "/" + p["core id"]).Distinct().Count();
        var maxKhz = LinuxFiles.ReadText("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
        return new Dictionary<string, object?>
        {
            ["Name"] = processors.Select(p => p.TryGetValue("model name", out var name) ? name : null).FirstOrDefault(),
            ["NumberOfCores"] = cores > 0 ? cores : processors.Count,
            ["NumberOfLogicalProcessors"] = processors.Count,
            ["MaxClockSpeed"] = maxKhz == null ? null : long.Parse(maxKhz) / 1000
        };
    }

    private static IEnumerable<Dictionary<string, object?>> VideoControllers()
    {
        const string drm = "/sys/class/drm";
        var cards = Directory.Exists(drm) ? Directory.GetDirectories(drm, "card*") : new string[0];
        foreach (var device in cards.Where(card => Regex.IsMatch(Path.GetFileName(card), @"^card\d+$")).Select(card => Path.Combine(card, "device")))
        {
            var vendorId = LinuxFiles.ReadText(Path.Combine(device, "vendor"));
            if (vendorId == null)
            {
                continue;
            }

            var vendor = PciVendors.TryGetValue(vendorId, out var known) ? known : null;
            var driver = LinuxFiles.ReadText(Path.Combine(device, "uevent"))?.Split('\n').FirstOrDefault(line => line.StartsWith("DRIVER="))?.Substring("DRIVER=".Length);
            var vram = LinuxFiles.ReadText(Path.Combine(device, "mem_info_vram_total"));
            yield return new Dictionary<string, object?>
            {
                ["AdapterCompatibility"] = vendor,
                ["Name"] = ((vendor ?? vendorId) + " " + driver).Trim(),
                ["AdapterRAM"] = vram == null ? null : long.Parse(vram)
            };
        }
    }

    private static Dictionary<string, object?> OperatingSystem()
    {
        var memory = File.ReadLines("/proc/meminfo").Select(line => line.Split(new[] { ':' }, 2))
            .ToDictionary(parts => parts[0], parts => (object?)long.Parse(parts[1].Trim().Split(' ')[0]));
        var release = (LinuxFiles.ReadText("/etc/os-release") ?? "").Split('\n').Select(line => line.Split(new[] { '=' }, 2)).Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => parts[1].Trim('"'));
        return new Dictionary<string, object?>
        {
            ["TotalVisibleMemorySize"] = memory["MemTotal"],
            ["FreePhysicalMemory"] = memory["MemAvailable"],
            ["Caption"] = release.TryGetValue("PRETTY_NAME", out var caption) ? caption : null,
            ["Version"] = release.TryGetValue("VERSION_ID", out var version) ? version : null,
            ["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
            ["BuildNumber"] = LinuxFiles.ReadText("/proc/sys/kernel/osrelease")
        };
    }

    private static IEnumerable<Dictionary<string, object?>> LogicalDisks()
    {
        return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady).Select(drive => new Dictionary<string, object?>
        {
            ["Name"] = drive.Name,
            ["FileSystem"] = drive.DriveFormat,
            ["Size"] = drive.TotalSize,
            ["FreeSpace"] = drive.TotalFreeSpace,
            ["DriveType"] = 3
        });
    }
}
