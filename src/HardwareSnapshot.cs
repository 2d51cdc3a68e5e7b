/*
 * Plain data classes forming the snapshot that HardwareReader fills and LocalAgentServer writes as
 * JSON. Nullable readings stay null when no source gave a value. A Score of zero means not yet
 * scored, and Read then estimates one.
 */
namespace PCGCAgent;

internal sealed class HardwareSnapshot
{
    /// <summary>
    /// Defaults to construction time; HardwareReader.Read sets it again explicitly.
    /// </summary>
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.UtcNow;
    public string AgentVersion { get; set; } = AgentConfig.Version;
    public CpuInfo Cpu { get; set; } = new();
    public List<GpuInfo> Gpus { get; set; } = new();
    public MemoryInfo Memory { get; set; } = new();
    public OsInfo Os { get; set; } = new();
    public List<DiskInfo> Disks { get; set; } = new();
    public int ProcessCount { get; set; }
}

internal sealed class CpuInfo
{
    /// <summary>
    /// ReadCpu compares the name with this default to decide whether a sensor-side name may replace
    /// it.
    /// </summary>
    public string Name { get; set; } = "No especificado";
    public int Cores { get; set; }
    public int LogicalProcessors { get; set; }
    public double? TemperatureC { get; set; }
    public double? ClockMHz { get; set; }
    public double? LoadPercent { get; set; }
    public int Score { get; set; }
}

internal sealed class GpuInfo
{
    public string Name { get; set; } = "No especificado";
    public string Vendor { get; set; } = "";
    public double? TemperatureC { get; set; }
    public double? ClockMHz { get; set; }
    public double? LoadPercent { get; set; }
    public double? VramGB { get; set; }
    public int Score { get; set; }
}

internal sealed class MemoryInfo
{
    /// <summary>
    /// GB rounded to one decimal; all three stay zero when the WMI query fails.
    /// </summary>
    public double TotalGB { get; set; }
    public double FreeGB { get; set; }
    public double UsedGB { get; set; }
}

internal sealed class OsInfo
{
    public string Caption { get; set; } = "Windows";
    public string Version { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string BuildNumber { get; set; } = "";
}

internal sealed class DiskInfo
{
    public string Name { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public double TotalGB { get; set; }
    public double FreeGB { get; set; }
}
