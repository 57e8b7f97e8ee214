using System;
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using Simulation;
using Xunit;

/// <summary>
/// Operation 102: tunes the bulk R and detector offset DACs until the ALC is linear.
/// </summary>
public class LinearityTests
{
    [Fact]
    public void PassingRunWritesTheModelsIdealDacsOntoTheFrequencyIndex()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // Latches away from the ideals, so the first pass misses and the slopes are learned.
            unit.Latches["DetOffDacName"] = 500;
            unit.Latches["BulkRDacNAme"] = 1500;

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(102, null));

            // D and B are straight lines in f, so interpolating the found values gives them at every index point.
            List<double> index = unit.CalArray("FrequencyIndexArrayName");
            for (int i = 0; i < index.Count; i++)
            {
                Assert.InRange(unit.CalArray("DetectorOffsetDacArrayName")[i] - Unit.IdealDetOffset(index[i]), -1, 1);
                Assert.InRange(unit.CalArray("BulkRDacArrayName")[i] - Unit.IdealBulkR(index[i]), -1, 1);
            }
        }
    }

    [Fact]
    public void UnitThatCannotLevelAtTheTopRefDacThrowsAndLeavesTheArrays()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // About 10 dB too little open-loop power: still levels up to ref DAC 2400, not at 2900.
            unit.Latches["AlcModOffsetDacName"] = 1000;
            List<double> bulkR = new List<double>(unit.CalArray("BulkRDacArrayName"));
            List<double> detOffset = new List<double>(unit.CalArray("DetectorOffsetDacArrayName"));

            Exception error = Assert.Throws<Exception>(() => executive.Run(102, null));

            Assert.Equal("Error: Unit Went unleveled at Ref Dac = 2900, this unit has insufficent power", error.Message);
            Assert.Equal(bulkR, unit.CalArray("BulkRDacArrayName"));
            Assert.Equal(detOffset, unit.CalArray("DetectorOffsetDacArrayName"));
        }
    }
}
