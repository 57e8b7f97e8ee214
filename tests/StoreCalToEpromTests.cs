/*
 * Checks that operation 130 copies a changed working calibration array into the unit's EEPROM
 * copy.
 */
using Agilent.TMFramework.ComponentModel;
using Xunit;

public class StoreCalToEpromTests
{
    [Fact]
    public void ChangedWorkingArrayReachesTheEepromCopy()
    {
        using (var executive = TestBench.Start())
        {
            var unit = executive.Bench.Unit;
            unit.CalArrays["KVArrayName"][0] += 1;
            // This confirms the two copies differ before the run, so the final equality shows the
            // copy was made.
            Assert.NotEqual(unit.CalArrays["KVArrayName"], unit.EepromCalArrays["KVArrayName"]);

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(130, null));
            Assert.Equal(unit.CalArrays["KVArrayName"], unit.EepromCalArrays["KVArrayName"]);
        }
    }
}
