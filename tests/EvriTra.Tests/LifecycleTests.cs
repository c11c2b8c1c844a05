using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EvriTra;
using Xunit;

public class LifecycleTests
{
    [Fact]
    public void CpuIsBusyShareBetweenTwoReadings()
    {
        Assert.Equal(75, Hardware.Cpu(new long[] { 100, 200, 100 }, new long[] { 150, 300, 300 }));
    }
}
