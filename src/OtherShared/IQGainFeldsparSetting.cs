/*
 * Declares a Setting named IQGainFeldsparSetting, whose constructor passes the given starting
 * value to the Setting base along with the fixed values -85e-3, 85e-3 and 25e-6, which sit on
 * either side of zero at equal size.
 */
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.OtherShared
{
    class IQGainFeldsparSetting : Setting
    {
        public IQGainFeldsparSetting(ISlugAdjustment instrument, double setting)
            : base("IQGainFeldsparSetting",  setting, -85e-3, 85e-3, 25e-6)
        {
        }

        public override void ApplySetting(double setting)
        {
            throw new NotImplementedException(SettingName + ".ApplySetting not implimented");
        }

        public override double ReadSetting()
        {
            throw new NotImplementedException(SettingName + ".ReadSetting() not implimented");
        }
    }
}
