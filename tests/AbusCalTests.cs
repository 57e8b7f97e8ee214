/*
 * Runs operation 100 on a simulated bench and checks the correction array under
 * "AbusCorrArrayName", whose entries are a gain and an offset. A passing run writes a gain and
 * offset derived from the model's ground and reference readings, and the same values reach the
 * stored copy. An offset beyond its limit fails the run, and both the working and stored arrays
 * keep their previous values.
 */
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using Xunit;

public class AbusCalTests
{
    [Fact]
    public void PassingRunWritesAndStoresGainAndOffset()
    {
        using (var executive = TestBench.Start())
        {
            Assert.Equal(PrimaryOutcome.Pass, executive.Run(100, null));

            // Model: ground 0.004, +2.5 V reference 2.5 * 1.002 + 0.004 = 2.509; stored gain 1, offset 0.
            double offset = 0 - 0.004;
            // The reference reading less the ground reading is 2.509 - 0.004 = 2.505, so the gain
            // is 2.5 / 2.505, about 0.998, scaled by the stored gain of 1.
            double gain = 2.5 / (2.509 + offset) * 1;
            List<double> array = executive.Bench.Unit.CalArrays["AbusCorrArrayName"];
            Assert.Equal(gain, array[0], 9);
            Assert.Equal(offset, array[1], 9);
            Assert.Equal(array, executive.Bench.Unit.StoredCalArrays["AbusCorrArrayName"]);
        }
    }

    [Fact]
    public void OffsetOutOfLimitFailsAndWritesNothing()
    {
        using (var executive = TestBench.Start())
        {
            // A stored offset of 0.1 gives 0.1 - 0.004 = 0.096, beyond the 0.05 limit.
            executive.Bench.Unit.CalArrays["AbusCorrArrayName"] = new List<double> { 1, 0.1 };

            Assert.Equal(PrimaryOutcome.Fail, executive.Run(100, null));

            Assert.Equal(new List<double> { 1, 0.1 }, executive.Bench.Unit.CalArrays["AbusCorrArrayName"]);
            Assert.Equal(new List<double> { 1, 0 }, executive.Bench.Unit.StoredCalArrays["AbusCorrArrayName"]);
        }
    }
}
