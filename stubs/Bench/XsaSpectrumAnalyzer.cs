// Stands in for the spectrum analyzer's driver: a simulated analyzer on the bench.
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Simulation;

namespace Agilent.Etms.MeasurementDrivers
{
    public class XsaSpectrumAnalyzer : ISpectrumAnalyzer
    {
        readonly Analyzer mAnalyzer;

        public XsaSpectrumAnalyzer(IDirectIO io)
        {
            // This needs a BenchSession, because the cast throws for any other IDirectIO session.
            mAnalyzer = ((BenchSession)io).Bench.Analyzer;
        }

        public bool OperationComplete() { return true; }
        public bool OperationComplete(int timeout) { return true; }
        public double SweepTime_s { set { mAnalyzer.SweepTime_s = value; } }
        public double Attenuation_dB { set { mAnalyzer.Attenuation_dB = value; } }
        public double FrequencySpan_MHz { set { mAnalyzer.FrequencySpan_MHz = value; } }
        public int SweepNumPoints { set { mAnalyzer.SweepNumPoints = value; } }
        public bool SweepContinuousState { set { mAnalyzer.SweepContinuousState = value; } }
        public int NumAverages { set { mAnalyzer.NumAverages = value; } }
        public double ResolutionBandwidth_MHz { set { mAnalyzer.ResolutionBandwidth_MHz = value; } }
        public bool InputCouplingDCState { set { mAnalyzer.InputCouplingDCState = value; } }
        public bool AdcDitherState { set { mAnalyzer.AdcDitherState = value; } }
        public string TraceDetector { set { mAnalyzer.TraceDetector = value; } }
        public double ReferenceLevel_dBm { set { mAnalyzer.ReferenceLevel_dBm = value; } }
        public double Frequency_MHz { set { mAnalyzer.Frequency_MHz = value; } }
        public bool InternalReferenceOutState { set { mAnalyzer.ReferenceOutOn = value; } }
        public bool PreampOnState { set { mAnalyzer.PreampOn = value; } }
        public string ModelNumber { get { return mAnalyzer.ModelNumber; } }
        /// <summary>
        /// This stub only records the mode, and no reading depends on it; the driver it imitates
        /// makes the analyzer run an alignment.
        /// </summary>
        public void Align(string mode) { mAnalyzer.AlignMode = mode; }

        /// <summary>
        /// The simulated analyzer keeps its settings through a reset.
        /// </summary>
        public void Reset() { }

        public double ReadPower_dBm() { return mAnalyzer.ReadPower_dBm(); }
    }
}
