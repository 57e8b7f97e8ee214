// Stands in for the cal-test library's settings, measurements and the offset-minimizing iteration.
using System;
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

    public class DacSetting : Setting
    {
        protected ISourceAdjustment mInstrument;

        public DacSetting(ISourceAdjustment instrument, string settingName, double setting, double settingLowerLimit, double settingUpperLimit, double settingResolution)
            : base(settingName, setting, settingLowerLimit, settingUpperLimit, settingResolution)
        {
            mInstrument = instrument;
        }

        public override void ApplySetting(double setting) { throw new NotImplementedException(); }
        public override double ReadSetting() { throw new NotImplementedException(); }
    }

    public abstract class Meas
    {
        public int MeasNumAverages { get; set; }
        public int MeasDelay_ms { get; set; }
        public double MeasValue { get; set; }
        public abstract double MakeMeas();
    }

    public class AbusMeas : Meas
    {
        public AbusMeas(ISourceAdjustment instrument, string abusName, double tolerance, int measDelay_ms, int measPeriod_ms, int measNumAverages) { throw new NotImplementedException(); }
        public override double MakeMeas() { throw new NotImplementedException(); }
        public void zeroAbus() { throw new NotImplementedException(); }
    }

    public class SpecAnalyzerMeas : Meas
    {
        public SpecAnalyzerMeas(ISpectrumAnalyzer sa, string name, double tolerance, int attenuation_dB, int preselector, bool a6, string a7, string a8) { throw new NotImplementedException(); }
        public override double MakeMeas() { throw new NotImplementedException(); }
        public double MakeSettledMeas(double tolerance, int n) { throw new NotImplementedException(); }
    }

    public class PowerMeterMeas : Meas
    {
        public PowerMeterMeas(IPowerMeter pm, string name, double range_dBm, bool lowBand, int measDelay) { throw new NotImplementedException(); }
        public override double MakeMeas() { throw new NotImplementedException(); }
        public double MakeMeas(double freq_MHz) { throw new NotImplementedException(); }
    }

    public class MinimizeOffsetIteration
    {
        public MinimizeOffsetIteration(string name, Setting setting, Meas meas, double currentSetting, double currentMeas, double initialSlope, double tolerance, double firstStep, int maxIterations) { throw new NotImplementedException(); }
        public double SettingValue { get; set; }
        public double SettingLowerLimit { get { throw new NotImplementedException(); } }
        public double SettingUpperLimit { get { throw new NotImplementedException(); } }
        public double MeasValue { get; set; }
        public int MeasDelay_ms { get; set; }
        public double Tolerance { get; set; }
        public double Slope { get; set; }
        public double DesiredMeas { get; set; }
        public int NumIterations { get; set; }
        public Meas MeasObj { get; private set; }
        public void ApplySetting(double setting) { throw new NotImplementedException(); }
        public double ReadSetting() { throw new NotImplementedException(); }
        public double MakeMeas() { throw new NotImplementedException(); }
    }

    public static class IterationRoutines
    {
        public static bool minimizeOffset(MinimizeOffsetIteration iteration, out int steps, out int result) { throw new NotImplementedException(); }
    }
}
