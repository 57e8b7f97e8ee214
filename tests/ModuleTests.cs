/*
 * Checks that all thirteen of the executive's operations report the same group name, and that
 * operations built by one executive share their equipment drivers. The second test asks one
 * operation's submodule service for the DUT, analyzer and power meter, checks each driver's type,
 * checks the error for an unknown name, and checks that disposing the executive raises the
 * service's Disposed event.
 */
using System;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS;
using Xunit;

public class ModuleTests
{
    [Fact]
    public void EveryOperationIsInTheOneGroup()
    {
        using (var executive = TestBench.Start())
        {
            Assert.Equal(13, executive.Operations.Count);
            foreach (int id in executive.Operations.Keys)
                Assert.Equal("CRFSource Alignments", executive.Module.GetOperationGroupName(id));
        }
    }

    [Fact]
    public void OperationsShareTheDriversThatTheWrapperBuilds()
    {
        // No using block here, because the test calls Dispose itself at the end to watch the
        // drivers being released.
        var executive = TestBench.Start();
        TmrMeasurementModule first = executive.CreateOperation(100);
        TmrMeasurementModule second = executive.CreateOperation(120);

        object dut = first.SubmoduleService.GetSubmodule(first, "DUT", typeof(ISlugAdjustment));
        Assert.IsType<SlugAdjustmentDriver>(dut);
        // Assert.Same shows that the second operation gets the very driver object the first one
        // built, not a new one.
        Assert.Same(dut, second.SubmoduleService.GetSubmodule(second, "DUT", typeof(ISlugAdjustment)));
        Assert.IsType<XsaSpectrumAnalyzer>(second.SubmoduleService.GetSubmodule(second, "SA", typeof(ISpectrumAnalyzer)));
        Assert.IsType<PowerMeterDriver>(second.SubmoduleService.GetSubmodule(second, "PM", typeof(IPowerMeter)));

        // The equipment service's own error reaches the caller.
        ArgumentException error = Assert.Throws<ArgumentException>(() => first.SubmoduleService.GetSubmodule(first, "DUT2", typeof(ISlugAdjustment)));
        Assert.Contains("No equipment named DUT2", error.Message);

        bool released = false;
        // The handler has to be attached before Dispose, or the event would fire with no one
        // listening.
        first.SubmoduleService.Disposed += (sender, e) => released = true;
        executive.Dispose();
        Assert.True(released);
    }
}
