using Xunit;

namespace PCGCAgent.Tests;

public class HardwareReaderTests
{
    [Fact]
    public void ReadsThisMachine()
    {
        using var reader = new HardwareReader();
        var snapshot = reader.Read();

        Assert.True(snapshot.ProcessCount > 0);
        Assert.InRange(snapshot.Cpu.LoadPercent ?? -1, 0, 100);
        Assert.InRange(snapshot.Cpu.Score, 18, 100);
        Assert.Equal(Environment.ProcessorCount, snapshot.Cpu.LogicalProcessors);

        var memTotalKb = double.Parse(File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:")).Split(' ').Reverse().Skip(1).First());
        Assert.Equal(Math.Round(memTotalKb / 1024 / 1024, 1), snapshot.Memory.TotalGB);
        Assert.Equal(File.ReadLines("/etc/os-release").First(line => line.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"'), snapshot.Os.Caption);
        Assert.Contains(snapshot.Disks, disk => disk.Name == "/" && disk.TotalGB > 0);
    }
}
