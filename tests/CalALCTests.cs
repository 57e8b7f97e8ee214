using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Simulation;
using Xunit;

/// <summary>
/// Operation 105: the ref DAC and ALC detector tables for each whole dBm from -29 dBm.
/// </summary>
public class CalALCTests
{
    [Fact]
    public void PassingRunWritesTablesThatFollowTheModel()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // Repeated points are skipped and copy the column before; this leaves 10, 2000 and 6000 MHz to measure.
            List<double> index = unit.CalArray("FrequencyIndexArrayName");
            unit.WriteCalArray("FrequencyIndexArrayName", new double[] { index[0], index[0], index[0], index[3], index[3], index[3], index[6] });

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(105, null));

            List<List<double>> refDac = unit.TwoDimCalArray("RefDacArrayName");
            List<List<double>> detector = unit.TwoDimCalArray("DetectorArrayName");
            Assert.Equal(50, refDac.Count);
            for (int row = 0; row < refDac.Count; row++)
            {
                int dBm = row - 29;
                for (int column = 0; column < 7; column++)
                {
                    // The model's set level at the table's ref DAC is the row's power (one count is 0.02 dB).
                    unit.Frequency_MHz = unit.CalArray("FrequencyIndexArrayName")[column];
                    unit.Latches["AlcRefDacName"] = refDac[row][column];
                    Assert.InRange(unit.SetLevel_dBm - dBm, -0.05, 0.05);
                    Assert.InRange(detector[row][column] - (1 + 0.025 * dBm), -0.001, 0.001);
                }
            }
            string[] lines = File.ReadAllLines(@"C:\RefDacArrayName.csv");
            Assert.Equal(refDac.Select((values, row) => row + "," + string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)))), lines);
        }
    }

    [Fact]
    public void NominalVernierRefDacOfZeroIsTooLow()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // At 1000 MHz ref DAC 0 sets about -41 dBm. (At 10 and 250 MHz the unit's untrimmed detector
            // offset lifts it just above the -40 dBm limit.) Skipping 250 MHz saves a frequency.
            unit.CalArray("RefDacAtNomVernArrayName")[2] = 0;
            unit.CalArray("FrequencyIndexArrayName")[1] = unit.CalArray("FrequencyIndexArrayName")[0];

            Exception error = Assert.Throws<Exception>(() => executive.Run(105, null));

            Assert.Equal("Measured xCal Power is too low!", error.Message);
        }
    }

    [Fact]
    public void UnitUnleveledAtAHighRefDacHasItsTopRowsExtrapolated()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // Only 10 MHz is measured; a mod offset 15 dB low makes it go unleveled (999) above +8 dBm.
            unit.WriteCalArray("FrequencyIndexArrayName", Enumerable.Repeat(10.0, 7));
            unit.CalArray("ModOffsetNomArrayName")[0] = 548;

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(105, null));

            // The sweep stopped at ref DAC 2548 (+10 dBm), where the unit went unleveled; the rows up to
            // +20 dBm continue the line through the last two leveled points.
            Assert.Equal(2548, unit.ReadLatch("AlcRefDacName"));
            List<double> top = unit.TwoDimCalArray("RefDacArrayName")[49];
            Assert.InRange(top[0], 2048 + 50 * 20 - 10, 2048 + 50 * 20 + 10);
            Assert.InRange(unit.TwoDimCalArray("DetectorArrayName")[49][0], 1.499, 1.501);
        }
    }

    [Fact]
    public void GainReversalAtTheSecondLevelFails()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // Only 10 MHz is measured; a detector offset DAC 3100 counts off makes the power fall as the
            // ref DAC rises below 1800, so the second level reverses and rows above the first level
            // can't be interpolated.
            unit.WriteCalArray("FrequencyIndexArrayName", Enumerable.Repeat(10.0, 7));
            unit.Latches["DetOffDacName"] = 5000;

            Assert.Equal(PrimaryOutcome.Fail, executive.Run(105, null));
        }
    }
}
