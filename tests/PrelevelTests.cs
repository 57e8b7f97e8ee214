using System;
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using Xunit;

public class PrelevelTests
{
    /// <summary>
    /// The model's DAC for an IQ frequency: the run zeroes the external detector at 2000 MHz
    /// (0.3 * (p - 0.3) + 0.002 = 0 gives p0), so the modulator's drop there, 1.2 * (1 - 2000/12000) * p0 = p0,
    /// scales the reference table; at f the DAC fraction p gives the drop p0 * ref(f) / ref(2000).
    /// </summary>
    static double ModelDac(double f, double reference)
    {
        double p0 = 0.3 - 0.002 / 0.3;
        return 65535 * p0 * reference / 0.62637877 / (1.2 * (1 - f / 12000));
    }

    [Fact]
    public void PassingRunPutsTheModulatorDetectorAtItsTargets()
    {
        using (var executive = TestBench.Start())
        {
            Assert.Equal(PrimaryOutcome.Pass, executive.Run(101, null));

            // IQ index 10, 500, 1000, 2000, 3000, 4000, 5000, 6000 MHz; the reference table's values at these.
            List<double> dac = executive.Bench.Unit.CalArrays["IQPrelevelRefArrayName"];
            Assert.Equal(8, dac.Count);
            var checks = new[] { Tuple.Create(1, 500.0, 0.50280449), Tuple.Create(2, 1000.0, 0.595198868),
                Tuple.Create(3, 2000.0, 0.62637877), Tuple.Create(5, 4000.0, 0.541815238), Tuple.Create(7, 6000.0, 0.40374356) };
            foreach (var check in checks)
            {
                double expected = ModelDac(check.Item2, check.Item3);
                // Within the iterations' tolerances (1 mV on each detector), about 1 %.
                Assert.InRange(dac[check.Item1], expected * 0.99, expected * 1.01);
            }
        }
    }

    [Fact]
    public void SkippedPointsTakeMeasuredValues()
    {
        using (var executive = TestBench.Start())
        {
            executive.Bench.Unit.CalArrays["IQFrequencyIndexArrayName"] = new List<double> { 300, 1000, 2000, 2000 };

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(101, null));

            // 300 MHz takes the value at 1800 MHz, between the 1000 and 2000 MHz points.
            List<double> dac = executive.Bench.Unit.CalArrays["IQPrelevelRefArrayName"];
            Assert.True(dac[1] > 0 && dac[2] > dac[1]);
            Assert.Equal(dac[1] + 0.8 * (dac[2] - dac[1]), dac[0], 6);
            // The repeated 2000 MHz takes the value just measured there.
            Assert.Equal(dac[2], dac[3]);
        }
    }
}
