using System;
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using Xunit;

public class KVCalTests
{
    static readonly double[] mLookUp = { 0.147, 0.191, 0.238, 0.282, 0.325, 0.369, 0.416, 0.46,
                                         0.504, 0.548, 0.595, 0.638, 0.682, 0.727, 0.772, 0.817 };

    /// <summary>
    /// The model's tune voltage, 0.5 + f/600 + (f/6000)^2.
    /// </summary>
    static double Vtune(double f)
    {
        return 0.5 + f / 600 + Math.Pow(f / 6000, 2);
    }

    /// <summary>
    /// The setting for the model's MHz/V over 10 MHz (below the point at 6000 MHz), divided by N = f/50:
    /// the nearest lookup entry to 0.83 / (MHz/V/N), XOR 5.
    /// </summary>
    static double ExpectedSetting(double f)
    {
        double low = f < 6000 ? f : f - 10;
        double mhzPerV = 10 / (Vtune(low + 10) - Vtune(low));
        Assert.InRange(mhzPerV, 500, 600);
        double nStar = 0.83 / (mhzPerV / (f / 50));
        int step = 0;
        for (int i = 1; i < mLookUp.Length; i++)
        {
            if (Math.Abs(mLookUp[i] - nStar) <= Math.Abs(mLookUp[step] - nStar))
                step = i;
        }
        return step ^ 5;
    }

    [Fact]
    public void PassingRunWritesTheLoopGainPerVcoPoint()
    {
        using (var executive = TestBench.Start())
        {
            Assert.Equal(PrimaryOutcome.Pass, executive.Run(104, null));

            List<double> vcoIndex_kHz = executive.Bench.Unit.CalArrays["VCOIndexArrayName"];
            List<double> kv = executive.Bench.Unit.CalArrays["KVArrayName"];
            Assert.Equal(vcoIndex_kHz.Count, kv.Count);
            for (int i = 0; i < kv.Count; i++)
                Assert.Equal(ExpectedSetting(vcoIndex_kHz[i] / 1000), kv[i]);
        }
    }

    [Fact]
    public void RepeatedPointTakesThePreviousPointsSetting()
    {
        using (var executive = TestBench.Start())
        {
            executive.Bench.Unit.CalArrays["VCOIndexArrayName"] = new List<double> { 1000000, 6000000, 6000000 };

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(104, null));

            double setting = ExpectedSetting(6000);
            Assert.NotEqual(ExpectedSetting(1000), setting);
            Assert.Equal(new List<double> { ExpectedSetting(1000), setting, setting }, executive.Bench.Unit.CalArrays["KVArrayName"]);
        }
    }

    [Fact]
    public void PointAboveTheUnitsRangeFailsButTheArrayIsWritten()
    {
        using (var executive = TestBench.Start())
        {
            // 7000 MHz is clamped to 6000 for both readings: no tune change, infinite MHz/V.
            executive.Bench.Unit.CalArrays["VCOIndexArrayName"] = new List<double> { 1000000, 7000000 };

            Assert.Equal(PrimaryOutcome.Fail, executive.Run(104, null));

            // An infinite MHz/V gives nStar 0, the first entry: 0 XOR 5.
            Assert.Equal(new List<double> { ExpectedSetting(1000), 5 }, executive.Bench.Unit.CalArrays["KVArrayName"]);
        }
    }
}
