// Stands in for the RF source unit's driver: a simulated unit on the bench.
using System;
using System.Collections.Generic;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public class SlugAdjustmentDriver : ISlugAdjustment
    {
        public SlugAdjustmentDriver(IDirectIO io)
        {
        }

        public bool OperationComplete() { throw new NotImplementedException(); }
        public bool OperationComplete(int timeout) { throw new NotImplementedException(); }
        public double Frequency_MHz { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public void WriteLatch(string latchName, double value) { throw new NotImplementedException(); }
        public void WriteLatch(string latchName, string value) { throw new NotImplementedException(); }
        public double Amplitude_dBm { set { throw new NotImplementedException(); } }
        public bool RFState { set { throw new NotImplementedException(); } }
        public bool AlcOpen { set { throw new NotImplementedException(); } }
        public int AttenStep { set { throw new NotImplementedException(); } }
        public double BBFreqOffset { set { throw new NotImplementedException(); } }
        public double MinFrequency_MHz { get { throw new NotImplementedException(); } }
        public double MaxFrequency_MHz { get { throw new NotImplementedException(); } }
        public bool InternalFrequencyReference { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool unleveled { get { throw new NotImplementedException(); } }
        public string SlugSerialNumber { get { throw new NotImplementedException(); } }
        public string CarrierSerialNumber { get { throw new NotImplementedException(); } }
        public string FWRev { get { throw new NotImplementedException(); } }
        public void UnlockLatch(string latchName) { throw new NotImplementedException(); }
        public void LockLatch(string latchName) { throw new NotImplementedException(); }
        public bool LockLatchState(string latchName) { throw new NotImplementedException(); }
        public double ReadLatch(string latchName) { throw new NotImplementedException(); }
        public List<double> GetCalArray(string calArrayName) { throw new NotImplementedException(); }
        public List<List<double>> GetTwoDimCalArray(string calArrayName) { throw new NotImplementedException(); }
        public List<double> GetCalRow(string calArrayName, int startIndex, int count) { throw new NotImplementedException(); }
        public int GetCalArraySize(string calArrayName) { throw new NotImplementedException(); }
        public void WriteCalArray(string calArrayName, List<double> array) { throw new NotImplementedException(); }
        public void WriteCalArray(string calArrayName, List<List<double>> array) { throw new NotImplementedException(); }
        public double ReadCal(string calArrayName, int index) { throw new NotImplementedException(); }
        public void WriteCal(string calArrayName, int index, double value) { throw new NotImplementedException(); }
        public double ReadAbus(string abusName, int numAverages, double delay, double scale) { throw new NotImplementedException(); }
        public string GetError() { throw new NotImplementedException(); }
        public string GetErrorText() { throw new NotImplementedException(); }
        public void ClearErrorQueue() { throw new NotImplementedException(); }
        public void ClearCalOverride() { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public void RefreshCals() { throw new NotImplementedException(); }
        public void StoreCal(string which) { throw new NotImplementedException(); }
        public void StoreCalToEeprom() { throw new NotImplementedException(); }
        public void HostAlignmentsOff() { throw new NotImplementedException(); }
        public void HostSingleSweep() { throw new NotImplementedException(); }
        public void HostTakeSweep() { throw new NotImplementedException(); }
    }
}
