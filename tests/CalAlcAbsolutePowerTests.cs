using System.Collections.Generic;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Simulation;
using Xunit;

/// <summary>
/// Operation 103: the reference path's power, mod offset and ref DAC, and the step attenuator's flatness.
/// </summary>
public class CalAlcAbsolutePowerTests
{
    [Fact]
    public void RefPathAndFlatnessFollowTheModelAndAreStored()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            TestBench.KeepColumns(unit, 0, 2);    // 10 and 1000 MHz: one sensor zeroing
            unit.WriteCalArray("ModOffsetNomArrayName", new double[2]);

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(103, null));

            List<double> freqs = unit.CalArray("FrequencyIndexArrayName");
            List<double> power = unit.CalArray("NomVernierPowerArrayName");
            List<double> refDac = unit.CalArray("RefDacAtNomVernArrayName");
            List<double> modOffset = unit.CalArray("ModOffsetNomArrayName");
            List<double> modOffsetOpenLoop = unit.CalArray("ModOffsetNomArrayOpenLoopName");
            List<List<double>> flatness = unit.TwoDimCalArray("AttenFlatnessArrayName");
            foreach (string name in new[] { "NomVernierPowerArrayName", "RefDacAtNomVernArrayName", "ModOffsetNomArrayName", "AttenFlatnessArrayName" })
                Assert.Equal(unit.CalArrays[name], unit.StoredCalArrays[name]);
            Assert.Equal(5, flatness.Count);
            Assert.All(flatness[0], value => Assert.Equal(0, value));

            for (int i = 0; i < freqs.Count; i++)
            {
                // The closed loop at the ref DAC holds Pset, which the meter reads 0.05 dB high.
                SetRefPathState(unit, i, refDac[i], modOffset[i]);
                Assert.InRange(power[i], -20, 10);
                Assert.Equal(unit.SetLevel_dBm + 0.05, power[i], 0.001);
                // The ref DAC zeroes the integrator (0.02 V, 4 dB a volt); the mod offset is 5 dB (500 counts)
                // below the open loop's, within the iteration's 0.05 dB.
                Assert.InRange(unit.Headroom_dB, -0.081, 0.081);
                Assert.InRange(modOffsetOpenLoop[i] - modOffset[i], 495, 505);

                // Rows 1..4 are the 0, 2, 4 and 6 dB steps: insertion loss plus section error.
                for (int row = 1; row < 5; row++)
                {
                    int step = (row - 1) * 2;
                    unit.Latches["AttenLatchName"] = Unit.AttenLatchFor(step);
                    Assert.Equal(unit.StepAttenuatorLoss_dB - step, flatness[row][i], 0.002);
                    Assert.InRange(flatness[row][i], 0, 15);
                }
            }
        }
    }

    [Fact]
    public void AFrequencyAboveTheMaximumCopiesThePreviousIndex()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            TestBench.KeepColumns(unit, 0, 1);
            unit.CalArray("FrequencyIndexArrayName")[1] = unit.MaxFrequency_MHz + 1000;

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(103, null));

            foreach (string name in new[] { "NomVernierPowerArrayName", "RefDacAtNomVernArrayName", "ModOffsetNomArrayName" })
                Assert.Equal(unit.CalArray(name)[0], unit.CalArray(name)[1]);
            List<List<double>> flatness = unit.TwoDimCalArray("AttenFlatnessArrayName");
            for (int row = 1; row < 5; row++)
            {
                Assert.NotEqual(0, flatness[row][0]);
                Assert.Equal(flatness[row][0], flatness[row][1]);
            }
        }
    }


    /// <summary>
    /// Puts the unit in the ref path's closed-loop state at index i: default attenuators, mod offset and ref DAC.
    /// </summary>
    private static void SetRefPathState(Unit unit, int i, double refDac, double modOffset)
    {
        unit.Frequency_MHz = unit.CalArray("FrequencyIndexArrayName")[i];
        unit.Latches["AlcRefDacName"] = refDac;
        unit.Latches["AlcModOffsetDacName"] = modOffset;
        unit.Latches["AT1"] = 7 - unit.CalArray("AT1DefaultArrayName")[i];
        unit.Latches["AT2"] = 7 - unit.CalArray("AT2DefaultArrayName")[i];
        unit.Latches["AT3"] = 255 - unit.CalArray("AT3DefaultArrayName")[i];
        unit.Latches["T1"] = 3 - unit.CalArray("T1DefaultArrayName")[i];
        unit.Latches["T2"] = 3 - unit.CalArray("T2DefaultArrayName")[i];
    }
}
