using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Simulation;
using Xunit;

public class CalIQTests
{
    static readonly string[] mArrays = { "IQQuadratureArrayName", "IQGainImbalanceArrayName", "IOffsetArrayName", "QOffsetArrayName" };

    [Fact]
    public void VsFrequencyWritesTheIdealSettingsAtEveryIqFrequency()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            Assert.Equal(PrimaryOutcome.Pass, executive.Run(118, null));

            List<double> freqs = unit.CalArray("IQFrequencyIndexArrayName");
            for (int i = 0; i < freqs.Count; i++)
            {
                double f = freqs[i];
                // The loop ends when each delta is within its tolerance * the frequency's multiplier * 1.5.
                double scale = (f <= 3000 ? 1 : f < 4500 ? 1.5 : 2) * 1.5;
                AssertNearIdeal(f, unit.CalArray(mArrays[0])[i], unit.CalArray(mArrays[1])[i],
                    unit.CalArray(mArrays[2])[i], unit.CalArray(mArrays[3])[i], scale);
            }
        }
    }

    [Fact]
    public void DcModeAdjustsTheUnitOnceAndWritesNoArray()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // DC mode works at the frequency the unit is tuned to; vars[0] only picks the ref DAC.
            unit.Frequency_MHz = 2000;
            List<List<double>> before = IqArrays(unit);

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(118, new object[] { "2000", "2000", "1", "0.7" }));

            // Tolerances are 2.5 times tighter than vs frequency.
            AssertNearIdeal(2000, unit.ReadLatch("IQQuadDacName"), unit.ReadLatch("IQFeldsparGainRatio"),
                unit.ReadLatch("IOffsetDacName"), unit.ReadLatch("QOffsetDacName"), 1.5 / 2.5);
            Assert.Equal(before, IqArrays(unit));
        }
    }

    [Fact]
    public void StoredGainOutsideItsLimitsIsWrittenBackAsZero()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            unit.CalArray("IQGainImbalanceArrayName")[7] = 0.2;
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            PrimaryOutcome outcome;
            try
            {
                // Up to 1000 MHz, so index 7 (6000 MHz) keeps what the correction wrote.
                outcome = executive.Run(118, new object[] { "10", "1000", "1", "0.7" });
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal(PrimaryOutcome.Pass, outcome);
            Assert.Contains("Correcting corrupt IQ Gain calibration data array.", log.ToString());
            Assert.Equal(0, unit.CalArray("IQGainImbalanceArrayName")[7]);
        }
    }

    [Fact]
    public void StoredIOffsetOutOfItsRangeFailsAndWritesNothing()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // Index 1 (500 MHz) lies inside 10..1000 MHz; the I offset DAC spans -1023..1023.
            unit.CalArray("IOffsetArrayName")[1] = 2000;
            List<List<double>> before = IqArrays(unit);

            Assert.Equal(PrimaryOutcome.Fail, executive.Run(118, new object[] { "10", "1000", "1", "0.7" }));

            Assert.Equal(before, IqArrays(unit));
        }
    }

    /// <summary>
    /// Copies of the four IQ arrays as they stand.
    /// </summary>
    static List<List<double>> IqArrays(Unit unit)
    {
        return mArrays.Select(name => new List<double>(unit.CalArray(name))).ToList();
    }

    /// <summary>
    /// Each IQ delta is about -10/ln(10) times its setting's error in model units (rad, gain ratio, offset).
    /// </summary>
    static void AssertNearIdeal(double f, double quad, double gain, double iOffset, double qOffset, double scale)
    {
        double k = 10 / Math.Log(10);
        AssertWithin(f, "quad", k * ((quad - 0x8000) * 2e-6 - Unit.IdealIqQuad_rad(f)), 0.014 * scale);
        AssertWithin(f, "gain", k * (gain - Unit.IdealIqGain(f)), 0.01 * scale);
        AssertWithin(f, "I offset", k * (iOffset * 1e-4 - Unit.IdealIOffset(f)), 0.008 * scale);
        AssertWithin(f, "Q offset", k * (qOffset * 1e-4 - Unit.IdealQOffset(f)), 0.008 * scale);
    }

    static void AssertWithin(double f, string what, double delta, double tolerance)
    {
        Assert.True(Math.Abs(delta) < tolerance, what + " at " + f + " MHz: delta " + delta + ", tolerance " + tolerance);
    }
}
