// Stands in for the RF source unit's driver: a simulated unit on the bench.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Simulation;

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public class SlugAdjustmentDriver : ISlugAdjustment
    {
        readonly Unit mUnit;

        public SlugAdjustmentDriver(IDirectIO io)
        {
            // As in the other bench drivers, this cast makes any session that is not a
            // BenchSession throw here.
            mUnit = ((BenchSession)io).Bench.Unit;
        }

        public bool OperationComplete() { return true; }
        public bool OperationComplete(int timeout) { return true; }

        public double Frequency_MHz
        {
            get { return mUnit.Frequency_MHz; }
            set { mUnit.Frequency_MHz = value; }
        }

        public double Amplitude_dBm { set { mUnit.Amplitude_dBm = value; } }
        public bool RFState { set { mUnit.RFState = value; } }
        public bool AlcOpen { set { mUnit.AlcOpen = value; } }
        public int AttenStep { set { mUnit.SetAttenStep(value); } }
        public double BBFreqOffset { set { mUnit.BBFreqOffset = value; } }
        public double MinFrequency_MHz { get { return mUnit.MinFrequency_MHz; } }
        public double MaxFrequency_MHz { get { return mUnit.MaxFrequency_MHz; } }

        public bool InternalFrequencyReference
        {
            get { return mUnit.InternalFrequencyReference; }
            set { mUnit.InternalFrequencyReference = value; }
        }

        public bool unleveled { get { return mUnit.unleveled; } }
        public string SlugSerialNumber { get { return mUnit.SlugSerialNumber; } }
        public string CarrierSerialNumber { get { return mUnit.CarrierSerialNumber; } }
        public string FWRev { get { return mUnit.FWRev; } }

        public void WriteLatch(string latchName, double value) { mUnit.WriteLatch(latchName, value); }

        public void WriteLatch(string latchName, string value)
        {
            mUnit.WriteLatch(latchName, double.Parse(value, CultureInfo.InvariantCulture));
        }

        public void UnlockLatch(string latchName) { mUnit.LockedLatches.Remove(latchName); }
        public void LockLatch(string latchName) { mUnit.LockedLatches.Add(latchName); }
        public bool LockLatchState(string latchName) { return mUnit.LockedLatches.Contains(latchName); }
        public double ReadLatch(string latchName) { return mUnit.ReadLatch(latchName); }

        public List<double> GetCalArray(string calArrayName) { return new List<double>(mUnit.CalArray(calArrayName)); }
        public List<List<double>> GetTwoDimCalArray(string calArrayName) { return mUnit.TwoDimCalArray(calArrayName); }

        public List<double> GetCalRow(string calArrayName, int startIndex, int count)
        {
            return mUnit.CalArray(calArrayName).GetRange(startIndex, count);
        }

        public int GetCalArraySize(string calArrayName) { return mUnit.CalArray(calArrayName).Count; }
        public void WriteCalArray(string calArrayName, List<double> array) { mUnit.WriteCalArray(calArrayName, array); }

        public void WriteCalArray(string calArrayName, List<List<double>> array)
        {
            mUnit.WriteCalArray(calArrayName, array.SelectMany(row => row));
        }

        public double ReadCal(string calArrayName, int index) { return mUnit.CalArray(calArrayName)[index]; }
        public void WriteCal(string calArrayName, int index, double value) { mUnit.CalArray(calArrayName)[index] = value; }

        /// <summary>
        /// Returns the node's model value; the averaging, delay and scale arguments don't change it.
        /// </summary>
        public double ReadAbus(string abusName, int numAverages, double delay, double scale) { return mUnit.Abus(abusName); }

        public string GetError() { return mUnit.GetError(); }
        public string GetErrorText() { return mUnit.GetErrorText(); }
        public void ClearErrorQueue() { mUnit.Errors.Clear(); }
        public void ClearCalOverride() { }
        public void Reset() { mUnit.Reset(); }
        public void RefreshCals() { }
        public void StoreCal(string which) { mUnit.StoreCal(); }
        public void StoreCalToEeprom() { mUnit.StoreCalToEeprom(); }
        public void HostAlignmentsOff() { }
        public void HostSingleSweep() { }
        public void HostTakeSweep() { }
    }
}
