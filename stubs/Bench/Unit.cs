// Stands in for the RF source unit's hardware: its latches, cal arrays, error queue and level model.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Simulation
{
    /// <summary>
    /// The simulated RF source unit. Every reading follows from its latches and frequency by the
    /// formulas in the "Model" region; nothing here is a calibration result.
    /// </summary>
    public class Unit
    {
        /// <summary>
        /// Step attenuator sections by latch bit (bit = 1 takes the section out of the path).
        /// </summary>
        static readonly int[] mSectionWeights_dB = { 2, 4, 8, 16, 30, 2, 4, 8, 16, 30 };

        readonly Dictionary<string, double> mPowerOnLatches;
        double mFrequency_MHz = 1000;

        public Unit(string unitDataFolder)
        {
            mPowerOnLatches = new Dictionary<string, double>();
            foreach (string[] fields in ReadCsv(Path.Combine(unitDataFolder, "latches.csv")))
                mPowerOnLatches[fields[0]] = Parse(fields[1]);
            Latches = new Dictionary<string, double>(mPowerOnLatches);
            LockedLatches = new HashSet<string>();

            CalArrays = new Dictionary<string, List<double>>();
            foreach (string file in Directory.GetFiles(unitDataFolder, "*.csv"))
            {
                if (Path.GetFileName(file) == "latches.csv")
                    continue;
                CalArrays[Path.GetFileNameWithoutExtension(file)] =
                    ReadCsv(file).SelectMany(fields => fields.Skip(1)).Select(Parse).ToList();
            }
            StoredCalArrays = CopyArrays(CalArrays);
            EepromCalArrays = CopyArrays(CalArrays);
            Errors = new Queue<string>();
        }

        #region State

        public Dictionary<string, double> Latches { get; private set; }
        public HashSet<string> LockedLatches { get; private set; }
        public Dictionary<string, List<double>> CalArrays { get; private set; }

        /// <summary>
        /// The copy of the cal arrays taken by StoreCal.
        /// </summary>
        public Dictionary<string, List<double>> StoredCalArrays { get; private set; }

        /// <summary>
        /// The copy of the cal arrays taken by StoreCalToEeprom.
        /// </summary>
        public Dictionary<string, List<double>> EepromCalArrays { get; private set; }

        /// <summary>
        /// Pending errors as "code,text", oldest first.
        /// </summary>
        public Queue<string> Errors { get; private set; }

        public double MinFrequency_MHz { get { return 10; } }
        public double MaxFrequency_MHz { get { return 6000; } }
        public string FWRev { get { return "A.06.00"; } }
        public string SlugSerialNumber { get { return "SIM-SLUG-0001"; } }
        public string CarrierSerialNumber { get { return "SIM-CARRIER-0001"; } }

        public double Frequency_MHz
        {
            get { return mFrequency_MHz; }
            set { mFrequency_MHz = Math.Min(Math.Max(value, MinFrequency_MHz), MaxFrequency_MHz); }
        }

        public double Amplitude_dBm { get; set; }
        public bool RFState { get; set; }
        public double BBFreqOffset { get; set; }
        public bool InternalFrequencyReference { get; set; }

        /// <summary>
        /// The ALC loop is open while latch AlcOpenLoopLatchHi is 1; setting this ignores the latch's lock.
        /// </summary>
        public bool AlcOpen
        {
            get { return ReadLatch("AlcOpenLoopLatchHi") == 1; }
            set { Latches["AlcOpenLoopLatchHi"] = value ? 1 : 0; }
        }

        /// <summary>
        /// -1 routes the step attenuator to bypass; n routes it through with the sections for n dB.
        /// Acts even on locked latches.
        /// </summary>
        public void SetAttenStep(int step)
        {
            Latches["AttenRouting"] = step == -1 ? 0 : 1;
            if (step != -1)
                Latches["AttenLatchName"] = AttenLatchFor(step);
        }

        #endregion

        #region Latches, cal arrays and errors

        public void WriteLatch(string latchName, double value)
        {
            if (!LockedLatches.Contains(latchName))
                Latches[latchName] = value;
        }

        /// <summary>
        /// A latch that was never written reads 0.
        /// </summary>
        public double ReadLatch(string latchName)
        {
            double value;
            return Latches.TryGetValue(latchName, out value) ? value : 0;
        }

        public void Reset()
        {
            Latches = new Dictionary<string, double>(mPowerOnLatches);
        }

        public List<double> CalArray(string calArrayName)
        {
            List<double> array;
            if (!CalArrays.TryGetValue(calArrayName, out array))
                throw new ArgumentException("The unit has no cal array " + calArrayName);
            return array;
        }

        /// <summary>
        /// Splits a cal array into rows as long as the frequency index array.
        /// </summary>
        public List<List<double>> TwoDimCalArray(string calArrayName)
        {
            List<double> array = CalArray(calArrayName);
            int rowLength = CalArray("FrequencyIndexArrayName").Count;
            List<List<double>> rows = new List<List<double>>();
            for (int start = 0; start < array.Count; start += rowLength)
                rows.Add(array.GetRange(start, Math.Min(rowLength, array.Count - start)));
            return rows;
        }

        public void WriteCalArray(string calArrayName, IEnumerable<double> array)
        {
            CalArrays[calArrayName] = new List<double>(array);
        }

        public void StoreCal()
        {
            StoredCalArrays = CopyArrays(CalArrays);
        }

        public void StoreCalToEeprom()
        {
            EepromCalArrays = CopyArrays(CalArrays);
        }

        public string GetError()
        {
            return Errors.Count == 0 ? "0,No error" : Errors.Dequeue();
        }

        public string GetErrorText()
        {
            return Errors.Count == 0 ? "" : Errors.Dequeue().Split(new[] { ',' }, 2).Last();
        }

        #endregion

        #region Model

        /// <summary>
        /// The detector offset DAC setting that makes the ALC linear below ref DAC 1800.
        /// </summary>
        public static double IdealDetOffset(double f_MHz) { return 1900 + f_MHz / 40; }

        /// <summary>
        /// The bulk R DAC setting that makes the ALC linear above ref DAC 2400.
        /// </summary>
        public static double IdealBulkR(double f_MHz) { return 2250 - f_MHz / 50; }

        /// <summary>
        /// The IQFeldsparGainRatio latch value that balances the I and Q gains.
        /// </summary>
        public static double IdealIqGain(double f_MHz) { return 0.02 + 0.02 * f_MHz / 6000; }

        /// <summary>
        /// The quadrature error in rad that IQQuadDacName ((latch - 0x8000) * 2e-6 rad) must cancel.
        /// </summary>
        public static double IdealIqQuad_rad(double f_MHz) { return 0.01 + 0.02 * f_MHz / 6000; }

        /// <summary>
        /// The I carrier offset that IOffsetDacName (latch * 1e-4) must cancel.
        /// </summary>
        public static double IdealIOffset(double f_MHz) { return 0.003 + 0.01 * f_MHz / 6000; }

        /// <summary>
        /// The Q carrier offset that QOffsetDacName (latch * 1e-4) must cancel.
        /// </summary>
        public static double IdealQOffset(double f_MHz) { return -0.002 - 0.01 * f_MHz / 6000; }

        /// <summary>
        /// The latch value (bit = 1 takes a section out) for n dB: the largest sections first.
        /// </summary>
        public static int AttenLatchFor(int atten_dB)
        {
            int latch = 1023;
            int rest = atten_dB;
            foreach (int bit in new[] { 4, 9, 3, 8, 2, 7, 1, 6, 0, 5 })
            {
                if (mSectionWeights_dB[bit] <= rest)
                {
                    latch &= ~(1 << bit);
                    rest -= mSectionWeights_dB[bit];
                }
            }
            return latch;
        }

        /// <summary>
        /// Pset: the level the closed loop holds, set by the ref DAC, with the linearity errors that
        /// the detector offset DAC (below ref DAC 1800) and the bulk R DAC (above 2400) trim.
        /// </summary>
        public double SetLevel_dBm
        {
            get
            {
                double refDac = ReadLatch("AlcRefDacName");
                return (refDac - 2048) / 50
                    + 1e-5 * (ReadLatch("DetOffDacName") - IdealDetOffset(Frequency_MHz)) * Math.Max(0, 1800 - refDac)
                    - 4e-6 * (ReadLatch("BulkRDacNAme") - IdealBulkR(Frequency_MHz)) * Math.Max(0, refDac - 2400);
            }
        }

        /// <summary>
        /// The five ALC attenuators; each latch holds (max - setting).
        /// </summary>
        public double AlcAttenuation_dB
        {
            get
            {
                return (7 - ReadLatch("AT1")) * 4 + (7 - ReadLatch("AT2")) * 2 + (255 - ReadLatch("AT3")) * 0.25
                    + (3 - ReadLatch("T1")) + (3 - ReadLatch("T2"));
            }
        }

        /// <summary>
        /// The modulator's level at the current IQ circle point, relative to an ideal unit circle.
        /// </summary>
        public double IqTerm_dB
        {
            get
            {
                double f = Frequency_MHz;
                int point = (int)ReadLatch("IQCirclePoint");
                double angle = (point <= 4 ? (point - 1) * 90 : 45 + (point - 5) * 90) * Math.PI / 180;
                double i = Math.Cos(angle);
                double q = Math.Sin(angle);
                double g = ReadLatch("IQFeldsparGainRatio") - IdealIqGain(f);
                double p = (ReadLatch("IQQuadDacName") - 0x8000) * 2e-6 - IdealIqQuad_rad(f);
                double io = ReadLatch("IOffsetDacName") * 1e-4 - IdealIOffset(f);
                double qo = ReadLatch("QOffsetDacName") * 1e-4 - IdealQOffset(f);
                double iOut = i * (1 + g / 2) + io;
                double qOut = (q * Math.Cos(p) + i * Math.Sin(p)) * (1 - g / 2) + qo;
                return 20 * Math.Log10(ReadLatch("IQVirtualGain") * Math.Sqrt(iOut * iOut + qOut * qOut));
            }
        }

        /// <summary>
        /// Pol: the level with the loop open.
        /// </summary>
        public double OpenLoopLevel_dBm
        {
            get
            {
                return 18 - Frequency_MHz / 1500 - AlcAttenuation_dB
                    + (ReadLatch("AlcModOffsetDacName") - 2048) / 100 + IqTerm_dB;
            }
        }

        /// <summary>
        /// H = Pset - Pol.
        /// </summary>
        public double Headroom_dB
        {
            get { return SetLevel_dBm - OpenLoopLevel_dBm; }
        }

        public bool unleveled
        {
            get { return !AlcOpen && (Headroom_dB < -30 || Headroom_dB > 6); }
        }

        /// <summary>
        /// The level in the ALC loop, ahead of the step attenuator. Closed loop this is Pset while
        /// leveled (Pol + H) and Pol + the headroom limit when not.
        /// </summary>
        public double AlcLevel_dBm
        {
            get
            {
                if (!RFState)
                    return -200;
                if (AlcOpen)
                    return OpenLoopLevel_dBm;
                return OpenLoopLevel_dBm + Math.Min(Math.Max(Headroom_dB, -30), 6);
            }
        }

        /// <summary>
        /// The step attenuator's loss with routing through (AttenRouting not 0): insertion loss plus
        /// each section in the path (latch bit 0), each a little more than its nominal dB.
        /// </summary>
        public double StepAttenuatorLoss_dB
        {
            get
            {
                double f = Frequency_MHz;
                int latch = (int)ReadLatch("AttenLatchName");
                double loss = 0.5 + f / 10000;
                for (int bit = 0; bit < 10; bit++)
                {
                    if ((latch >> bit & 1) == 0)
                        loss += mSectionWeights_dB[bit] * (1 + 0.003 * (1 + f / 3000));
                }
                return loss;
            }
        }

        /// <summary>
        /// The RF output that the analyzer and the meter see.
        /// </summary>
        public double Output_dBm
        {
            get
            {
                if (!RFState)
                    return -200;
                return ReadLatch("AttenRouting") == 0 ? AlcLevel_dBm : AlcLevel_dBm - StepAttenuatorLoss_dB;
            }
        }

        /// <summary>
        /// An ABUS node's voltage; an unknown node throws.
        /// </summary>
        public double Abus(string node)
        {
            double f = Frequency_MHz;
            double prelevel = ReadLatch("PrelevelDacName") / 65535;
            switch (node)
            {
                case "ABUS_ACOM":
                case "AbusGround": return 0.004;
                case "Abus2_5VRef_Pos": return 2.5 * 1.002 + 0.004;
                case "Abus2_5VRef_Neg": return -2.5 * 1.002 + 0.004;
                case "AbusAlcIntegrator": return Math.Min(Math.Max(Headroom_dB / 4, -10), 10);
                case "AbusALCLogger":
                case "AbusALCDet": return 1 + 0.025 * AlcLevel_dBm;
                case "AbusVCOTune": return 0.5 + f / 600 + Math.Pow(f / 6000, 2);
                case "AbusModulator": return ReadLatch("SW3Latch") == 1 ? 1 - 1.2 * (1 - f / 12000) * prelevel : 1;
                case "AbusDetector": return 0.3 * (prelevel - 0.3) + 0.002;
                case "AbusSynthDetector": return 0.5 * ReadLatch("SW3Latch");
                case "AbusI": return ReadLatch("IOffsetDacName") * 1e-4;
                case "AbusIBar": return -ReadLatch("IOffsetDacName") * 1e-4;
                case "AbusQ": return ReadLatch("QOffsetDacName") * 1e-4;
                case "AbusQBar": return -ReadLatch("QOffsetDacName") * 1e-4;
                case "AbusModDetector": return 2.5 * ReadLatch("AlcModOffsetDacName") / 4095;
                case "AbusAT3Detector": return 2.5 * ReadLatch("AT3") / 255;
                default: throw new ArgumentException("The unit has no ABUS node " + node);
            }
        }

        #endregion

        static double Parse(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        static IEnumerable<string[]> ReadCsv(string path)
        {
            return File.ReadAllLines(path).Where(line => line.Trim() != "").Select(line => line.Split(','));
        }

        static Dictionary<string, List<double>> CopyArrays(Dictionary<string, List<double>> arrays)
        {
            return arrays.ToDictionary(pair => pair.Key, pair => new List<double>(pair.Value));
        }
    }
}
