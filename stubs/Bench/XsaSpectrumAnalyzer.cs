// Stands in for the spectrum analyzer's driver: a simulated analyzer on the bench.
using System;
using System.Collections.Generic;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers
{
    public class XsaSpectrumAnalyzer : ISpectrumAnalyzer
    {
        public XsaSpectrumAnalyzer(IDirectIO io)
        {
        }

        public bool OperationComplete() { throw new NotImplementedException(); }
        public bool OperationComplete(int timeout) { throw new NotImplementedException(); }
        public double SweepTime_s { set { throw new NotImplementedException(); } }
        public double Attenuation_dB { set { throw new NotImplementedException(); } }
        public double FrequencySpan_MHz { set { throw new NotImplementedException(); } }
        public int SweepNumPoints { set { throw new NotImplementedException(); } }
        public bool SweepContinuousState { set { throw new NotImplementedException(); } }
        public int NumAverages { set { throw new NotImplementedException(); } }
        public double ResolutionBandwidth_MHz { set { throw new NotImplementedException(); } }
        public bool InputCouplingDCState { set { throw new NotImplementedException(); } }
        public bool AdcDitherState { set { throw new NotImplementedException(); } }
        public string TraceDetector { set { throw new NotImplementedException(); } }
        public double ReferenceLevel_dBm { set { throw new NotImplementedException(); } }
        public double Frequency_MHz { set { throw new NotImplementedException(); } }
        public bool InternalReferenceOutState { set { throw new NotImplementedException(); } }
        public bool PreampOnState { set { throw new NotImplementedException(); } }
        public string ModelNumber { get { throw new NotImplementedException(); } }
        public void Align(string mode) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public double ReadPower_dBm() { throw new NotImplementedException(); }
    }
}
