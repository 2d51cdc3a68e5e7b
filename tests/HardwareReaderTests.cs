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
    }
}
