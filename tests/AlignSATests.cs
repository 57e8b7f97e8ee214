/*
 * Runs operation 120 on a simulated bench and checks that it passes with the analyzer's align mode
 * at "ALL" and its reference output on.
 */
using Agilent.TMFramework.ComponentModel;
using Xunit;

public class AlignSATests
{
    [Fact]
    public void CompletedAlignmentPassesWithTheReferenceOutputOn()
    {
        using (var executive = TestBench.Start())
        {
            Assert.Equal(PrimaryOutcome.Pass, executive.Run(120, null));
            Assert.Equal("ALL", executive.Bench.Analyzer.AlignMode);
            Assert.True(executive.Bench.Analyzer.ReferenceOutOn);
        }
    }
}
