/*
 * Checks HardwareReader against this Linux machine's own files, and pins the private score
 * estimates by calling them through reflection.
 */
using System.Reflection;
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
        // A null load becomes -1, which falls outside the range, so a missing load reading fails
        // the test.
        Assert.InRange(snapshot.Cpu.LoadPercent ?? -1, 0, 100);
        Assert.InRange(snapshot.Cpu.Score, 18, 100);
        Assert.Equal(Environment.ProcessorCount, snapshot.Cpu.LogicalProcessors);

        // Takes a line such as "MemTotal: 16318480 kB", reverses its space-split parts and skips
        // the unit to get the number. 16318480 / 1024 / 1024 ≈ 15.56, so TotalGB must be 15.6.
        var memTotalKb = double.Parse(File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:")).Split(' ').Reverse().Skip(1).First());
        Assert.Equal(Math.Round(memTotalKb / 1024 / 1024, 1), snapshot.Memory.TotalGB);
        Assert.Equal(File.ReadLines("/etc/os-release").First(line => line.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"'), snapshot.Os.Caption);
        Assert.Contains(snapshot.Disks, disk => disk.Name == "/" && disk.TotalGB > 0);
    }

    [Fact]
    public void ScoresFollowTheirRulesInOrder()
    {
        // Finds the private static method by its name; a rename or a change of signature makes
        // this throw.
        int Score(string method, object argument) => (int)typeof(HardwareReader).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new[] { argument })!;

        // The XTX name also contains "RX 7900 XT", so these two lines pin that the longer name
        // keeps its own higher score.
        Assert.Equal(100, Score("EstimateGpuScore", "AMD Radeon RX 7900 XTX"));
        Assert.Equal(88, Score("EstimateGpuScore", "AMD Radeon RX 7900 XT"));
        Assert.Equal(18, Score("EstimateGpuScore", "AMD Radeon Vega 8"));
        Assert.Equal(48, Score("EstimateGpuScore", "NVIDIA Quadro"));
        Assert.Equal(35, Score("EstimateGpuScore", "Matrox G200"));

        Assert.Equal(76, Score("EstimateCpuScore", new CpuInfo { Cores = 4, LogicalProcessors = 8, ClockMHz = 3600 }));
        Assert.Equal(27, Score("EstimateCpuScore", new CpuInfo { Cores = 2 }));
        Assert.Equal(18, Score("EstimateCpuScore", new CpuInfo()));
        Assert.Equal(100, Score("EstimateCpuScore", new CpuInfo { LogicalProcessors = 64, ClockMHz = 3000 }));
    }
}
