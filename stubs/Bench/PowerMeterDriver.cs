// Stands in for the power meter's driver: a simulated meter on the bench.
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Simulation;

namespace Agilent.Etms.MeasurementDrivers
{
    public class PowerMeterDriver : IPowerMeter
    {
        readonly Meter mMeter;

        public PowerMeterDriver(IDirectIO io)
        {
            // This needs a BenchSession, because the cast throws for any other IDirectIO; the
            // library driver takes whatever session it is given.
            mMeter = ((BenchSession)io).Bench.Meter;
        }

        public bool OperationComplete() { return true; }
        public bool OperationComplete(int timeout) { return true; }
        public double Frequency_MHz { set { mMeter.Frequency_MHz = value; } }
        public void SetAveragingToAuto() { mMeter.AveragingAuto = true; }
        public int Resolution { set { mMeter.Resolution = value; } }
        public int ReadingsPerSecond { set { mMeter.ReadingsPerSecond = value; } }
        public int NumAverages { set { mMeter.NumAverages = value; } }
        public bool IsDualRange { get { return mMeter.IsDualRange; } }
        public void ZeroMeter() { mMeter.ZeroCount++; }
        public double ReadPower_dBm() { return mMeter.ReadPower_dBm(); }
    }
}
