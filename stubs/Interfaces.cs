// Stands in for the instrument driver interfaces that the operations drive the unit, analyzer and meter through.
using System.Collections.Generic;

namespace Agilent.Etms.Drivers.Interfaces
{
    /// <summary>
    /// An I/O session to one device; the drivers are built on it.
    /// </summary>
    public interface IDirectIO
    {
    }
}

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public interface IInstrument
    {
        bool OperationComplete();
        bool OperationComplete(int timeout);
    }

    public interface ISourceAdjustment : IInstrument
    {
        double Frequency_MHz { get; set; }
        void WriteLatch(string latchName, double value);
        void WriteLatch(string latchName, string value);
    }

    public interface ISlugAdjustment : ISourceAdjustment
    {
        double Amplitude_dBm { set; }
        bool RFState { set; }
        bool AlcOpen { set; }
        int AttenStep { set; }
        double BBFreqOffset { set; }
        double MinFrequency_MHz { get; }
        double MaxFrequency_MHz { get; }
        bool InternalFrequencyReference { get; set; }
        bool unleveled { get; }
        string SlugSerialNumber { get; }
        string CarrierSerialNumber { get; }
        string FWRev { get; }
        void UnlockLatch(string latchName);
        void LockLatch(string latchName);
        bool LockLatchState(string latchName);
        double ReadLatch(string latchName);
        List<double> GetCalArray(string calArrayName);
        List<List<double>> GetTwoDimCalArray(string calArrayName);
        List<double> GetCalRow(string calArrayName, int startIndex, int count);
        int GetCalArraySize(string calArrayName);
        void WriteCalArray(string calArrayName, List<double> array);
        void WriteCalArray(string calArrayName, List<List<double>> array);
        double ReadCal(string calArrayName, int index);
        void WriteCal(string calArrayName, int index, double value);
        double ReadAbus(string abusName, int numAverages, double delay, double scale);
        string GetError();
        string GetErrorText();
        void ClearErrorQueue();
        void ClearCalOverride();
        void Reset();
        void RefreshCals();
        void StoreCal(string which);
        void StoreCalToEeprom();
        void HostAlignmentsOff();
        void HostSingleSweep();
        void HostTakeSweep();
    }

    public interface ISpectrumAnalyzer : IInstrument
    {
        double SweepTime_s { set; }
        double Attenuation_dB { set; }
        double FrequencySpan_MHz { set; }
        int SweepNumPoints { set; }
        bool SweepContinuousState { set; }
        int NumAverages { set; }
        double ResolutionBandwidth_MHz { set; }
        bool InputCouplingDCState { set; }
        bool AdcDitherState { set; }
        string TraceDetector { set; }
        double ReferenceLevel_dBm { set; }
        double Frequency_MHz { set; }
        bool InternalReferenceOutState { set; }
        bool PreampOnState { set; }
        string ModelNumber { get; }
        void Align(string mode);
        void Reset();
        double ReadPower_dBm();
    }

    public interface IPowerSensor : IInstrument
    {
        double Frequency_MHz { set; }
    }

    public interface IPowerMeter : IPowerSensor
    {
        void SetAveragingToAuto();
        int Resolution { set; }
        int ReadingsPerSecond { set; }
        int NumAverages { set; }
        bool IsDualRange { get; }
        void ZeroMeter();
        double ReadPower_dBm();
    }
}
