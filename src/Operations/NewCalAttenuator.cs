/*
 * Calibrates a signal source's step attenuator against a spectrum analyzer and writes the
 * resulting flatness and latch-selection tables back to the unit. UserSetup loads existing
 * calibration arrays from the unit, seeds the first five flatness rows from them and configures
 * both instruments, so it has to run before UserRun. UserSetup also creates every array and the
 * measurement object. UserRun walks the frequency list, takes a high cross-cal term at each
 * frequency and measures each step in mAttenCriticalStepsArray. It then derives the remaining
 * steps from measured deltas and picks a latch word for each output level. The flatness table,
 * indexed [step/2+1][frequency], is the shared state that the measurement, derivation and
 * selection helpers read and write in that order.
 */
#region include section
using System;
using System.Collections.Generic;
using System.Threading;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.Drivers.Interfaces;


using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.Utilities;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.Apa.MfgTools.MfgUtils.MeasurementDrivers.SlugDrivers;
using Agilent.Apa.MfgTools.MfgUtils.MeasurementDrivers.MXGDrivers;
using Agilent.Apa.MfgTools.MfgUtils.MeasurementDrivers.Core;
using Agilent.Apa.MfgTools.MfgUtils.MeasurementDrivers.Slug.CalInfoDataTypes;
#endregion

namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations {
    [CalTestAlgorithmAttribute(111, "NewCalAttenuator")]

    public class NewCalAttenuator : SlugMeasurementModule {

        #region Resource declarations
        /// <summary>
        /// All power readings in this module go through this analyzer, through mSAMeasObj, which is
        /// built on it in UserSetup.
        /// </summary>
        [Resource(ResourceKind.Submodule, "SA")]
        ISpectrumAnalyzer mSpecAn;

        #endregion
        #region Instance variables
        /// <summary>
        /// Cleared by a failed limit, continuity, settling or operation-complete check, and UserRun
        /// returns Pass or Fail from this flag alone.
        /// </summary>
        bool mPassStatus = true;
        /// <summary>
        /// Rows of the flatness table: row n holds step (n-1)*2 dB, so rows 1 to 61 cover 0 to 120
        /// dB, and row 0 goes with the -1 step in AttenLatchVal.
        /// </summary>
        int mAttenIndexCount = 62;

        int mAttenIncrement = 2;
        int mAttenMaxVal = 120;
        /// <summary>
        /// These are the steps, in dB, where the high and low cross-cal terms are taken. Steps
        /// below mXCalAttenLo use the high term and the rest use the low term. UserRun resets
        /// mXCalAttenLo to 44 or 30 at each frequency.
        /// </summary>
        int mXCalAttenHi = 6;
        int mXCalAttenLo = 44;
        SpecAnalyzerMeas mSAMeasObj;
        /// <summary>
        /// These offsets from findXCalTerm turn a raw analyzer reading into a flatness correction.
        /// The low term is built on the high one, so mXCalTermHi must be current for the frequency
        /// first.
        /// </summary>
        double mXCalTermHi = 0;
        double mXCalTermLo = 0;
        /// <summary>
        /// This is the analyzer reading taken during the low cross-cal, and later reads at the low
        /// step must match it within 0.1 dB.
        /// </summary>
        double mXCalPowerMeasLo = 0;
        SlugNames mNames;
        int mFreqIndexCount;

        /// <summary>
        /// This is the last frequency actually measured, and the 2 dB continuity check applies only
        /// within 50 MHz of it.
        /// </summary>
        double mLastCalFreqMHz = 0;
        /// <summary>
        /// This is the flatness row of the step measured just before, used to predict analyzer
        /// power when choosing averages.
        /// </summary>
        int mPrevCalAttenIndex = 0;
        SlugAlcUtilities mAlcUtil;
        int mStartIndex = 0;

        List<double> mFreqIndexArray;
        /// <summary>
        /// Indexed [step row][frequency index]; UserSetup creates all 62 rows.
        /// </summary>
        List<List<double>> mAttenFlatnessArray = new List<List<double>>();
        /// <summary>
        /// Indexed [level row][frequency index]; each entry is a merged word from
        /// MergeAttenLatches.
        /// </summary>
        List<List<double>> mAttenLatchArray = new List<List<double>>();
        List<double> mRefDacAtNomVernArray;
        List<double> mNomVernierPowerArray;
        List<double> mAttenBaseArray;
        /// <summary>
        /// These 32 steps are measured directly. Every other step from 8 dB up is derived from rows
        /// 16, 17, 24, 39 and 46 (30, 32, 46, 76 and 90 dB) plus earlier rows, so those steps must
        /// stay in this list.
        /// </summary>
        List<int> mAttenCriticalStepsArray = new List<int>(new int[] { 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30, 32, 34, 36, 38, 40, 42, 44, 46, 62, 64, 66, 68, 70, 72, 74, 76, 78, 80, 82, 90 });



        #endregion

        public NewCalAttenuator(System.ComponentModel.IContainer container) : base(container) {
        }

        public NewCalAttenuator() {
        }

        protected override void UserAssemble() {

            base.UserAssemble();
            //Add other parameters as needed
            mSpecAn = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));

        } //void UserAssemble( )

        protected override void UserSetup() {
            base.UserSetup();
            this.Status = PrimaryOutcome.Pass;
            #region Initialize variables
            mNames = SlugUtilities.GetNames(mDut);

            mFreqIndexArray = mDut.GetCalArray(mNames.FrequencyIndexArrayName);
            mFreqIndexCount = mFreqIndexArray.Count;
            mRefDacAtNomVernArray = mDut.GetCalArray(mNames.RefDacAtNomVernArrayName);


            int xcalAttenlo2db = mXCalAttenHi / 2 + 2; //    This is the atten step that uses the hi xcal value

            // With mXCalAttenHi at 6, xcalAttenlo2db is 5. Rows 0 to 4 (the -1 step and 0 to 6 dB)
            // therefore come from the unit's stored table, and all higher rows start at zero until
            // they are measured or derived.
            for (int i = 0; i < mAttenIndexCount; i++) {
                mAttenFlatnessArray.Add(new List<double>(mFreqIndexCount));
                if (i < xcalAttenlo2db) {    // Test the flatness arrays before the hi xcal value
                    // The stored array is taken as row-major, with row i starting at offset
                    // i*mFreqIndexCount.
                    mAttenFlatnessArray[i] = mDut.GetCalRow(mNames.AttenFlatnessArrayName, i * mFreqIndexCount, mFreqIndexCount);
                } else {
                    for (int j = 0; j < mFreqIndexCount; j++) {
                        mAttenFlatnessArray[i].Add(0);
                    }
                }
            }

            // The row count is the stored selection array size over the frequency count, with
            // integer division dropping any remainder; for example, 1200 entries over 40
            // frequencies give 30 rows.
            int attenLatchArrayIndexCount = mDut.GetCalArraySize(mNames.AttenSelectionArrayName);
            List<double> attenLatchRow = new List<double>();
            for (int i = 0; i < mFreqIndexArray.Count; i++) {
                attenLatchRow.Add(0.0);
            }
            for (int i = 0; i < (attenLatchArrayIndexCount / mFreqIndexArray.Count); i++) {
                // Each row gets its own copy of the zero row, so writes to one row do not appear
                // in the others.
                mAttenLatchArray.Add(new List<double>(attenLatchRow.ToArray()));
            }
            
            mNomVernierPowerArray = mDut.GetCalArray(mNames.NomVernierPowerArrayName);
            mAttenBaseArray = mDut.GetCalArray(mNames.AttenBaseArrayName);


            int SAAttenDB = 50;
            int SAPreSel = 0;
            mSAMeasObj = new SpecAnalyzerMeas(mSpecAn, "ATTEN CAL", 0, SAAttenDB, SAPreSel, false, "Band", "Normal");
            //	Operation Setup
            mDut.Frequency_MHz = 2000;
            mDut.Amplitude_dBm = 0.0;
            mDut.RFState = true;
            // Binary 00000011 is 3, and the latch stays locked until UserCleanup unlocks it.
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, Convert.ToInt32("00000011", 2));
            mDut.LockLatch(mNames.AlcSpeedupLatchName);
            SlugUtilities.AlcOpen(false, mDut);
            mDut.ClearErrorQueue();
            mDut.InternalFrequencyReference = false;
            mSpecAn.InputCouplingDCState = true;
            mSpecAn.AdcDitherState = true;
            mSpecAn.TraceDetector = "AVER";
            mSpecAn.Attenuation_dB = 20;
            mSpecAn.FrequencySpan_MHz = 0;
            mSpecAn.Align("OFF");
            mSpecAn.NumAverages = 0;
            mSpecAn.SweepContinuousState = false;
            mSpecAn.InternalReferenceOutState = true;
            mAlcUtil = new SlugAlcUtilities(mDut);
            // This allows 32 increments per measured frequency plus one per frequency in the fill
            // loop; for example, 40 frequencies give 40*33 = 1320 steps.
            this.SetProgressBarTotalSteps(mFreqIndexCount * (mAttenCriticalStepsArray.Count + 1));

            #endregion

        } //void UserSetup( )    

        protected override void UserCleanup() {
            // Unlocks the ALC speedup latch locked in UserSetup, plus the routing and atten
            // latches, before base cleanup.
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);
            mDut.UnlockLatch(mNames.AttenRouting);
            mDut.UnlockLatch(mNames.AttenLatchName);
            base.UserCleanup();

        } //void UserCleanup( )
        public override PrimaryOutcome UserRun(object[] vars) {
            
            int l = 0;
            // Skips leading frequencies below the unit's minimum, so measurement starts at index
            // l.
            while (mFreqIndexArray[l] < mNames.MinFreqMhz) {
                l++;
            }
            double lastFreq = 0;
            for (int k = l; k < mFreqIndexCount; k++) {
                // The low cross-cal step is 44 dB below 3000 MHz and for analyzers whose model
                // contains N90, and 30 dB otherwise. This moves which steps use the low term.
                if (mFreqIndexArray[k] < 3000) {
                    mXCalAttenLo = 44;
                } else {
                    if (mSpecAn.ModelNumber.Contains("N90"))
                        mXCalAttenLo = 44;
                    else
                        mXCalAttenLo = 30;
               }

                // Repeated, over-range or non-test frequencies are not measured, and the measured
                // rows copy the previous column so the later derivation has values there. At k = 0
                // nothing is copied and those rows stay zero.
                if ((lastFreq == mFreqIndexArray[k]) || (mFreqIndexArray[k] > mDut.MaxFrequency_MHz) || (!IsTestFreq(k, mFreqIndexArray))) {
                    if (k > 0) {
                        for (int i = 0; i < mAttenCriticalStepsArray.Count; i++) {
                            int attenStepIndex = (mAttenCriticalStepsArray[i] / 2 + 1);
                            mAttenFlatnessArray[attenStepIndex][k] = mAttenFlatnessArray[attenStepIndex][k - 1];
                        }
                    }
                } else {
                    mDut.Frequency_MHz = mFreqIndexArray[k];

                    //	The Dac and xCal values at 100 MHz are used because the requested freq is not available yet
                    mDut.AttenStep = mXCalAttenHi;
                    // The unit is put at the high cross-cal step with this frequency's reference
                    // DAC and TC DAC, and then the ALC attens are set up. MinimizeIntV runs only
                    // when the unit reports unleveled.
                    mDut.WriteLatch(mNames.AlcRefDacName, (int)mRefDacAtNomVernArray[k]);
                    mAlcUtil.SetTCDac(mDut, k, mXCalAttenHi);

                    mAlcUtil.SetupALCAttens(mFreqIndexArray[k], mRefDacAtNomVernArray[k]);
                    

                    if (mDut.unleveled)
                    {
                        mAlcUtil.MinimizeIntV(mRefDacAtNomVernArray[k]);
                    }
                    mSpecAn.Frequency_MHz = mFreqIndexArray[k];
                    // This must run before the step loop, because every step below mXCalAttenLo
                    // adds this term and the low term builds on it.
                    mXCalTermHi = findXCalTerm(mXCalAttenHi, k);

                    mDut.UnlockLatch(mNames.AttenLatchName);
                    for (int i = 0; i < mAttenCriticalStepsArray.Count; i++) {
                        // For each step, the latch word is written first, then the TC DAC for that
                        // step, then the measurement.
                        mDut.WriteLatch(mNames.AttenLatchName, AttenLatchVal(mAttenCriticalStepsArray[i]));
                        mAlcUtil.SetTCDac(mDut, k, mAttenCriticalStepsArray[i]);
                        CalAttenuatorStep(mAttenCriticalStepsArray[i], k);
                        this.PauseService.Check(this);
                        this.IncrementProgress();
                        // lastFreq changes only when steps were measured, so duplicates are
                        // detected against the last measured frequency.
                        lastFreq = mFreqIndexArray[k];
                    }
                    mLastCalFreqMHz = mFreqIndexArray[k];
                }

            }

          // (6+2)/2+1 = 5, the first row not loaded from the unit, so rows below it keep their
          // stored values.
          int stepsBetweenXCal = (mXCalAttenHi + 2) / 2 + 1;

         
            // Rows are derived in ascending order at each frequency, so derived rows that read
            // lower derived rows (for example, 84 dB reading 54 dB) see finished values. Selection
            // for a column runs only after its flatness column is complete.
            for (int j = mStartIndex; j < mFreqIndexCount; j++) {
                for (int i = stepsBetweenXCal; i < mAttenIndexCount; i++) {
                    CalculateAndFillAttenCorrectionValues(i, j);

                }
                CalculateAndFillAttenSelectionValues(j);
                this.IncrementProgress();

            }

           // CSV copies of both tables are written before the same tables are written to the unit.
           string FlatnessFileName = @"C:\" + mNames.AttenFlatnessArrayName + ".csv";
            SlugUtilities.WriteCalArrayToFile(mDut, FlatnessFileName, mAttenFlatnessArray);
           string SelectionFileName = @"C:\" + mNames.AttenSelectionArrayName + ".csv";
            SlugUtilities.WriteCalArrayToFile(mDut, SelectionFileName, mAttenLatchArray);
            mDut.WriteCalArray(mNames.AttenFlatnessArrayName, mAttenFlatnessArray);
            mDut.WriteCalArray(mNames.AttenSelectionArrayName, mAttenLatchArray);

            if (mPassStatus) {
                Status = PrimaryOutcome.Pass;
            } else
                Status = PrimaryOutcome.Fail;

            return Status;


        } //PrimaryOutcome UserRun( object[] vars )  
        #region Private helper methods
        /// <summary>
        /// Measures one step at one frequency and stores its flatness correction in row
        /// attenStep_dB/2+1; for example, 30 dB goes to row 16.
        /// </summary>
        private void CalAttenuatorStep(int attenStep_dB, int freqIndex) {
            double saPwrdBm;
            // Because 8 dB is first in the list, the first step uses row 4 (6 dB), the last row
            // loaded from the unit, as its previous row.
            int attenStepIndex = (attenStep_dB / 2 + 1);

            //                  Step the attenuator using an atten corrected dac value for the current atten value.
            if (attenStep_dB == mAttenCriticalStepsArray[0]) {
                mPrevCalAttenIndex = attenStepIndex - 1;			//	The next atten correction point is 2 dB less than 1st point in the array.
            }


            double corrSAMeasPwr;
            double corrdB = 0;

            // The frequency in MHz is checked against the 1000 MHz settle delay, the 10 MHz /
            // 50 MHz continuity rule and the NumAverages 3000 MHz split.
            double freq_MHz = mFreqIndexArray[freqIndex];

            // This is the predicted analyzer power: nominal vernier power less the step and less
            // the previous step's correction. For example, 10 - 80 - 1.5 = -71.5 dBm, which needs
            // no averaging.
            double powerLevelAtSa = mNomVernierPowerArray[freqIndex] - attenStep_dB - mAttenFlatnessArray[mPrevCalAttenIndex][freqIndex];
            double upperLimit = 15;
            double lowerLimit = 0;
            mSpecAn.NumAverages = NumAverages(powerLevelAtSa, freq_MHz);	// Clean up line noise

            // Steps below the low cross-cal step use the high term. For example, with nominal 10
            // dBm, a reading of -20.3 dBm at 30 dB and a high term of 0.2, the correction is 10 +
            // 20.3 - 30 + 0.2 = 0.5.
            if (attenStep_dB < mXCalAttenLo) {
                if (freq_MHz < 1000.00001)
                    MiscUtils.sleep(100);

                saPwrdBm = mSAMeasObj.MakeMeas();
                corrSAMeasPwr = mNomVernierPowerArray[freqIndex] - saPwrdBm - attenStep_dB + mXCalTermHi;
            } else {
                // for the low xcal term, make the term, and make sure it compares to the 50 dB term.  If not, 
                // deleay and make the term and the 50 dB term again
                bool passStatus = false;
                int count = 0;
                 // At the low step itself, the low term is remeasured on each attempt and the
                 // reading must agree with mXCalPowerMeasLo within 0.1 dB. At higher steps the
                 // first attempt passes, so only one reading is made.
                 do {
                    if (attenStep_dB == mXCalAttenLo) {
                        mXCalTermLo = findXCalTerm(attenStep_dB, freqIndex);
                    }
                    saPwrdBm = mSAMeasObj.MakeMeas();
                    corrSAMeasPwr = mNomVernierPowerArray[freqIndex] - saPwrdBm - attenStep_dB + mXCalTermLo;
                    // The one-second wait at 90 dB comes after the reading, so it delays what
                    // follows rather than this measurement.
                    if (attenStep_dB == 90)
                        Thread.Sleep(1000);
                    if (Math.Abs(mXCalPowerMeasLo - saPwrdBm) > 0.1 & attenStep_dB == mXCalAttenLo)
                        passStatus = false;
                    else
                        passStatus = true;
                    count++;
                } while ((!passStatus) & (count < 3));
                // After three mismatched attempts the step is flagged as failed, but the last
                // reading is still logged and stored below.
                if (!passStatus & count == 3) {
                    this.Status = PrimaryOutcome.Fail;
                    mPassStatus = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PassFail, "Error: The 60 dB atten step and the low xcal differ by more than .1 dB. \nThis indicates that the power is not settling as it should after the Xcal");
                }
            }


            string s;
            // A correction outside 0 to 15 dB fails the unit, and the value is still logged and
            // stored.
            if ((corrSAMeasPwr > upperLimit) | (corrSAMeasPwr < lowerLimit)) {
                mPassStatus = false;
		        this.Status = PrimaryOutcome.Fail;
                s = "Freq(MHz): {0},  Atten: {1}, SA Power {2}, error: {3}";
                s = String.Format(s, freq_MHz, attenStep_dB, saPwrdBm, corrSAMeasPwr);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PassFail, s);
                s = "********** FAIL The attenuator correction was over the limit " +
                    "This dut will FAIL";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PassFail, s);
            } else if (freqIndex > 0) {
                // Otherwise, a jump of more than 2 dB from the previous frequency column at this
                // step fails. This applies only above 10 MHz and within 50 MHz of the last
                // measured frequency, and this path clears mPassStatus without setting Status.
                if ((Math.Abs(corrSAMeasPwr - mAttenFlatnessArray[attenStepIndex][freqIndex - 1]) > 2) & (freq_MHz - mLastCalFreqMHz) < 50 &
                        freq_MHz > 10) {
                    mPassStatus = false;
                    s = "Freq(MHz): {0},  Atten: {1},  error: {2}, last freq error: {3}";
                    s = String.Format(s, freq_MHz, attenStep_dB, corrSAMeasPwr, mAttenFlatnessArray[attenStepIndex][freqIndex - 1]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PassFail, s);
                    s = "********** FAIL The attenuator correction was more than 2dB from the last frequency point for this attenuation. " +
                        "This dut will FAIL";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.PassFail, s);
                }
            }

            s = "Freq(MHz): {0},  Atten: {1}, SA Power {2}, correction: {3}";
            s = String.Format(s, freq_MHz, attenStep_dB, saPwrdBm, corrSAMeasPwr);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Status, s);
            // The value is stored after MiscUtils.pround with -3, and mPrevCalAttenIndex then
            // moves to this row for the next step's prediction.
            mAttenFlatnessArray[attenStepIndex][freqIndex] = MiscUtils.pround(corrSAMeasPwr, -3);
            mPrevCalAttenIndex = attenStepIndex;
        }

        /// <summary>
        /// Returns the offset that turns a raw analyzer reading into a flatness correction at
        /// either the high or the low cross-cal step; any other step throws.
        /// </summary>
        private double findXCalTerm(int atten_dB, int freqIndex) {
            int atnStepIdx;
            atnStepIdx = atten_dB / 2 + 1;

            // The expected power, which uses row 4 (6 dB) from the unit's stored table, sets the
            // analyzer reference level.
            double powerDss = mNomVernierPowerArray[freqIndex] - atten_dB - mAttenFlatnessArray[4][freqIndex];
            double corrCalTermdB;
            double powerMeas;
            double freq_MHz = mFreqIndexArray[freqIndex];
            if (atten_dB == mXCalAttenHi) {
                mSpecAn.NumAverages = 0;
                mSpecAn.Attenuation_dB = 20;
                mSpecAn.PreampOnState = false;
                mSpecAn.ResolutionBandwidth_MHz = 0.001;
                mSpecAn.ReferenceLevel_dBm = powerDss + 5;
                mAlcUtil.SetTCDac(mDut, freqIndex, atten_dB);
                // OperationComplete results are ANDed into mPassStatus, so a false result from
                // either instrument fails the run without stopping it.
                mPassStatus = mSpecAn.OperationComplete(300) & mDut.OperationComplete(300) & mPassStatus;
                powerMeas = mSAMeasObj.MakeSettledMeas(0.01, 100);			//	This cal term is different because it is used to derive the low xcal term.  Therefore, it needs to be more acurate
                // At the high step atnStepIdx is 4, so the stored 6 dB correction anchors the
                // term; for example, 0.2 - 10 + 3.8 + 6 = 0.0.
                corrCalTermdB = mAttenFlatnessArray[atnStepIdx][freqIndex] - mNomVernierPowerArray[freqIndex] + powerMeas + atten_dB;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Status, "Finding Hi XCal at " + freq_MHz + " MHz.  xCalTerm = " + corrCalTermdB);
                // A reading below -50 dBm aborts the module with an exception rather than
                // recording a fail.
                if (powerMeas < -50)
                    throw new Exception(String.Format("SA measured power for HiXCal is {0}.  This unit has insufficient power!!!", powerMeas));
            } else if (atten_dB == mXCalAttenLo) {
                mSpecAn.Attenuation_dB = 20;
                mSpecAn.NumAverages = 0;
                mSpecAn.PreampOnState = false;
                mSpecAn.ReferenceLevel_dBm = powerDss + 20;
                mSpecAn.ResolutionBandwidth_MHz = 0.001;
                // The first reading is taken at the low step with 20 dB analyzer attenuation. The
                // ALC attens are then reset, and the analyzer is made more sensitive for the
                // second reading: 30 Hz RBW, 0 dB attenuation, and the preamp below 3000 MHz or on
                // N90 models.
                powerMeas = mSAMeasObj.MakeSettledMeas(0.02, 50);
                mAlcUtil.SetupALCAttens(mFreqIndexArray[freqIndex], 39);
                mSpecAn.ResolutionBandwidth_MHz = 30E-6;
                if ((freq_MHz < 3000) || mSpecAn.ModelNumber.Contains("N90")) {
                    mSpecAn.PreampOnState = true;
                    MiscUtils.sleep(100);
                }
                mSpecAn.Attenuation_dB = 0;
                mPassStatus = mSpecAn.OperationComplete(3000) & mDut.OperationComplete(3000) & mPassStatus;
                mXCalPowerMeasLo = mSAMeasObj.MakeSettledMeas(0.02, 50);
                // The low term chains on the high term by adding the change between the two
                // readings to it; for example, -60.4 - (-60.1) + 0.2 = -0.1.
                corrCalTermdB = mXCalPowerMeasLo - powerMeas + mXCalTermHi;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Status, "Finding Lo XCal at " + freq_MHz + " MHz.  xCalTerm = " + corrCalTermdB);
            } else
                throw new Exception("Non Valid Cross Cal Attenuation, " + atten_dB + " dB, passed into Cross Cal routine");
            MiscUtils.sleep(100);

            return corrCalTermdB;
        }


        /// <summary>
        /// Returns the number of averages for a predicted power: none above -85 dBm, 2 at or below
        /// 3000 MHz, and above 3000 MHz 5, or 10 below -100 dBm. For example, -95 dBm at 4000 MHz
        /// gives 5.
        /// </summary>
        private int NumAverages(double powerLevel_dB, double freq_MHz) {
            if (powerLevel_dB > -85) return 0;
            if (freq_MHz > 3000) {
                if (powerLevel_dB < -100) return 10;
                return 5;
            }
            return 2;

        }

        /// <summary>
        /// Fills one unmeasured row at one frequency from measured rows. selectedAttenLvlDB inverts
        /// the row rule; for example, row 26 is 50 dB.
        /// </summary>
        private void CalculateAndFillAttenCorrectionValues(int attenIndex, int freqIndex) {
            int selectedAttenLvlDB = (attenIndex * 2 - 2);
            int lowerBasicIndex;
            int lowerBasicAttenLevel = 16;
            int upperBasicAttenLevel = 24;
            // Rows 16, 17, 24, 39 and 46 are the measured 30, 32, 46, 76 and 90 dB steps.
            double lowerBasic2DB = mAttenFlatnessArray[16][freqIndex];
            double lowerBasic3DB = mAttenFlatnessArray[17][freqIndex];

            double upperBasic2DB = mAttenFlatnessArray[upperBasicAttenLevel][freqIndex];
            double upperBasic1DB = upperBasic2DB + (mAttenFlatnessArray[17][freqIndex] - mAttenFlatnessArray[16][freqIndex]);
            double upperBasicm2DB = mAttenFlatnessArray[39][freqIndex];
            double upperBasicm4DB = mAttenFlatnessArray[46][freqIndex];



            // Measured steps are left alone, and 62 to 76 dB are all measured, so only the three
            // ranges below get values.
            if (!mAttenCriticalStepsArray.Contains(selectedAttenLvlDB)) {
                if (selectedAttenLvlDB < 62) {
                    // For 48 to 60 dB, the value is the 46 dB correction plus the change from 30
                    // dB to a lower step. For example, 50 dB adds row 18 (34 dB) minus row 16 (30
                    // dB) to row 24.
                    lowerBasicIndex = (selectedAttenLvlDB - 46) / 2;
                    mAttenFlatnessArray[attenIndex][freqIndex] = upperBasic2DB + (mAttenFlatnessArray[lowerBasicAttenLevel + lowerBasicIndex][freqIndex] - lowerBasic2DB);
                } else if (selectedAttenLvlDB > 76) {
                    if (selectedAttenLvlDB < 90) {
                        // For 84 to 88 dB, the value is the 76 dB correction plus the change from
                        // 46 dB to row 24+n. For example, 84 dB uses row 28 (54 dB), which was
                        // derived earlier in the loop.
                        lowerBasicIndex = (selectedAttenLvlDB - 76) / 2;
                        mAttenFlatnessArray[attenIndex][freqIndex] = upperBasicm2DB + (mAttenFlatnessArray[upperBasicAttenLevel + lowerBasicIndex][freqIndex] - upperBasic2DB);
                    } else if (selectedAttenLvlDB <= 120) {
                        // For 92 to 120 dB, the value is the 90 dB correction plus the change from
                        // 30 dB; for example, 120 dB uses row 31 (60 dB).
                        lowerBasicIndex = (selectedAttenLvlDB - 90) / 2;
                        mAttenFlatnessArray[attenIndex][freqIndex] = upperBasicm4DB + (mAttenFlatnessArray[lowerBasicAttenLevel + lowerBasicIndex][freqIndex] - lowerBasic2DB);
                    }
                }
            }
        }

        /// <summary>
        /// For each level from mAttenBaseArray[0] upward, picks the step whose corrected output
        /// lands closest to that level. It stores that step's merged latch word in row val of the
        /// latch table at this frequency.
        /// </summary>
        private void CalculateAndFillAttenSelectionValues(int freqIndex) {

            // Row 1 is the 0 dB step, and row 0 goes with the -1 step.
            double atten2 = mAttenFlatnessArray[1][freqIndex];
            double atten0 = mAttenFlatnessArray[0][freqIndex];
            double nomVernVal = mNomVernierPowerArray[freqIndex];
            double attenStartVal = mAttenBaseArray[0];
            // There is one level per latch row, so the loop writes rows 0 to Count-1.
            double AttenEndVal = (attenStartVal + mAttenLatchArray.Count);

            double atenStepCount, prevAtenStepCount, nextAtenStepCount;
            double prevAtenStepCorrection = 0.0;

            double desiredAtenStepCorrection;
            double desiredCorrection;
            double nextAtenStepCorrection;
            double prevCorrectionError;

            int index = 1;
            int selectedChainVal;
            int val = 0;
           
            try {
                for (int i = (int)attenStartVal; i < (int)AttenEndVal; i++) {
                        // The nominal step for level i is capped at 120 and rounded to an even dB;
                        // for example, 12 - 0.3 - (-20) = 31.7 rounds to 32. Math.Round sends
                        // halves to even, so 5 becomes 4 and 7 becomes 8.
                        double nomCorr = mNomVernierPowerArray[freqIndex] - atten2 - i;
                        nomCorr = Math.Min(nomCorr, mAttenMaxVal);
                        nomCorr = Math.Round(nomCorr / 2d) * 2;
                        // Below zero no step fits, so -1 is chosen when the row 0 error is no
                        // larger than the 0 dB error, and 0 otherwise.
                        if (nomCorr < 0) {
                            prevCorrectionError = mNomVernierPowerArray[freqIndex] - atten0 - i;
                            double prevCorrErrorDsgn = mNomVernierPowerArray[freqIndex] - atten2 - i;
                            if (Math.Abs(prevCorrectionError) <= Math.Abs(prevCorrErrorDsgn)) {
                                prevAtenStepCorrection = -1;
                            } else
                                prevAtenStepCorrection = 0;
                        } else {
                            // Each candidate's error is |nominal power - step - its correction -
                            // level|. The candidates are the nominal step, 2 and 4 dB below it,
                            // and 2 dB above it, with 999 marking one outside 0 to 120.
                            desiredCorrection = Math.Abs(mNomVernierPowerArray[freqIndex] - nomCorr - mAttenFlatnessArray[Convert.ToInt32(((nomCorr) / 2) + 1)][freqIndex] - i);
                            if (nomCorr >= 2) {
                                prevAtenStepCount = nomCorr - 2;
                                prevCorrectionError = Math.Abs(mNomVernierPowerArray[freqIndex] - prevAtenStepCount - mAttenFlatnessArray[Convert.ToInt32(((prevAtenStepCount) / 2) + 1)][freqIndex] - i);
                            } else {
                                prevAtenStepCount = 0;
                                prevCorrectionError = 999;
                            }
                            if (nomCorr >= 4) {
                                nextAtenStepCount = nomCorr - 4;
                                nextAtenStepCorrection = Math.Abs(mNomVernierPowerArray[freqIndex] - nextAtenStepCount - mAttenFlatnessArray[Convert.ToInt32(((nextAtenStepCount) / 2) + 1)][freqIndex] - i);
                            } else {
                                nextAtenStepCount = 0;
                                nextAtenStepCorrection = 999;
                            }
                            if (nomCorr < mAttenMaxVal) {
                                atenStepCount = nomCorr + 2;
                                desiredAtenStepCorrection = Math.Abs(mNomVernierPowerArray[freqIndex] - atenStepCount - mAttenFlatnessArray[Convert.ToInt32(((atenStepCount) / 2) + 1)][freqIndex] - i);
                            } else {
                                atenStepCount = 0;
                                desiredAtenStepCorrection = 999;
                            }
                            // Ties favour 2 dB below over 4 dB below, and then the earlier pick
                            // over the nominal and +2 dB steps, because each later candidate wins
                            // only when strictly smaller.
                            double correctionError = desiredCorrection;
                            if (nextAtenStepCorrection < prevCorrectionError) {
                                correctionError = nextAtenStepCorrection;
                                prevAtenStepCorrection = nextAtenStepCount;
                            } else {
                                correctionError = prevCorrectionError;
                                prevAtenStepCorrection = prevAtenStepCount;
                            }
                            if (desiredCorrection < correctionError) {
                                correctionError = desiredCorrection;
                                prevAtenStepCorrection = nomCorr;
                            }
                            if (desiredAtenStepCorrection < correctionError)
                                prevAtenStepCorrection = atenStepCount;
                        }

                        // A -1 pick clears the low bit and uses chain 0; any other pick sets the
                        // low bit and takes its chain word from AttenLatchVal.
                        if (prevAtenStepCorrection == -1) {
                            index = 0;
                            selectedChainVal = 0;
                        } else {
                            index = 1;
                            selectedChainVal = AttenLatchVal((int)prevAtenStepCorrection);
                        }
                        mAttenLatchArray[val][freqIndex] = MergeAttenLatches(index, selectedChainVal);
                        val++;
                }
            } catch {
                MiscUtils.sleep(100);
            }
        }
        /// <summary>
        /// Packs the chain value above a single low bit by concatenating binary strings; for
        /// example, 5 ('101') with bit 1 gives '1011' = 11. The bit must be 0 or 1 and the chain at
        /// most 10 bits (0 to 1023), otherwise it throws.
        /// </summary>
        private int MergeAttenLatches(int bypass, int attenLatch) {
            string bypassBits = Convert.ToString(bypass, 2);
            if (bypassBits.Length > 1) { throw new Exception("int bypass1 is too big in MergeAttenLatches"); }
            string attenLatchBits = Convert.ToString(attenLatch, 2);
            if (attenLatchBits.Length > 10) throw new Exception("int attenLatch is too big in MergeAttenLatches");
            string bin = attenLatchBits + bypassBits;
            return Convert.ToInt16(bin, 2);
        }


        /// <summary>
        /// Maps a step in dB to the table entry at index dB/2+1, with -1 at index 0; integer
        /// division makes an odd step share the entry below it. The 62 entries cover -1 and 0 to
        /// 120 dB, and any other index throws with the dB value in the message.
        /// </summary>
        private int AttenLatchVal(int attenStep_dB) {
            int aStp;
            if (attenStep_dB == -1)
                aStp = 0;
            else
                aStp = (attenStep_dB / 2 + 1);
            int[] attenVal = new int[] { 0, 1023, 1022, 990, 1020, 988, 956, 924, 1016, 984, 952, 920, 888, 856, 824,
                792,  760,  728,  696,  664,  632,  600,  568,  536,  752,  720,  688,  656,
                624,  592,  560,  528,  216,  184,  152,  120,   88,   56,   24,  240,  208,
                176,  144,  112,   80,   48,  232,  200,  168,  136,  104,   72,   40,    8,
                224,  192,  160,  128,   96,   64,   32,    0 };
            int ret;
            try {
                ret = attenVal[aStp];
            } catch {
                throw new Exception("/nAttenuation sent to AttenLatchVal method was out of range, " + attenStep_dB + " dB");
            }
            return ret;
        }
        #endregion

    }//endclass
} //end namespace
