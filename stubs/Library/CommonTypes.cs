// Stands in for the cal-test library's settings, measurements and the offset-minimizing iteration.
using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    public abstract class Setting
    {
        protected Setting(string settingName, double setting, double settingLowerLimit, double settingUpperLimit, double settingResolution)
        {
            SettingName = settingName;
            SettingValue = setting;
            SettingLowerLimit = settingLowerLimit;
            SettingUpperLimit = settingUpperLimit;
            SettingResolution = settingResolution;
        }

        public string SettingName { get; private set; }
        public double SettingValue { get; protected set; }
        public double SettingLowerLimit { get; private set; }
        public double SettingUpperLimit { get; private set; }
        public double SettingResolution { get; private set; }

        public abstract void ApplySetting(double setting);
        public abstract double ReadSetting();
    }

    /// <summary>
    /// A DAC of the unit: a setting written to the latch named SettingName.
    /// </summary>
    public class DacSetting : Setting
    {
        protected ISourceAdjustment mInstrument;

        public DacSetting(ISourceAdjustment instrument, string settingName, double setting, double settingLowerLimit, double settingUpperLimit, double settingResolution)
            : base(settingName, setting, settingLowerLimit, settingUpperLimit, settingResolution)
        {
            mInstrument = instrument;
        }

        public override void ApplySetting(double setting)
        {
            double value = MiscUtils.applyResolution(MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit), SettingResolution);
            mInstrument.WriteLatch(SettingName, value);
            SettingValue = value;
        }

        public override double ReadSetting()
        {
            return ((ISlugAdjustment)mInstrument).ReadLatch(SettingName);
        }
    }

    public abstract class Meas
    {
        public int MeasNumAverages { get; set; }
        public int MeasDelay_ms { get; set; }
        public double MeasValue { get; set; }
        public abstract double MakeMeas();
    }

    /// <summary>
    /// A reading of one ABUS node of the unit, less the zero taken by zeroAbus.
    /// </summary>
    public class AbusMeas : Meas
    {
        private ISlugAdjustment mSlug;
        private string mAbusName;
        private double mZero;

        public AbusMeas(ISourceAdjustment instrument, string abusName, double tolerance, int measDelay_ms, int measPeriod_ms, int measNumAverages)
        {
            mSlug = (ISlugAdjustment)instrument;
            mAbusName = abusName;
            MeasDelay_ms = measDelay_ms;
            MeasNumAverages = measNumAverages;
        }

        public override double MakeMeas()
        {
            MiscUtils.sleep(MeasDelay_ms);
            MeasValue = mSlug.ReadAbus(mAbusName, MeasNumAverages, 0, 1.0) - mZero;
            return MeasValue;
        }

        public void zeroAbus()
        {
            mZero = 0;
            mZero = MakeMeas();
        }
    }

    public class SpecAnalyzerMeas : Meas
    {
        private ISpectrumAnalyzer mSA;

        public SpecAnalyzerMeas(ISpectrumAnalyzer sa, string name, double tolerance, int attenuation_dB, int preselector, bool a6, string a7, string a8)
        {
            mSA = sa;
        }

        public override double MakeMeas()
        {
            MeasValue = mSA.ReadPower_dBm();
            return MeasValue;
        }

        /// <summary>
        /// Reads until two readings in a row agree within tolerance, at most n readings.
        /// </summary>
        public double MakeSettledMeas(double tolerance, int n)
        {
            double last = MakeMeas();
            for (int i = 1; i < n; i++)
            {
                double reading = MakeMeas();
                if (Math.Abs(reading - last) <= tolerance)
                    break;
                last = reading;
            }
            return MeasValue;
        }
    }

    public class PowerMeterMeas : Meas
    {
        private IPowerMeter mPowerMeter;

        public PowerMeterMeas(IPowerMeter pm, string name, double range_dBm, bool lowBand, int measDelay)
        {
            mPowerMeter = pm;
            MeasDelay_ms = measDelay;
        }

        public override double MakeMeas()
        {
            MiscUtils.sleep(MeasDelay_ms);
            MeasValue = mPowerMeter.ReadPower_dBm();
            return MeasValue;
        }

        public double MakeMeas(double freq_MHz)
        {
            mPowerMeter.Frequency_MHz = freq_MHz;
            return MakeMeas();
        }
    }

    /// <summary>
    /// A setting and the measurement it drives, for IterationRoutines.minimizeOffset. SettingValue is
    /// where the next iteration starts; it follows every ApplySetting.
    /// </summary>
    public class MinimizeOffsetIteration
    {
        private Setting mSetting;

        public MinimizeOffsetIteration(string name, Setting setting, Meas meas, double currentSetting, double currentMeas, double initialSlope, double tolerance, double firstStep, int maxIterations)
        {
            mSetting = setting;
            MeasObj = meas;
            SettingValue = currentSetting;
            MeasValue = currentMeas;
            Slope = initialSlope;
            Tolerance = tolerance;
            FirstStep = firstStep;
            MaxIterations = maxIterations;
        }

        public double SettingValue { get; set; }
        public double SettingLowerLimit { get { return mSetting.SettingLowerLimit; } }
        public double SettingUpperLimit { get { return mSetting.SettingUpperLimit; } }
        internal double SettingResolution { get { return mSetting.SettingResolution; } }
        public double MeasValue { get; set; }
        public int MeasDelay_ms { get { return MeasObj.MeasDelay_ms; } set { MeasObj.MeasDelay_ms = value; } }
        public double Tolerance { get; set; }
        public double Slope { get; set; }
        internal double FirstStep { get; set; }
        internal int MaxIterations { get; set; }
        public double DesiredMeas { get; set; }
        public int NumIterations { get; set; }
        public Meas MeasObj { get; private set; }

        public void ApplySetting(double setting)
        {
            mSetting.ApplySetting(setting);
            SettingValue = mSetting.SettingValue;
        }

        public double ReadSetting()
        {
            return mSetting.ReadSetting();
        }

        public double MakeMeas()
        {
            MeasValue = MeasObj.MakeMeas();
            return MeasValue;
        }
    }

    public static class IterationRoutines
    {
        /// <summary>
        /// Secant search: from SettingValue, steps the setting until the measurement is within Tolerance
        /// of DesiredMeas. result is 0 when it met the tolerance, 1 when a setting limit stopped it and 2
        /// when MaxIterations ran out; steps counts the setting changes. The slope is relearned from every
        /// step, so a start slope of the wrong size or sign only costs a step.
        /// </summary>
        public static bool minimizeOffset(MinimizeOffsetIteration iteration, out int steps, out int result)
        {
            double resolution = iteration.SettingResolution;
            bool slopeMeasured = false;
            bool limited = false;
            steps = 0;
            iteration.ApplySetting(iteration.SettingValue);
            iteration.MakeMeas();
            while (Math.Abs(iteration.MeasValue - iteration.DesiredMeas) > iteration.Tolerance && steps < iteration.MaxIterations)
            {
                double step;
                if (iteration.Slope != 0)
                    step = -(iteration.MeasValue - iteration.DesiredMeas) / iteration.Slope;
                else if (iteration.FirstStep != 0)
                    step = iteration.FirstStep;
                else
                    step = 10 * resolution;

                double setting = iteration.SettingValue;
                double next = NextSetting(iteration, setting, step);
                if (Math.Abs(next - setting) < resolution / 2 && !slopeMeasured)
                    next = NextSetting(iteration, setting, -step);   // the slope is only a guess: try the other way
                if (Math.Abs(next - setting) < resolution / 2)
                {
                    limited = true;
                    break;
                }

                double meas = iteration.MeasValue;
                iteration.ApplySetting(next);
                steps++;
                iteration.MakeMeas();
                if (iteration.SettingValue != setting && iteration.MeasValue != meas)
                {
                    iteration.Slope = (iteration.MeasValue - meas) / (iteration.SettingValue - setting);
                    slopeMeasured = true;
                }
            }

            iteration.NumIterations = steps;
            if (Math.Abs(iteration.MeasValue - iteration.DesiredMeas) <= iteration.Tolerance)
                result = 0;
            else if (limited)
                result = 1;
            else
                result = 2;
            return result == 0;
        }

        /// <summary>
        /// setting + step within the limits, on the resolution, and at least one resolution step away
        /// unless a limit is in the way.
        /// </summary>
        private static double NextSetting(MinimizeOffsetIteration iteration, double setting, double step)
        {
            double resolution = iteration.SettingResolution;
            if (Math.Abs(step) < resolution)
                step = Math.Sign(step) * resolution;
            return MiscUtils.applyResolution(MiscUtils.clip(setting + step, iteration.SettingLowerLimit, iteration.SettingUpperLimit), resolution);
        }
    }
}
