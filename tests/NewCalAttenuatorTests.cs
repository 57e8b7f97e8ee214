using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Simulation;
using Xunit;

/// <summary>
/// Operation 111: the step attenuator's flatness and selection tables.
/// </summary>
public class NewCalAttenuatorTests
{
    [Fact]
    public void CalibratesTheStepsAgainstTheSectionErrorsAndSelectsTheNearestStep()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // 2000 MHz cross-calibrates low at 44 dB, 4500 MHz at 30 dB.
            double[] freqs = { 2000, 4500 };
            TestBench.KeepColumns(unit, 3, 5);
            // Rows 5 on (8 dB and up) are the result: start them at 0.
            List<double> start = unit.CalArray("AttenFlatnessArrayName");
            for (int i = 5 * freqs.Length; i < start.Count; i++)
                start[i] = 0;

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(111, null));

            // The last lo xcal, at 4500 MHz, left that frequency's default AT3 plus (2048 - 39) / 50 dB.
            double at3 = unit.CalArray("AT3DefaultArrayName")[1] + (2048 - 39) / 50.0 / 0.25;
            Assert.InRange(255 - unit.ReadLatch("AT3") - at3, -0.5, 0.5);
            Assert.True(File.Exists(@"C:\AttenFlatnessArrayName.csv") && File.Exists(@"C:\AttenSelectionArrayName.csv"));
            List<List<double>> flatness = unit.TwoDimCalArray("AttenFlatnessArrayName");
            List<List<double>> selection = unit.TwoDimCalArray("AttenSelectionArrayName");
            double baseLevel = unit.CalArray("AttenBaseArrayName")[0];
            for (int j = 0; j < freqs.Length; j++)
            {
                // Measured or filled, each step is the 6 dB flatness plus the sections' error over
                // the 6 dB step (0.3 % a dB, growing with f); a filled step sums three rounded ones.
                for (int row = 5; row < 62; row++)
                {
                    double model = flatness[4][j] + (2 * row - 2 - 6) * 0.003 * (1 + freqs[j] / 3000);
                    Assert.InRange(flatness[row][j] - model, -0.0015, 0.0015);
                }

                // Up to 0 dBm every level goes through the attenuator, and no step comes nearer it.
                double nominal = unit.CalArray("NomVernierPowerArrayName")[j];
                for (int level = (int)baseLevel; level <= 0; level++)
                {
                    int entry = (int)selection[level - (int)baseLevel][j];
                    Assert.Equal(1, entry & 1);
                    double error = nominal - Step(entry >> 1) - flatness[Step(entry >> 1) / 2 + 1][j] - level;
                    for (int step = 0; step <= 120; step += 2)
                        Assert.True(System.Math.Abs(error) <= System.Math.Abs(nominal - step - flatness[step / 2 + 1][j] - level));
                }
            }
        }
    }

    [Fact]
    public void LevelsAboveTheNominalPowerUseTheBypass()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            TestBench.KeepColumns(unit, 3);

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(111, null));

            // +10 dBm is 5 dB over the nominal power at 2000 MHz, so even the 0 dB step is further
            // from it than the bypass: the entry is bypass bit 0 with latch 0.
            double baseLevel = unit.CalArray("AttenBaseArrayName")[0];
            Assert.Equal(0, unit.TwoDimCalArray("AttenSelectionArrayName")[10 - (int)baseLevel][0]);
        }
    }

    [Fact]
    public void CorrectionOverFifteenDbFails()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            TestBench.KeepColumns(unit, 3);
            // The 6 dB flatness sets the hi xcal term, which every step below the lo xcal adds.
            unit.CalArray("AttenFlatnessArrayName")[4] = 15.2;

            Assert.Equal(PrimaryOutcome.Fail, executive.Run(111, null));
        }
    }

    /// <summary>
    /// The dB of the sections in the path (latch bit 0) of a step attenuator latch.
    /// </summary>
    static int Step(int latch)
    {
        int[] weights = { 2, 4, 8, 16, 30, 2, 4, 8, 16, 30 };
        return Enumerable.Range(0, 10).Where(bit => (latch >> bit & 1) == 0).Sum(bit => weights[bit]);
    }
}
