using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Simulation;
using Xunit;

/// <summary>
/// Operation 107: the open- and closed-loop ALC attenuator tables and the IQ boost level.
/// </summary>
public class CalNewOpenLoopTests
{
    // AT3's latch at the open-loop search's hard floor, 1 dB (4 steps): the attenuators are maxed out.
    const double AT3Floor = 255 - 4;

    [Fact]
    public void OpenLoopStatesLevelEachRowAndClosedLoopTakesFiveDbOffAT3()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            TestBench.KeepColumns(unit, 0, 6);    // 10 MHz (het band) and 6000 MHz, where the top rows max out

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(107, null));

            List<List<double>> words = unit.TwoDimCalArray("AT12AttenOpenLoopName");
            List<List<double>> at3 = unit.TwoDimCalArray("AT3AttenOpenLoopName");
            List<List<double>> closedWords = unit.TwoDimCalArray("AT12AttenName");
            List<List<double>> closedAT3 = unit.TwoDimCalArray("AT3AttenName");
            List<List<double>> refDac = unit.TwoDimCalArray("RefDacArrayName");
            List<double> boost = unit.CalArray("AlcBoostArrayName");
            // At 10 MHz every row levels, so the boost is the top row's +20 dBm; at 6000 MHz the attenuators
            // max out and the boost is the first maxed row's power plus the attenuation it fell short by.
            Assert.Equal(20, boost[0]);
            Assert.Equal(18.25, boost[1], 3);
            int rows = refDac.Count;

            for (int c = 0; c < 2; c++)
            {
                double below = 0;
                for (int r = 0; r < rows; r++)
                {
                    // The closed-loop state is the open-loop one with 5 dB (20 steps) less AT3, floored at 0.
                    Assert.Equal(words[r][c], closedWords[r][c]);
                    Assert.Equal(255 - Math.Max(0, 255 - at3[r][c] - 20), closedAT3[r][c]);
                    if (at3[r][c] == AT3Floor)
                    {
                        // Maxed out: the rows above copy this one.
                        if (r + 1 < rows)
                            Assert.Equal(at3[r][c], at3[r + 1][c]);
                        continue;
                    }

                    // The decoded word and AT3 put the open-loop level at the row's set level...
                    SetOpenLoopState(unit, c, (int)words[r][c], at3[r][c], refDac[r][c]);
                    Assert.InRange(unit.Headroom_dB, -0.15, 0.15);
                    // ...so each row up takes 1 dB off.
                    if (r > 0)
                        Assert.Equal(1, below - unit.AlcAttenuation_dB, 0.25);
                    below = unit.AlcAttenuation_dB;
                }
            }
        }
    }

    [Fact]
    public void AFrequencyAboveTheMaximumCopiesTheColumnBefore()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            TestBench.KeepColumns(unit, 0, 1);
            unit.CalArray("FrequencyIndexArrayName")[1] = unit.MaxFrequency_MHz + 1000;

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(107, null));

            List<double> boost = unit.CalArray("AlcBoostArrayName");
            Assert.True(boost[0] >= 10);
            Assert.Equal(boost[0], boost[1]);
            foreach (string name in new[] { "AT12AttenOpenLoopName", "AT3AttenOpenLoopName", "AT12AttenName", "AT3AttenName" })
            {
                foreach (List<double> row in unit.TwoDimCalArray(name))
                {
                    Assert.NotEqual(0, row[0]);
                    Assert.Equal(row[0], row[1]);
                }
            }
        }
    }


    /// <summary>
    /// Puts the unit at column c's frequency and open-loop mod offset, with the row's ref DAC and the
    /// stored latches: the word holds AT1 (3 bits), AT2 (3), T1 (2), T2 (2), high to low.
    /// </summary>
    private static void SetOpenLoopState(Unit unit, int c, int word, double at3, double refDac)
    {
        unit.Frequency_MHz = unit.CalArray("FrequencyIndexArrayName")[c];
        unit.Latches["AlcModOffsetDacName"] = unit.CalArray("ModOffsetNomArrayOpenLoopName")[c];
        unit.Latches["AlcRefDacName"] = refDac;
        unit.Latches["AT1"] = word >> 7;
        unit.Latches["AT2"] = word >> 4 & 7;
        unit.Latches["T1"] = word >> 2 & 3;
        unit.Latches["T2"] = word & 3;
        unit.Latches["AT3"] = at3;
    }
}
