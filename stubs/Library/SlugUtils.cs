// Stands in for the slug utility library: unit names, unit helpers, ALC attenuators and IQ delta measurements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.SlugUtils
{
    /// <summary>
    /// The unit's latch, array and ABUS node names.
    /// </summary>
    public class SlugNames
    {
        public SlugNames(double minFreqMhz)
        {
            MinFreqMhz = minFreqMhz;
        }

        public double MinFreqMhz { get; private set; }
        public string AT12AttenName { get { return "AT12AttenName"; } }
        public string AT12AttenOpenLoopName { get { return "AT12AttenOpenLoopName"; } }
        public string AT1DefaultArrayName { get { return "AT1DefaultArrayName"; } }
        public string AT2DefaultArrayName { get { return "AT2DefaultArrayName"; } }
        public string AT3AttenName { get { return "AT3AttenName"; } }
        public string AT3AttenOpenLoopName { get { return "AT3AttenOpenLoopName"; } }
        public string AT3DefaultArrayName { get { return "AT3DefaultArrayName"; } }
        public string Abus2_5VRef_Neg { get { return "Abus2_5VRef_Neg"; } }
        public string Abus2_5VRef_Pos { get { return "Abus2_5VRef_Pos"; } }
        public string AbusALCDet { get { return "AbusALCDet"; } }
        public string AbusALCLogger { get { return "AbusALCLogger"; } }
        public string AbusAT3Detector { get { return "AbusAT3Detector"; } }
        public string AbusAlcIntegrator { get { return "AbusAlcIntegrator"; } }
        public string AbusCorrArrayName { get { return "AbusCorrArrayName"; } }
        public string AbusDetector { get { return "AbusDetector"; } }
        public string AbusGround { get { return "AbusGround"; } }
        public string AbusI { get { return "AbusI"; } }
        public string AbusIBar { get { return "AbusIBar"; } }
        public string AbusModDetector { get { return "AbusModDetector"; } }
        public string AbusModulator { get { return "AbusModulator"; } }
        public string AbusQ { get { return "AbusQ"; } }
        public string AbusQBar { get { return "AbusQBar"; } }
        public string AbusSynthDetector { get { return "AbusSynthDetector"; } }
        public string AbusVCOTune { get { return "AbusVCOTune"; } }
        public string AlcBoostArrayName { get { return "AlcBoostArrayName"; } }
        public string AlcIntHoldLatchName { get { return "AlcIntHoldLatchName"; } }
        public string AlcModOffsetDacName { get { return "AlcModOffsetDacName"; } }
        public string AlcOpenLoopLatchHi { get { return "AlcOpenLoopLatchHi"; } }
        public string AlcRefDacName { get { return "AlcRefDacName"; } }
        public string AlcSpeedupLatchName { get { return "AlcSpeedupLatchName"; } }
        public string AttenBaseArrayName { get { return "AttenBaseArrayName"; } }
        public string AttenFlatnessArrayName { get { return "AttenFlatnessArrayName"; } }
        public string AttenLatchName { get { return "AttenLatchName"; } }
        public string AttenRouting { get { return "AttenRouting"; } }
        public string AttenSelectionArrayName { get { return "AttenSelectionArrayName"; } }
        public string BulkRDacArrayName { get { return "BulkRDacArrayName"; } }
        public string BulkRDacNAme { get { return "BulkRDacNAme"; } }
        public string DetOffDacName { get { return "DetOffDacName"; } }
        public string DetectorArrayName { get { return "DetectorArrayName"; } }
        public string DetectorOffsetDacArrayName { get { return "DetectorOffsetDacArrayName"; } }
        public string FrequencyIndexArrayName { get { return "FrequencyIndexArrayName"; } }
        public string IGainDacCorrArrayName { get { return "IGainDacCorrArrayName"; } }
        public string IGainDacName { get { return "IGainDacName"; } }
        public string IOffsetArrayName { get { return "IOffsetArrayName"; } }
        public string IOffsetDacName { get { return "IOffsetDacName"; } }
        public string IQFeldsparGainRatio { get { return "IQFeldsparGainRatio"; } }
        public string IQFrequencyIndexArrayName { get { return "IQFrequencyIndexArrayName"; } }
        public string IQGainImbalanceArrayName { get { return "IQGainImbalanceArrayName"; } }
        public string IQPrelevelRefArrayName { get { return "IQPrelevelRefArrayName"; } }
        public string IQQuadDacName { get { return "IQQuadDacName"; } }
        public string IQQuadratureArrayName { get { return "IQQuadratureArrayName"; } }
        public string IQVirtualGain { get { return "IQVirtualGain"; } }
        public string KVArrayName { get { return "KVArrayName"; } }
        public string LogOffDacName { get { return "LogOffDacName"; } }
        public string LogOffsetDacArrayName { get { return "LogOffsetDacArrayName"; } }
        public string ModBiasDacArrayName { get { return "ModBiasDacArrayName"; } }
        public string ModBiasDacArrayOpenLoopName { get { return "ModBiasDacArrayOpenLoopName"; } }
        public string ModOffsetNomArrayName { get { return "ModOffsetNomArrayName"; } }
        public string ModOffsetNomArrayOpenLoopName { get { return "ModOffsetNomArrayOpenLoopName"; } }
        public string NomVernierPowerArrayName { get { return "NomVernierPowerArrayName"; } }
        public string PrelevelDacName { get { return "PrelevelDacName"; } }
        public string QGainDacCorrArrayName { get { return "QGainDacCorrArrayName"; } }
        public string QGainDacName { get { return "QGainDacName"; } }
        public string QOffsetArrayName { get { return "QOffsetArrayName"; } }
        public string QOffsetDacName { get { return "QOffsetDacName"; } }
        public string RefDacArrayName { get { return "RefDacArrayName"; } }
        public string RefDacAtNomVernArrayName { get { return "RefDacAtNomVernArrayName"; } }
        public string RefDacBaseArrayName { get { return "RefDacBaseArrayName"; } }
        public string SW15Latch { get { return "SW15Latch"; } }
        public string SW3Latch { get { return "SW3Latch"; } }
        public string T1DefaultArrayName { get { return "T1DefaultArrayName"; } }
        public string T2DefaultArrayName { get { return "T2DefaultArrayName"; } }
        public string TCArrayName { get { return "TCArrayName"; } }
        public string TCLatchName { get { return "TCLatchName"; } }
        public string VCOIndexArrayName { get { return "VCOIndexArrayName"; } }
    }

    public delegate double DeltaMeasDelegate(ISlugAdjustment dut, AbusMeas abusMeas, double scale);

    public static class Slug4VM
    {
        public enum Sw { OPEN, CLOSE }
    }

    public static class SlugUtilities
    {
        public static SlugNames GetNames(ISlugAdjustment dut) { return new SlugNames(dut.MinFrequency_MHz); }

        public static void AlcOpen(bool open, ISlugAdjustment dut)
        {
            dut.AlcOpen = open;
        }

        public static void RailIQOffsets(ISlugAdjustment dut)
        {
            SlugNames names = GetNames(dut);
            dut.WriteLatch(names.IOffsetDacName, 1023);
            dut.WriteLatch(names.QOffsetDacName, 1023);
        }

        public static void NullIQOffsets(ISlugAdjustment dut)
        {
            SlugNames names = GetNames(dut);
            dut.WriteLatch(names.IOffsetDacName, 0);
            dut.WriteLatch(names.QOffsetDacName, 0);
        }

        /// <summary>
        /// Sets the IQ circle point (1..4 at 0, 90, 180, 270 degrees, 5..8 at 45, 135, 225, 315) and the
        /// virtual gain, then waits delay_ms.
        /// </summary>
        public static void IqCirclePoint(ISlugAdjustment dut, int point, int delay_ms, double scale)
        {
            dut.WriteLatch("IQCirclePoint", point);
            dut.WriteLatch(GetNames(dut).IQVirtualGain, scale);
            MiscUtils.sleep(delay_ms);
        }

        public static double IqQuadImbDeltaMeas(ISlugAdjustment dut, AbusMeas abusMeas, double scale)
        {
            double delta = MeasAtPoint(dut, abusMeas, scale, 5) + MeasAtPoint(dut, abusMeas, scale, 7)
                - MeasAtPoint(dut, abusMeas, scale, 6) - MeasAtPoint(dut, abusMeas, scale, 8);
            IqCirclePoint(dut, 1, 0, scale);
            return delta;
        }

        public static double IqGainImbDeltaMeas(ISlugAdjustment dut, AbusMeas abusMeas, double scale)
        {
            double delta = MeasAtPoint(dut, abusMeas, scale, 1) + MeasAtPoint(dut, abusMeas, scale, 3)
                - MeasAtPoint(dut, abusMeas, scale, 2) - MeasAtPoint(dut, abusMeas, scale, 4);
            IqCirclePoint(dut, 1, 0, scale);
            return delta;
        }

        public static double IqIOffsetDeltaMeas(ISlugAdjustment dut, AbusMeas abusMeas, double scale)
        {
            double delta = MeasAtPoint(dut, abusMeas, scale, 1) - MeasAtPoint(dut, abusMeas, scale, 3);
            IqCirclePoint(dut, 1, 0, scale);
            return delta;
        }

        public static double IqQOffsetDeltaMeas(ISlugAdjustment dut, AbusMeas abusMeas, double scale)
        {
            double delta = MeasAtPoint(dut, abusMeas, scale, 2) - MeasAtPoint(dut, abusMeas, scale, 4);
            IqCirclePoint(dut, 1, 0, scale);
            return delta;
        }

        private static double MeasAtPoint(ISlugAdjustment dut, AbusMeas abusMeas, double scale, int point)
        {
            IqCirclePoint(dut, point, 0, scale);
            return abusMeas.MakeMeas();
        }

        /// <summary>
        /// Writes one line `i,value` per element.
        /// </summary>
        public static void WriteCalArrayToFile(ISlugAdjustment dut, string path, List<double> array)
        {
            List<string> lines = new List<string>();
            for (int i = 0; i < array.Count; i++)
                lines.Add(i.ToString(CultureInfo.InvariantCulture) + "," + array[i].ToString("R", CultureInfo.InvariantCulture));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Writes one line `row,v0,v1,...` per row.
        /// </summary>
        public static void WriteCalArrayToFile(ISlugAdjustment dut, string path, List<List<double>> array)
        {
            List<string> lines = new List<string>();
            for (int row = 0; row < array.Count; row++)
            {
                StringBuilder line = new StringBuilder(row.ToString(CultureInfo.InvariantCulture));
                foreach (double value in array[row])
                    line.Append(',').Append(value.ToString("R", CultureInfo.InvariantCulture));
                lines.Add(line.ToString());
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Reads a file written by WriteCalArrayToFile and writes the fields after the first of every line,
        /// in order, as the named cal array.
        /// </summary>
        public static void DownloadDefaultArray(ISlugAdjustment dut, string fileName, string arrayName)
        {
            List<double> values = new List<double>();
            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] fields = line.Split(',');
                for (int i = 1; i < fields.Length; i++)
                    values.Add(double.Parse(fields[i], CultureInfo.InvariantCulture));
            }
            dut.WriteCalArray(arrayName, values);
        }
    }

    /// <summary>
    /// One ALC attenuator: a setting in attenuation steps (0 = no attenuation) whose unit latch holds
    /// the inverted value, maximum - setting.
    /// </summary>
    public class AlcAttenuator : Setting
    {
        private ISlugAdjustment mDut;

        public AlcAttenuator(ISlugAdjustment dut, string latchName, double maxSetting, double dBperBit)
            : base(latchName, 0, 0, maxSetting, 1)
        {
            mDut = dut;
            this.dBperBit = dBperBit;
        }

        public double dBperBit { get; private set; }
        public double InvSettingValue { get { return SettingUpperLimit - SettingValue; } }

        public override void ApplySetting(double setting)
        {
            double value = MiscUtils.applyResolution(MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit), SettingResolution);
            mDut.WriteLatch(SettingName, SettingUpperLimit - value);
            SettingValue = value;
        }

        public override double ReadSetting()
        {
            return SettingUpperLimit - mDut.ReadLatch(SettingName);
        }
    }

    /// <summary>
    /// One attenuator's place in an attenuator state: its setting, hard limits, the range the search
    /// prefers (recommended) and its dB per step.
    /// </summary>
    public class AttenSetting
    {
        public double setting;
        public double minSetting;
        public double maxSetting;
        public double minRecomendedSetting;
        public double maxRecomendedSetting;
        public double dBperBit;

        public AttenSetting(AlcAttenuator attenuator)
        {
            setting = attenuator.SettingValue;
            minSetting = attenuator.SettingLowerLimit;
            maxSetting = attenuator.SettingUpperLimit;
            minRecomendedSetting = minSetting;
            maxRecomendedSetting = maxSetting;
            dBperBit = attenuator.dBperBit;
        }

        public double dB()
        {
            return setting * dBperBit;
        }

        public AttenSetting Copy()
        {
            return (AttenSetting)MemberwiseClone();
        }
    }

    /// <summary>
    /// The settings of the five ALC attenuators, with their limits.
    /// </summary>
    public class AttenState
    {
        public AttenState(AlcAttenuator at1, AlcAttenuator at2, AlcAttenuator at3, AlcAttenuator t1, AlcAttenuator t2)
            : this(new AttenSetting(at1), new AttenSetting(at2), new AttenSetting(at3), new AttenSetting(t1), new AttenSetting(t2))
        {
        }

        private AttenState(AttenSetting at1, AttenSetting at2, AttenSetting at3, AttenSetting t1, AttenSetting t2)
        {
            AT1 = at1;
            AT2 = at2;
            AT3 = at3;
            T1 = t1;
            T2 = t2;
        }

        public AttenSetting AT1 { get; private set; }
        public AttenSetting AT2 { get; private set; }
        public AttenSetting AT3 { get; private set; }
        public AttenSetting T1 { get; private set; }
        public AttenSetting T2 { get; private set; }

        public double first3AttensdB()
        {
            return AT1.dB() + AT2.dB() + AT3.dB();
        }

        public double TotalAttendB()
        {
            return first3AttensdB() + T1.dB() + T2.dB();
        }

        /// <summary>
        /// Takes the other state's five settings; the limits stay.
        /// </summary>
        public void CopySettings(AttenState other)
        {
            AT1.setting = other.AT1.setting;
            AT2.setting = other.AT2.setting;
            AT3.setting = other.AT3.setting;
            T1.setting = other.T1.setting;
            T2.setting = other.T2.setting;
        }

        public AttenState Copy()
        {
            return new AttenState(AT1.Copy(), AT2.Copy(), AT3.Copy(), T1.Copy(), T2.Copy());
        }
    }

    /// <summary>
    /// The unit's five ALC attenuators AT1 (4 dB a step), AT2 (2 dB), AT3 (0.25 dB), T1 and T2 (1 dB),
    /// with their default settings per frequency index and the searches that level the ALC with them.
    /// </summary>
    public class SlugAlcUtilities
    {
        // Below this frequency (the het band) the caller counts only AT1..AT3 toward the attenuation.
        private const double HetBandTop_MHz = 375;

        private ISlugAdjustment mDut;
        private SlugNames mNames;

        public SlugAlcUtilities(ISlugAdjustment dut)
        {
            mDut = dut;
            mNames = SlugUtilities.GetNames(dut);
            AT1 = new AlcAttenuator(dut, "AT1", 7, 4);
            AT2 = new AlcAttenuator(dut, "AT2", 7, 2);
            AT3 = new AlcAttenuator(dut, "AT3", 255, 0.25);
            T1 = new AlcAttenuator(dut, "T1", 3, 1);
            T2 = new AlcAttenuator(dut, "T2", 3, 1);
        }

        public AlcAttenuator AT1 { get; private set; }
        public AlcAttenuator AT2 { get; private set; }
        public AlcAttenuator AT3 { get; private set; }
        public AlcAttenuator T1 { get; private set; }
        public AlcAttenuator T2 { get; private set; }

        /// <summary>
        /// Applies the default settings at freqIndex; open loop puts 5 dB more on AT3.
        /// </summary>
        public AttenState DefaultALCAttens(int freqIndex, bool closedLoop)
        {
            ApplyDefaults(freqIndex, closedLoop ? 0 : 5);
            return new AttenState(AT1, AT2, AT3, T1, T2);
        }

        /// <summary>
        /// Applies the defaults at the frequency index nearest freq_MHz, with AT3 lowered by the dB the
        /// reference DAC sits above its mid value (50 counts a dB from 2048).
        /// </summary>
        public void SetupALCAttens(double freq_MHz, double refDac)
        {
            List<double> freqs = mDut.GetCalArray(mNames.FrequencyIndexArrayName);
            int nearest = 0;
            for (int i = 1; i < freqs.Count; i++)
            {
                if (Math.Abs(freqs[i] - freq_MHz) < Math.Abs(freqs[nearest] - freq_MHz))
                    nearest = i;
            }
            ApplyDefaults(nearest, -(refDac - 2048) / 50);
        }

        /// <summary>
        /// Drives the ALC integrator to 0 V with AT3. If AT3 runs out at no attenuation while the unit is
        /// still unleveled, all five attenuators go to 0.
        /// </summary>
        public void MinimizeIntV(double refDac)
        {
            AbusMeas intV = new AbusMeas(mDut, mNames.AbusAlcIntegrator, 0, 0, 0, 1);
            // The integrator rises about 1 V for 4 dB more attenuation; the search relearns it.
            MinimizeOffsetIteration iteration = new MinimizeOffsetIteration("Minimize Int V", AT3, intV, AT3.ReadSetting(), 0, AT3.dBperBit / 4, 0.1, 0, 10);
            int steps, result;
            IterationRoutines.minimizeOffset(iteration, out steps, out result);
            if (result == 1 && AT3.SettingValue == AT3.SettingLowerLimit && mDut.unleveled)
                zeroAttenState();
        }

        /// <summary>
        /// Writes the TC latch with the TC array's value at freqIndex.
        /// </summary>
        public void SetTCDac(ISlugAdjustment dut, int freqIndex, int attenStep)
        {
            dut.WriteLatch(mNames.TCLatchName, dut.GetCalArray(mNames.TCArrayName)[freqIndex]);
        }

        /// <summary>
        /// A copy of start whose attenuation is targetAtten_dB (AT1..AT3 only in the het band, all five
        /// elsewhere; T1 and T2 keep their settings). AT3 takes the change within its recommended range,
        /// the rest goes to AT2, then AT1; what they can't take AT3 takes up to its limits. attensMaxed is
        /// set when even that can't reach the target.
        /// </summary>
        public AttenState FindBestState(double targetAtten_dB, AttenState start, int freqIndex, ref bool attensMaxed)
        {
            AttenState state = start.Copy();
            bool hetBand = mDut.GetCalArray(mNames.FrequencyIndexArrayName)[freqIndex] < HetBandTop_MHz;
            double first3_dB = targetAtten_dB - (hetBand ? 0 : state.T1.dB() + state.T2.dB());
            AttenSetting at3 = state.AT3;
            foreach (AttenSetting other in new AttenSetting[] { state.AT2, state.AT1 })
            {
                double needed = Math.Round((first3_dB - state.AT1.dB() - state.AT2.dB()) / at3.dBperBit);
                double excess_dB = 0;
                if (needed > at3.maxRecomendedSetting)
                    excess_dB = (needed - at3.maxRecomendedSetting) * at3.dBperBit;
                else if (needed < at3.minRecomendedSetting)
                    excess_dB = (needed - at3.minRecomendedSetting) * at3.dBperBit;
                double steps = excess_dB > 0 ? Math.Ceiling(excess_dB / other.dBperBit) : Math.Floor(excess_dB / other.dBperBit);
                other.setting = MiscUtils.clip(other.setting + steps, other.minSetting, other.maxSetting);
            }
            double at3Setting = Math.Round((first3_dB - state.AT1.dB() - state.AT2.dB()) / at3.dBperBit);
            at3.setting = MiscUtils.clip(at3Setting, at3.minSetting, at3.maxSetting);
            if (at3.setting != at3Setting)
                attensMaxed = true;
            return state;
        }

        public void ApplyAttenState(AttenState state)
        {
            AT1.ApplySetting(state.AT1.setting);
            AT2.ApplySetting(state.AT2.setting);
            AT3.ApplySetting(state.AT3.setting);
            T1.ApplySetting(state.T1.setting);
            T2.ApplySetting(state.T2.setting);
        }

        public void zeroAttenState()
        {
            AT1.ApplySetting(0);
            AT2.ApplySetting(0);
            AT3.ApplySetting(0);
            T1.ApplySetting(0);
            T2.ApplySetting(0);
        }

        /// <summary>
        /// Applies the five default arrays at freqIndex, AT3 moved by at3Offset_dB.
        /// </summary>
        private void ApplyDefaults(int freqIndex, double at3Offset_dB)
        {
            AT1.ApplySetting(mDut.GetCalArray(mNames.AT1DefaultArrayName)[freqIndex]);
            AT2.ApplySetting(mDut.GetCalArray(mNames.AT2DefaultArrayName)[freqIndex]);
            AT3.ApplySetting(mDut.GetCalArray(mNames.AT3DefaultArrayName)[freqIndex] + at3Offset_dB / AT3.dBperBit);
            T1.ApplySetting(mDut.GetCalArray(mNames.T1DefaultArrayName)[freqIndex]);
            T2.ApplySetting(mDut.GetCalArray(mNames.T2DefaultArrayName)[freqIndex]);
        }
    }

    /// <summary>
    /// An IQ delta measurement: its delegate reads the ABUS measurement at IQ circle points; the result
    /// is clipped to the limits. Its averages and delay are passed on to the ABUS measurement.
    /// </summary>
    public class SlugIQDeltaMeas : Meas
    {
        private ISlugAdjustment mDut;
        private AbusMeas mAbusMeas;
        private DeltaMeasDelegate mDeltaMeas;
        private double mLowLimit;
        private double mHighLimit;
        private double mScaleFactor;

        public SlugIQDeltaMeas(ISlugAdjustment dut, string name, AbusMeas abusMeas, DeltaMeasDelegate deltaMeas, double tolerance, double lowLimit, double highLimit, double scaleFactor)
        {
            mDut = dut;
            mAbusMeas = abusMeas;
            mDeltaMeas = deltaMeas;
            mLowLimit = lowLimit;
            mHighLimit = highLimit;
            mScaleFactor = scaleFactor;
            MeasNumAverages = abusMeas.MeasNumAverages;
            MeasDelay_ms = abusMeas.MeasDelay_ms;
        }

        public override double MakeMeas()
        {
            mAbusMeas.MeasNumAverages = MeasNumAverages;
            mAbusMeas.MeasDelay_ms = MeasDelay_ms;
            MeasValue = MiscUtils.clip(mDeltaMeas(mDut, mAbusMeas, mScaleFactor), mLowLimit, mHighLimit);
            return MeasValue;
        }
    }
}
