// Stands in for the slug utility library: unit names, unit helpers, ALC attenuators and IQ delta measurements.
using System;
using System.Collections.Generic;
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
        public string VCOIndexArrayName { get { return "VCOIndexArrayName"; } }    }

    public delegate double DeltaMeasDelegate(ISlugAdjustment dut, AbusMeas abusMeas, double scale);

    public static class Slug4VM
    {
        public enum Sw { OPEN, CLOSE }
    }

    public static class SlugUtilities
    {
        public static SlugNames GetNames(ISlugAdjustment dut) { return new SlugNames(dut.MinFrequency_MHz); }
        public static void AlcOpen(bool open, ISlugAdjustment dut) { throw new NotImplementedException(); }
        public static void RailIQOffsets(ISlugAdjustment dut) { throw new NotImplementedException(); }
        public static void NullIQOffsets(ISlugAdjustment dut) { throw new NotImplementedException(); }
        public static void IqCirclePoint(ISlugAdjustment dut, int point, int delay_ms, double scale) { throw new NotImplementedException(); }
        public static double IqQuadImbDeltaMeas(ISlugAdjustment dut, AbusMeas abusMeas, double scale) { throw new NotImplementedException(); }
        public static double IqGainImbDeltaMeas(ISlugAdjustment dut, AbusMeas abusMeas, double scale) { throw new NotImplementedException(); }
        public static double IqIOffsetDeltaMeas(ISlugAdjustment dut, AbusMeas abusMeas, double scale) { throw new NotImplementedException(); }
        public static double IqQOffsetDeltaMeas(ISlugAdjustment dut, AbusMeas abusMeas, double scale) { throw new NotImplementedException(); }
        public static void WriteCalArrayToFile(ISlugAdjustment dut, string path, List<double> array) { throw new NotImplementedException(); }
        public static void WriteCalArrayToFile(ISlugAdjustment dut, string path, List<List<double>> array) { throw new NotImplementedException(); }
        public static void DownloadDefaultArray(ISlugAdjustment dut, string fileName, string arrayName) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// One ALC attenuator: a setting in attenuation steps whose latch is written inverted.
    /// </summary>
    public class AlcAttenuator : Setting
    {
        public AlcAttenuator(string latchName, double maxSetting, double dBperBit)
            : base(latchName, 0, 0, maxSetting, 1)
        {
            this.dBperBit = dBperBit;
        }

        public double dBperBit { get; private set; }
        public double InvSettingValue { get { return SettingUpperLimit - SettingValue; } }
        public override void ApplySetting(double setting) { throw new NotImplementedException(); }
        public override double ReadSetting() { throw new NotImplementedException(); }
    }

    /// <summary>
    /// One attenuator's place in an attenuator state: its setting and limits.
    /// </summary>
    public class AttenSetting
    {
        public double setting;
        public double minSetting;
        public double maxSetting;
        public double minRecomendedSetting;
        public double maxRecomendedSetting;
        public double dBperBit;
    }

    public class AttenState
    {
        public AttenState(AlcAttenuator at1, AlcAttenuator at2, AlcAttenuator at3, AlcAttenuator t1, AlcAttenuator t2) { throw new NotImplementedException(); }
        public AttenSetting AT1 { get; private set; }
        public AttenSetting AT2 { get; private set; }
        public AttenSetting AT3 { get; private set; }
        public AttenSetting T1 { get; private set; }
        public AttenSetting T2 { get; private set; }
        public double first3AttensdB() { throw new NotImplementedException(); }
        public double TotalAttendB() { throw new NotImplementedException(); }
        public void CopySettings(AttenState other) { throw new NotImplementedException(); }
    }

    public class SlugAlcUtilities
    {
        public SlugAlcUtilities(ISlugAdjustment dut) { throw new NotImplementedException(); }
        public AlcAttenuator AT1 { get; private set; }
        public AlcAttenuator AT2 { get; private set; }
        public AlcAttenuator AT3 { get; private set; }
        public AlcAttenuator T1 { get; private set; }
        public AlcAttenuator T2 { get; private set; }
        public AttenState DefaultALCAttens(int freqIndex, bool closedLoop) { throw new NotImplementedException(); }
        public void MinimizeIntV(double refDac) { throw new NotImplementedException(); }
        public void SetTCDac(ISlugAdjustment dut, int freqIndex, int attenStep) { throw new NotImplementedException(); }
        public void SetupALCAttens(double freq_MHz, double refDac) { throw new NotImplementedException(); }
        public AttenState FindBestState(double targetAtten_dB, AttenState start, int freqIndex, ref bool attensMaxed) { throw new NotImplementedException(); }
        public void ApplyAttenState(AttenState state) { throw new NotImplementedException(); }
        public void zeroAttenState() { throw new NotImplementedException(); }
    }

    public class SlugIQDeltaMeas : Meas
    {
        public SlugIQDeltaMeas(ISlugAdjustment dut, string name, AbusMeas abusMeas, DeltaMeasDelegate deltaMeas, double tolerance, double lowLimit, double highLimit, double scaleFactor) { throw new NotImplementedException(); }
        public override double MakeMeas() { throw new NotImplementedException(); }
    }
}
