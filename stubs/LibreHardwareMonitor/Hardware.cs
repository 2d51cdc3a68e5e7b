// A small working replacement of LibreHardwareMonitor.Hardware (NuGet LibreHardwareMonitorLib), which
// is not served here; built instead of it off Windows. It holds only what HardwareReader calls and
// reads Linux's /proc and /sys on Open and on each Update. What the machine lacks is left out.
using PCGCAgent.Stubs;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Reads Linux's hwmon, cpufreq and /proc files in place of the library's hardware drivers, and
/// these enums carry only a few of the library's hardware and sensor types. Open builds one CPU
/// entry from /proc/cpuinfo, core frequencies and the CPU temperature chips, then one entry per
/// other hwmon chip that is enabled. Each entry's Update reruns its closure to read fresh sensors.
/// </summary>
public enum HardwareType { Motherboard, Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Clock, Temperature, Load }

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public class Computer
{
    private const string HwmonRoot = "/sys/class/hwmon";
    private static readonly string[] CpuChips = { "coretemp", "k10temp" };
    private static readonly Dictionary<string, HardwareType> GpuChips = new()
    {
        ["amdgpu"] = HardwareType.GpuAmd,
        ["nouveau"] = HardwareType.GpuNvidia,
        ["i915"] = HardwareType.GpuIntel
    };

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    /// <summary>
    /// The memory and storage switches are ignored in this stub, while the library adds memory and
    /// drive hardware when they are set.
    /// </summary>
    public bool IsStorageEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        var chips = (Directory.Exists(HwmonRoot) ? Directory.GetDirectories(HwmonRoot) : new string[0])
            .ToDictionary(chip => chip, chip => LinuxFiles.ReadText(Path.Combine(chip, "name")) ?? "");
        if (IsCpuEnabled)
        {
            var cpuChips = chips.Where(chip => CpuChips.Contains(chip.Value)).Select(chip => chip.Key).ToArray();
            var load = new CpuLoad();
            var cpuInfo = LinuxFiles.CpuInfo().FirstOrDefault();
            Hardware.Add(new LinuxHardware(HardwareType.Cpu, cpuInfo != null && cpuInfo.TryGetValue("model name", out var modelName) ? modelName : "",
                () => new[] { load.Read() }.Concat(CoreClocks()).Concat(cpuChips.SelectMany(Temperatures))));
        }

        foreach (var (chip, name) in chips.Select(chip => (chip.Key, chip.Value)))
        {
            var isGpu = GpuChips.TryGetValue(name, out var gpuType);
            if (isGpu ? IsGpuEnabled : IsMotherboardEnabled && !CpuChips.Contains(name))
            {
                Hardware.Add(new LinuxHardware(isGpu ? gpuType : HardwareType.Motherboard, name, () => Temperatures(chip)));
            }
        }
    }

    public void Close()
    {
        Hardware.Clear();
    }

    private static IEnumerable<ISensor> CoreClocks()
    {
        foreach (var dir in Directory.GetDirectories("/sys/devices/system/cpu", "cpu*").Where(dir => Path.GetFileName(dir).Skip(3).All(char.IsDigit)))
        {
            var khz = LinuxFiles.ReadText(Path.Combine(dir, "cpufreq", "scaling_cur_freq"));
            if (khz != null)
            {
                yield return new Sensor(SensorType.Clock, "Core #" + Path.GetFileName(dir).Substring(3), float.Parse(khz) / 1000);
            }
        }
    }

    // tempN_input is in millidegrees; tempN_label names the sensor where the chip gives one.
    private static IEnumerable<ISensor> Temperatures(string chip)
    {
        foreach (var input in Directory.GetFiles(chip, "temp*_input"))
        {
            var prefix = input.Substring(0, input.Length - "_input".Length);
            var value = LinuxFiles.ReadText(input);
            if (value != null && float.TryParse(value, out var milli))
            {
                yield return new Sensor(SensorType.Temperature, LinuxFiles.ReadText(prefix + "_label") ?? Path.GetFileName(prefix), milli / 1000);
            }
        }
    }

    /// <summary>
    /// "CPU Total" from the first line of /proc/stat: the share of non-idle time since the last read.
    /// </summary>
    private sealed class CpuLoad
    {
        private long _idle;
        private long _total;

        public ISensor Read()
        {
            // user nice system idle iowait irq softirq steal; guest time is already in user.
            var fields = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(long.Parse).ToArray();
            long idle = fields[3] + fields[4], total = fields.Sum();
            float? load = total > _total ? 100f * (total - _total - (idle - _idle)) / (total - _total) : null;
            _idle = idle;
            _total = total;
            return new Sensor(SensorType.Load, "CPU Total", load);
        }
    }

    private sealed class LinuxHardware : IHardware
    {
        private readonly Func<IEnumerable<ISensor>> _readSensors;

        public LinuxHardware(HardwareType type, string name, Func<IEnumerable<ISensor>> readSensors)
        {
            HardwareType = type;
            Name = name;
            _readSensors = readSensors;
        }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        public IHardware[] SubHardware { get; } = new IHardware[0];
        public ISensor[] Sensors { get; private set; } = new ISensor[0];

        public void Update()
        {
            Sensors = _readSensors().ToArray();
        }
    }

    private sealed class Sensor : ISensor
    {
        public Sensor(SensorType type, string name, float? value)
        {
            SensorType = type;
            Name = name;
            Value = value;
        }

        public SensorType SensorType { get; }
        public string Name { get; }
        public float? Value { get; }
    }
}
