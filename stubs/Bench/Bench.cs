// Stands in for the test bench: the RF source unit, spectrum analyzer and power meter, simulated together.
using System;
using Agilent.Etms.Drivers.Interfaces;

namespace Simulation
{
    /// <summary>
    /// One simulated bench; the analyzer and the meter read the unit's RF output.
    /// </summary>
    public class Bench
    {
        public Bench(string unitDataFolder)
        {
            Unit = new Unit(unitDataFolder);
            Analyzer = new Analyzer(Unit);
            Meter = new Meter(Unit);
        }

        public Unit Unit { get; private set; }
        public Analyzer Analyzer { get; private set; }
        public Meter Meter { get; private set; }
    }

    /// <summary>
    /// An I/O session to one device of a bench.
    /// </summary>
    public class BenchSession : IDirectIO
    {
        public BenchSession(Bench bench, string device)
        {
            Bench = bench;
            Device = device;
        }

        public Bench Bench { get; private set; }
        public string Device { get; private set; }
    }

    /// <summary>
    /// The spectrum analyzer: keeps its settings and reads the unit's output at the unit's frequency.
    /// </summary>
    public class Analyzer
    {
        readonly Unit mUnit;

        public Analyzer(Unit unit)
        {
            mUnit = unit;
        }

        public string ModelNumber { get { return "SIM-SA"; } }
        public double SweepTime_s { get; set; }
        public double Attenuation_dB { get; set; }
        public double FrequencySpan_MHz { get; set; }
        public int SweepNumPoints { get; set; }
        public bool SweepContinuousState { get; set; }
        public int NumAverages { get; set; }
        public double ResolutionBandwidth_MHz { get; set; }
        public bool InputCouplingDCState { get; set; }
        public bool AdcDitherState { get; set; }
        public string TraceDetector { get; set; }
        public double ReferenceLevel_dBm { get; set; }
        public double Frequency_MHz { get; set; }
        public bool PreampOn { get; set; }
        public bool ReferenceOutOn { get; set; }

        /// <summary>
        /// The mode of the last Align call ("OFF", "ALL").
        /// </summary>
        public string AlignMode { get; set; }

        public double ReadPower_dBm()
        {
            return Math.Max(mUnit.Output_dBm + 0.2 + (PreampOn ? 0.05 : 0), -160);
        }
    }

    /// <summary>
    /// The power meter: keeps its settings and reads the unit's output.
    /// </summary>
    public class Meter
    {
        readonly Unit mUnit;

        public Meter(Unit unit)
        {
            mUnit = unit;
        }

        public double Frequency_MHz { get; set; }
        public bool AveragingAuto { get; set; }
        public int Resolution { get; set; }
        public int ReadingsPerSecond { get; set; }
        public int NumAverages { get; set; }
        public bool IsDualRange { get { return false; } }
        public int ZeroCount { get; set; }

        public double ReadPower_dBm()
        {
            return mUnit.Output_dBm + 0.05;
        }
    }
}
