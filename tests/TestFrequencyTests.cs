/*
 * Tests IsTestFreq, the frame's choice of which frequency index points to measure. Frame is a
 * minimal subclass whose UserRun only returns Status, so it can be created directly. Measured asks
 * IsTestFreq about each position against the whole list, because the answer for a point depends on
 * its neighbours and on the index's last value.
 */
using System.Collections.Generic;
using System.Linq;
using Agilent.CalTest.Modules.CRFSourceCalibration;
using Agilent.TMFramework.ComponentModel;
using Xunit;

/// <summary>
/// The frame's choice of the frequency index points that the power operations measure.
/// </summary>
public class TestFrequencyTests
{
    /// <summary>
    /// This exists only to reach IsTestFreq from a test.
    /// </summary>
    class Frame : SlugMeasurementModule
    {
        public override PrimaryOutcome UserRun(object[] vars)
        {
            return Status;
        }

        public bool[] Measured(params double[] index)
        {
            List<double> list = index.ToList();
            // The same list is passed for every position, so each point is judged together with
            // the points around it.
            return Enumerable.Range(0, list.Count).Select(i => IsTestFreq(i, list)).ToArray();
        }
    }

    [Fact]
    public void MultipleHopMeasuresTenMHzTheBandsAndTheirNeighbours()
    {
        bool[] measured = new Frame().Measured(10, 30, 50, 90, 200, 250, 300, 400, 1000, 1050, 3000, 4500, 5000, 6000, 10000);
        // In this index the 10000 MHz end point and the 5000 and 6000 MHz points are not measured,
        // while 10 MHz is.
        Assert.Equal(new[] { true, false, true, true, true, false, true, true, true, true, true, true, false, false, false }, measured);
        // 800, 1500 and 2500 lie in bands of their own, with neighbours outside every band.
        Assert.Equal(new[] { true, true, true, true, true, true, true, false },
            new Frame().Measured(10, 800, 1050, 1500, 2250, 2500, 2800, 10000));
    }

    [Fact]
    public void BandEdgesAndNearMissesOfTheExactPointsAreOutside()
    {
        Assert.Equal(new[] { true, false, false, false, false, false, false, false, false },
            new Frame().Measured(10, 60, 76, 110, 380, 960, 2200, 2250, 10000));
        Assert.Equal(new[] { true, false, false, false, false, false, false }, new Frame().Measured(10, 20, 999, 1001, 2999, 3001, 10000));
    }

    [Fact]
    public void FirstAndLastPointsLookAtTheirOneNeighbour()
    {
        Assert.Equal(new[] { true, true, true, false, false }, new Frame().Measured(50, 90, 5000, 6000, 10000));
        // A first point of 20 MHz is not chosen when its one neighbour is 30 MHz, unlike the 50
        // MHz start above.
        Assert.False(new Frame().Measured(20, 30, 6000, 10000)[0]);
        // 3500 MHz, lying between 10 and 10000 MHz, is marked measured.
        Assert.True(new Frame().Measured(10, 3500, 10000)[2]);
    }

    [Fact]
    public void AnIndexNotEndingAtTenGHzMeasuresEveryPoint()
    {
        // When the last point is 9000 rather than 10000, every point is marked measured, the last
        // one included.
        Assert.All(new Frame().Measured(20, 250, 5000, 6000, 9000), Assert.True);
    }
}
