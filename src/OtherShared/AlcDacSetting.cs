/*
 * Sets a DAC latch on the DUT after clipping the value to its limits and rounding it to its
 * resolution. The write is bracketed by setting the ALC integrator-hold latch to 0 and then 1. If
 * that hold latch was locked, it is unlocked for the writes and locked again afterwards.
 */
using System;

using Agilent.TMFramework.InstrumentIO;
using Agilent.TMFramework.Instruments;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.OtherShared
{
    public class AlcDacSetting : Agilent.CalTest.Common.CommonTypes.DacSetting
    {
        private SlugNames mNames;
        ISlugAdjustment mSlug;
        public AlcDacSetting(ISlugAdjustment instrument, String settingName,
            double setting, double settingLowerLimit, double settingUpperLimit,
            double settingResolution)
            : base(instrument, settingName, setting, settingLowerLimit,
            settingUpperLimit, settingResolution)
        {
            mInstrument = instrument;
            mSlug = instrument;
            mNames = SlugUtilities.GetNames(instrument);
        }

        /// <summary>
        /// a method to prevent reading a range table glitch when changing settings
        /// </summary>
        /// <param name="setting"></param>
        public override void ApplySetting(double setting)
        {
            double localSetting = 0;

            // Clip the setting within the limits
            localSetting = MiscUtils.clip(setting, this.SettingLowerLimit, this.SettingUpperLimit);

            // Apply the resolution rounding
            localSetting = MiscUtils.applyResolution(localSetting, this.SettingResolution);

            // The lock state is read first so the latch is only relocked if it was locked on
            // entry.
            bool state = mSlug.LockLatchState(mNames.AlcIntHoldLatchName);
            if (state)
            {
                mSlug.UnlockLatch(mNames.AlcIntHoldLatchName);
            }
            // Hold goes to 0 before the DAC write and back to 1 after it; this order brackets the
            // change.
            mInstrument.WriteLatch(mNames.AlcIntHoldLatchName, 0);
            mInstrument.WriteLatch(this.SettingName, localSetting.ToString());
            mInstrument.WriteLatch(mNames.AlcIntHoldLatchName, 1);
            if (state)
            {
                mSlug.LockLatch(mNames.AlcIntHoldLatchName);
            }

            // Set the setting value to compensate for the rounding.
            this.SettingValue = localSetting;
        }
    }
}
