// Stands in for the power meter's driver: a simulated meter on the bench.
using System;
using System.Collections.Generic;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers
{
    public class PowerMeterDriver : IPowerMeter
    {
        public PowerMeterDriver(IDirectIO io)
        {
        }

        public bool OperationComplete() { throw new NotImplementedException(); }
        public bool OperationComplete(int timeout) { throw new NotImplementedException(); }
        public double Frequency_MHz { set { throw new NotImplementedException(); } }
        public void SetAveragingToAuto() { throw new NotImplementedException(); }
        public int Resolution { set { throw new NotImplementedException(); } }
        public int ReadingsPerSecond { set { throw new NotImplementedException(); } }
        public int NumAverages { set { throw new NotImplementedException(); } }
        public bool IsDualRange { get { throw new NotImplementedException(); } }
        public void ZeroMeter() { throw new NotImplementedException(); }
        public double ReadPower_dBm() { throw new NotImplementedException(); }
    }
}
