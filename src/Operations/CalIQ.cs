using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules;
using Agilent.CalTest.Modules.CRFSourceCalibration.OtherShared;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    /// <summary>
    /// Registered as calibration algorithm 118 named CalIQ with ErrorOut recovery. It overrides
    /// UserSetup, UserRun and UserCleanup of SlugMeasurementModule, and the fields below carry
    /// state between those calls and the private helpers.
    /// </summary>
    [CalTestAlgorithm(118, "CalIQ", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.ErrorOut)]
    public class CalIQ : SlugMeasurementModule
    {
        /// <summary>
        /// Lower and upper frequency bounds, in MHz, passed to MiscUtils.FillArrayWithNewIndex when
        /// the reference DAC table is remapped onto the IQ frequency grid.
        /// </summary>
        private double mFreqLowerBound = 1.0;
        private double mFreqUpperBound = 6000.0;
        /// <summary>
        /// Overall result. It starts true and is only ever ANDed with later results, so once a run
        /// on this instance fails, the instance keeps reporting failure.
        /// </summary>
        private bool mPassStatus = true;
        /// <summary>
        /// Selects the branch in CalIQRFOutput. "DC" runs the single-point path, and any other
        /// value, such as "vsFrequency", takes the swept default branch.
        /// </summary>
        private string mCalType = "FULL";
        /// <summary>
        /// Used only to re-level through MinimizeIntV when the DUT reports unleveled during the
        /// sweep.
        /// </summary>
        private SlugAlcUtilities mAlcSlugUtils;
        private SlugNames mNames;
        /// <summary>
        /// For each adjusted quantity there is a setting object naming the DAC or latch that is
        /// written and a measurement object reading the ALC integrator Abus point. The four IQ
        /// quantities also get a delta measurement wrapping that reading. The
        /// MinimizeOffsetIteration objects tie setting and measurement together, and all of them
        /// are rebuilt at the start of every CalIQRFOutput call.
        /// </summary>
        private AlcDacSetting mAlcModOffsetDacSettingObj;
        private AlcDacSetting mAlcRefDacSettingObj;
        private DacSetting mIQQuadDacSettingObj;
        private DacSetting mIQGainFeldsparDacSettingObj;
        private DacSetting mIQIOffsetDacSettingObj;
        private DacSetting mIQQOffsetDacSettingObj;
        private AbusMeas mAlcLoopIntAbusMeasObj;
        private AbusMeas mIQQuadAbusMeasObj;
        private AbusMeas mIQGainAbusMeasObj;
        private AbusMeas mIOffsetAbusMeasObj;
        private AbusMeas mQOffsetAbusMeasObj;
        private SlugIQDeltaMeas mIQQuadDeltaMeasObj;
        private SlugIQDeltaMeas mIQGainDeltaMeasObj;
        private SlugIQDeltaMeas mIOffsetDeltaMeasObj;
        private SlugIQDeltaMeas mQOffsetDeltaMeasObj;
        private MinimizeOffsetIteration mIQAlcModMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration mIQQuadMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration mIQGainMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration mIOffsetMinimizeOffsetIterationObj;
        private MinimizeOffsetIteration mQOffsetMinimizeOffsetIterationObj;
        /// <summary>
        /// IQ frequency grid in MHz. The sweep uses the same index i into this list, into
        /// mIQRefDacNomVernArray and into the four cal arrays.
        /// </summary>
        private List<double> mIQFreqIndexArray;
        /// <summary>
        /// Reference DAC values at nominal vernier, remapped onto mIQFreqIndexArray in
        /// CalIQRFOutput. CalIqFreqOptimizations interpolates in this array, so it must be filled
        /// before that method runs.
        /// </summary>
        private List<double> mIQRefDacNomVernArray;
        private List<double> mCalIQGainImbArray;
        private List<double> mCalIQQuadImbArray;
        private List<double> mCalIOffsetArray;
        private List<double> mCalQOffsetArray;
        private double mMinFreq_MHz;
        private double mMaxFreq_MHz;
        /// <summary>
        /// mArbRmsScaling and mRunTimeScaling multiply into mTotalScaleFactor, the virtual IQ gain
        /// written to the DUT and handed to the delta measurements.
        /// </summary>
        private double mRunTimeScaling;
        private double mArbRmsScaling;
        private double mTotalScaleFactor;
        /// <summary>
        /// Number of IQ grid points, used as the progress bar step total.
        /// </summary>
        private int mIQFreqIndexCount;
        #region Constructor
        public CalIQ(IContainer container)
            : base(container)
        {
        }
        public CalIQ()
        {
        }
        #endregion

        /// <summary>
        /// Prepares the DUT before UserRun by clearing queued errors, resolving the latch and array
        /// names through mNames, and loading the IQ frequency grid. The ALC speedup latch is
        /// written, then locked, and UserCleanup unlocks it.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            //Unit Level Variable assignment
            mDut.ClearErrorQueue();

            // mNames must be set before anything else, since every latch and array used later is
            // looked up by name through it.
            mNames = SlugUtilities.GetNames(mDut);

            mIQFreqIndexArray = mDut.GetCalArray(mNames.IQFrequencyIndexArrayName);

            // Speedup is always set to 3 (2^3 = x8) for IQ calibration.
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, 3);
            mDut.LockLatch(mNames.AlcSpeedupLatchName);

            // Progress is counted in IQ grid points; a grid of 40 points gives a bar of 40 steps.
            mIQFreqIndexCount = mIQFreqIndexArray.Count;
            mAlcSlugUtils = new SlugAlcUtilities(mDut);
            SetProgressBarTotalSteps(mIQFreqIndexCount);
        }

        /// <summary>
        /// Unlocks the speedup, attenuator and attenuator routing latches and clears any cal
        /// override before the base cleanup. It reads mNames, so it depends on UserSetup having set
        /// it.
        /// </summary>
        protected override void UserCleanup()
        {
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);
            mDut.UnlockLatch(mNames.AttenLatchName);
            mDut.UnlockLatch(mNames.AttenRouting);
            mDut.ClearCalOverride();
            base.UserCleanup();
        }

        /// <summary>
        /// Takes four optional arguments: minimum and maximum frequency in MHz, arb RMS scaling and
        /// run time scaling. With no arguments it uses 10 MHz up to the DUT maximum and scalings 1
        /// and 0.7. Equal minimum and maximum select the DC path. Otherwise the swept path runs
        /// with the scale factor fixed at 0.7, whatever scalings were passed.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Check the input parameters
            if (vars == null)
            {
                // Use default parameter values if there were no input arguements
                mMinFreq_MHz = 10;
                mMaxFreq_MHz = mDut.MaxFrequency_MHz;
                mArbRmsScaling = 1;
                mRunTimeScaling = 0.7;
            }
            else
            {
                // A non-null vars must hold at least four elements, because indexes 0 to 3 are
                // read directly. The invariant culture makes string arguments with a decimal point
                // parse the same on any locale.
                mMinFreq_MHz = Convert.ToDouble(vars[0], CultureInfo.InvariantCulture);
                mMaxFreq_MHz = Convert.ToDouble(vars[1], CultureInfo.InvariantCulture);
                mArbRmsScaling = Convert.ToDouble(vars[2], CultureInfo.InvariantCulture);
                mRunTimeScaling = Convert.ToDouble(vars[3], CultureInfo.InvariantCulture);
            }
            // Example: scalings 1 and 0.7 give 0.7, and 0.5 and 0.7 give 0.35.
            mTotalScaleFactor = mArbRmsScaling * mRunTimeScaling;

            PauseService.Check(this);

            // Check the frequency parameters
            if (mMinFreq_MHz == mMaxFreq_MHz)
            {
                mCalType = "DC";
                // The calibration call is the left operand of &&, so it always runs even when
                // mPassStatus is already false.
                mPassStatus = CalIQDC() && mPassStatus;
            }
            else
            {
                // Replaces the product computed above, so the swept run always uses 0.7.
                mTotalScaleFactor = 0.7;
                mCalType = "vsFrequency";
                mPassStatus = CalIQVsFreq(mMinFreq_MHz, mMaxFreq_MHz) && mPassStatus;
            }
            //If pass status is true..make final pass
            if (mPassStatus)
                Status = PrimaryOutcome.Pass;
            else
                Status = PrimaryOutcome.Fail;
            return Status;
        }


        private bool calIqGainDacCorr()
        {
            // This routine is not currently called because it was determined that the
            // I and Q gain DAC correctionss can't be corrected in this way (Slug is not linear).
            bool passStatus = mDut.GetErrorText() != "";
            // Set the Q and I Vernier DACs so the I and Q gains are centered.
            double qAndIDac = 384.0;
            double kFeldsparDacFs = 1407.0;
            double gainDacVernSetting = 0;
            mDut.WriteLatch(mNames.IGainDacName, (int)gainDacVernSetting);
            mDut.WriteLatch(mNames.QGainDacName, (int)gainDacVernSetting);
            // Average I and Q Delta Meas (AM value) is stored here and used
            // later to normalize the results of the IqGainDac corrections.
            double avgIAmMeas = makeIqDeltMeas(mNames.AbusI);
            double avgQAmMeas = makeIqDeltMeas(mNames.AbusQ);
            // Scales the reference reading by 1407 / 384; a reading of 0.1 gives about 0.366.
            double unCorrectedIgainForced = avgIAmMeas * kFeldsparDacFs / qAndIDac;
            double unCorrectedQgainForced = avgQAmMeas * kFeldsparDacFs / qAndIDac;
            // This loop takes a measurement at several nomnal Vernier DAC
            // settings, the nom-vernier settings are in powers of 2.
            passStatus = true;
            int vernDacNomSetting = 1;
            List<double> actualIgainForced = new List<double>();
            List<double> actualQgainForced = new List<double>();
            for (int j = 0; j < 10; j++)
            {
                // Actual gain of I or Q channel at an arbitrary vernier dac
                // setting:
                double gainAtNomVern = (vernDacNomSetting + qAndIDac) / kFeldsparDacFs;
                double forcedGain = gainAtNomVern * unCorrectedIgainForced;
                double forcedGainQ = gainAtNomVern * unCorrectedQgainForced;
                // make a measurement and evaluate the result
                mDut.WriteLatch(mNames.IGainDacName, vernDacNomSetting);
                mDut.WriteLatch(mNames.QGainDacName, vernDacNomSetting);
                actualIgainForced.Add(makeIqDeltMeas(mNames.AbusI) / forcedGain);
                actualQgainForced.Add(makeIqDeltMeas(mNames.AbusQ) / forcedGainQ);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, mNames.IGainDacCorrArrayName + " element " + j + " = " + actualIgainForced[j]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, mNames.QGainDacCorrArrayName + " element " + j + " = " + actualQgainForced[j]);
                // check the limits on each measurement here in the loop.
                passStatus = actualIgainForced[j] < 1.02
                    && actualIgainForced[j] > 0.98
                    && (actualQgainForced[j] < 1.02 && actualQgainForced[j] > 0.98)
                    && passStatus;
                // Doubling after each pass gives settings 1, 2, 4 and so on up to 512 over the ten
                // passes.
                vernDacNomSetting <<= 1;
            }
            passStatus = (mDut.GetErrorText()) != "" && passStatus;
            if (passStatus)
            {
                // write the corrections to an arrays in memory.
                mDut.WriteCalArray(mNames.IGainDacCorrArrayName, actualIgainForced);
                mDut.WriteCalArray(mNames.QGainDacCorrArrayName, actualQgainForced);
            }
            else
                LoggingUtils.logErrorMessage("CalIQGainDacCorr", "Cal Values for IQ Gain DAC Correction outside of bounds");
            mPassStatus &= passStatus;
            return passStatus;
        }

        /// <summary>
        /// Reads the named Abus point twice with the same arguments and returns half the
        /// difference. Readings 0.8 and 0.2 give 0.3, and identical readings give 0.
        /// </summary>
        private double makeIqDeltMeas(String abusName)
        {
            double p1 = mDut.ReadAbus(abusName, 35, 0.1, 1.0);
            double p2 = mDut.ReadAbus(abusName, 35, 0.1, 1.0);
            return ((p1 - p2) * 0.5);
        }

        /// <summary>
        /// Derives the ALC reference DAC setting for one frequency by linear interpolation in
        /// mIQRefDacNomVernArray, adds a band offset and clips the result to [alcRefDacMin,
        /// alcRefDacMax]. It also returns a tolerance multiplier chosen by band, while the delay
        /// multiplier is 1 in every band. Frequencies above 6000 MHz are logged as invalid and
        /// return false, with offset 0 and both multipliers set to 1 so the out values are still
        /// assigned.
        /// </summary>
        private bool CalIqFreqOptimizations(double frequency, double alcRefDacMin, double alcRefDacMax, out double alcRefDacSetting, out double toleranceMultiplier, out double delayMultiplier)
        {
            string strName = "CalIqFreqOptimizations";
            bool passStatus = true;
            double alcRefDacSettingInterp = 0;
            double alcRefDacSettingOffset = 0;
            int lowerFrequencyIndex = MiscUtils.findIndexLowerBound(mIQFreqIndexArray, frequency);
            // Interpolates between the grid point at the lower-bound index and the next one, so
            // the grid must have a point after that index for this frequency.
            alcRefDacSettingInterp = MiscUtils.linearInterpolate(frequency, mIQFreqIndexArray[lowerFrequencyIndex], mIQRefDacNomVernArray[lowerFrequencyIndex], mIQFreqIndexArray[lowerFrequencyIndex + 1], mIQRefDacNomVernArray[lowerFrequencyIndex + 1]);
            // Bands: below 2200 MHz (both first branches) the offset is -500; up to and including
            // 3000 it is -250. Below 4500 the tolerance multiplier is 1.5, and up to and including
            // 6000 it is 2.
            if (frequency < 350)
            {
                alcRefDacSettingOffset = -500;
                toleranceMultiplier = 1;
                delayMultiplier = 1;
            }
            else if (frequency < 2200)
            {
                alcRefDacSettingOffset = -500;
                toleranceMultiplier = 1;
                delayMultiplier = 1;
            }
            else if (frequency <= 3000)
            {
                alcRefDacSettingOffset = -250;
                toleranceMultiplier = 1;
                delayMultiplier = 1;
            }
            else if (frequency < 4500)
            {
                alcRefDacSettingOffset = 0;
                toleranceMultiplier = 1.5;
                delayMultiplier = 1;
            }
            else if (frequency <= 6000)
            {
                alcRefDacSettingOffset = 0;
                toleranceMultiplier = 2;
                delayMultiplier = 1;
            }
            else
            {
                LoggingUtils.logErrorMessage(strName, "Invalid frequency.");
                passStatus = false;
                toleranceMultiplier = 1;
                delayMultiplier = 1;
            }
            // Example: an interpolated 1800 at 2500 MHz gives 1550. An interpolated 300 at 1000
            // MHz gives -200, which the clip raises to the lower limit of 0 used by CalIQRFOutput.
            alcRefDacSetting = alcRefDacSettingInterp + alcRefDacSettingOffset;
            alcRefDacSetting = MiscUtils.clip(alcRefDacSetting, alcRefDacMin, alcRefDacMax);
            return passStatus;
        }

        /// <summary>
        /// Sets up the DUT for the sweep: reset, zero baseband frequency offset, RF on, ALC loop
        /// open and 0 dBm. It then runs the swept calibration and sets AlcOpen back to false once
        /// that returns, pass or fail.
        /// </summary>
        private bool CalIQVsFreq(double calStartFreq, double calStopFreq)
        {
            bool passStatus = false;
            double alcResumePower = 0;

            mDut.Reset();
            mDut.BBFreqOffset = 0.0;
            mDut.RFState = true;
            mDut.AlcOpen = true;
            mDut.Amplitude_dBm = alcResumePower;
            passStatus = CalIQRFOutput(calStartFreq, calStopFreq);
            mDut.AlcOpen = false;
            return passStatus;
        }

        /// <summary>
        /// Single-point variant. It sets the amplitude to 0 dBm, sets AttenStep to -1, then raises
        /// the amplitude to 5 dBm before turning RF on and opening the ALC loop, with no Reset. It
        /// then runs CalIQRFOutput, whose DC branch takes the ALC reference setting from the start
        /// frequency and does not set the DUT frequency itself. Afterwards it reads the gain ratio,
        /// quadrature and offset latches.
        /// </summary>
        private bool CalIQDC()
        {
            bool passStatus = false;
            double cwPower = 0;

            double iqQuadDacValue = 0;
            double iOffsetDacValue = 0;
            double qOffsetDacValue = 0;
            mDut.Amplitude_dBm = cwPower;
            mDut.AttenStep = -1;
            mDut.Amplitude_dBm = 5;
            mDut.RFState = true;
            mDut.AlcOpen = true;
            mDut.BBFreqOffset = 0;
            passStatus = CalIQRFOutput(mMinFreq_MHz, mMaxFreq_MHz);
            double iqGainValue = mDut.ReadLatch(mNames.IQFeldsparGainRatio);
            iqQuadDacValue = mDut.ReadLatch(mNames.IQQuadDacName);
            iOffsetDacValue = mDut.ReadLatch(mNames.IOffsetDacName);
            qOffsetDacValue = mDut.ReadLatch(mNames.QOffsetDacName);
            return passStatus;
        }

        /// <summary>
        /// Drains the DUT error queue by reading entries until one whose first comma-separated
        /// field parses to 0. Every entry with a code other than 0, 501, 1501, -410 or 64 is logged
        /// and makes the method return true. Example: "5,text" parses to 5, is logged and sets the
        /// result, while an entry starting "0," ends the loop. A first field that is not an integer
        /// makes Convert.ToInt32 throw.
        /// </summary>
        private bool CheckAndClearErrors()
        {
            bool errFoundLocalStatus = false;
            int localIntStatus;
            string localStrStatus;
            // SlugDCM func, check errors and clear
            do
            {
                localStrStatus = mDut.GetError();
                localIntStatus = Convert.ToInt32(localStrStatus.Split(new char[] { ',' })[0], CultureInfo.InvariantCulture);
                if ((localIntStatus != 0) && (localIntStatus != 501) && (localIntStatus != 1501) && (localIntStatus != -410) && (localIntStatus != 64))
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "\nDUT Returned Error: " + localIntStatus + " : " + localStrStatus + "\n");
                    errFoundLocalStatus = true;
                }
            } while (!(localIntStatus == 0));
            return errFoundLocalStatus;
        }

        /// <summary>
        /// Builds the iteration objects, then adjusts either the single DC point or each IQ grid
        /// point between the start and stop frequencies. The swept branch seeds each point from the
        /// previous point's result. It writes the four cal arrays back only if no point failed and
        /// no untolerated DUT error remains. Failure counters and iteration counts are logged
        /// before the combined status is returned.
        /// </summary>
        private bool CalIQRFOutput(double calStartFreq_MHz, double calStopFreq_MHz)
        {
            string calRfOutputName = "calIqRfOutput";
            bool passStatus = false;
            bool abortCal = false;
            bool gainDataCorrected = false;
            // This flag determines if initial measurement setup and evaluation
            bool adjustAlc = true;
            bool adjustQuad = true;
            bool adjustGain = true;
            bool adjustIOff = true;
            bool adjustQOff = true;
            // Stays true only until the first swept point is set up; later points are seeded from
            // the previous index.
            bool forceAdjust = true;
            // This flag determines if ALC adjustment and evaluation
            // is forced to execute each time at every RF frequency.
            int alcFailureCounter = 0;
            int quadFailureCounter = 0;
            int gainFailureCounter = 0;
            int iOffFailureCounter = 0;
            int qOffFailureCounter = 0;
            int measDelayMsecAlc = 1;
            int measDelayMsecQuad = 1;
            int measDelayMsecGain = 1;
            int measDelayMsecOffs = 1;
            int measDelay_ms = 1;
            // 25 averages per measurement, scaled up by the DC branch (times 32) and by
            // CalIqRfOutputSingleFreq (doubled every fifth pass).
            int measNumAverages = 25;
            int measPeriod_ms = 1;
            // Step limit for each minimizeOffset run, separate from the 25 outer passes in
            // CalIqRfOutputSingleFreq.
            int maxIterations = 35;
            // Iteration and measurement tolerance variables.
            double initialSlope = 0;
            double targetOffset = 0;
            // Base pass thresholds on the measured deltas. The sweep multiplies them by the band
            // multiplier, so quad 0.014 becomes 0.028 between 4500 and 6000 MHz.
            double toleranceAlc = 0.15;
            double toleranceQuad = 0.014;
            double toleranceGain = 0.01;
            double toleranceOffs = 0.008;
            // Increases the delay by scale factor. Calculated along with tolerance
            double toleranceMultiplier = 1;
            double delayMultiplier = 1;
            double alcRefDacSetting = 0;
            //IQ Virtual Gain Limits
            double totalScaleFactorMin = 0.011;
            double totalScaleFactorMax = 0.999;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "IQ RF Output Calibration Parameters: " + calRfOutputName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "measDelayMsecAlc: " + measDelayMsecAlc);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "measDelayMsecQuad: " + measDelayMsecQuad);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "measDelayMsecGain: " + measDelayMsecGain);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "measDelayMsecOffs: " + measDelayMsecOffs);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "measDelay_ms: " + measDelay_ms);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "measNumAverages: " + measNumAverages);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "measPeriod_ms: " + measPeriod_ms);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "toleranceAlc: " + toleranceAlc);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "toleranceQuad: " + toleranceQuad);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "toleranceGain: " + toleranceGain);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "toleranceOffs: " + toleranceOffs);

            // Errors already queued on entry count as a failure, and the queue is drained either
            // way.
            passStatus = !CheckAndClearErrors();

            // Reloads the grid from the DUT, replacing the copy read in UserSetup.
            mIQFreqIndexArray = mDut.GetCalArray(mNames.IQFrequencyIndexArrayName);

            List<double> refDacAtNomVernArray = mDut.GetCalArray(mNames.RefDacAtNomVernArrayName);

            List<double> freqIndexArray = mDut.GetCalArray(mNames.FrequencyIndexArrayName);


            bool isExtrapolate = true;
            // Resamples the reference DAC table from its own frequency grid onto the IQ grid
            // within 1 to 6000 MHz, with extrapolation enabled. This lets CalIqFreqOptimizations
            // index it with IQ grid indexes.
            MiscUtils.FillArrayWithNewIndex(out mIQRefDacNomVernArray, mIQRefDacNomVernArray, mIQFreqIndexArray, refDacAtNomVernArray, freqIndexArray, mFreqLowerBound, mFreqUpperBound, isExtrapolate);

            // ALC modulation offset DAC: range 0 to 4095, starting at 2048.
            double currentSetting = 2048;
            double settingMin = 0;
            double settingMax = 4095;
            double increment = 1.0;
            mAlcModOffsetDacSettingObj = new AlcDacSetting(mDut, mNames.AlcModOffsetDacName, currentSetting, settingMin, settingMax, increment);
            // The ALC reference DAC starts from the value the DUT currently holds and shares the 0
            // to 4095 limits.
            currentSetting = mDut.ReadLatch(mNames.AlcRefDacName);
            mAlcRefDacSettingObj = new AlcDacSetting(mDut, mNames.AlcRefDacName, currentSetting, settingMin, settingMax, increment);
            double tolerance = 0.0;
            mAlcLoopIntAbusMeasObj = new AbusMeas(mDut, mNames.AbusAlcIntegrator, tolerance, measDelay_ms, measPeriod_ms, measNumAverages);
            // The first integrator reading becomes the measurement tolerance passed to every
            // measurement and iteration object built below; MeasValue is then reset to 0.
            tolerance = mAlcLoopIntAbusMeasObj.MakeMeas();
            mAlcLoopIntAbusMeasObj.MeasValue = 0;
            // ALC iteration: drives the reference DAC against the integrator reading, with target
            // offset 0, iteration tolerance 0.15 and at most 35 steps.
            mIQAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration("Minimize Offset Iteration - " + mNames.AlcRefDacName, mAlcRefDacSettingObj, mAlcLoopIntAbusMeasObj, currentSetting, tolerance, initialSlope, toleranceAlc, targetOffset, maxIterations);
            // The I and Q gain latches are always set to 0 while adjusting IQ.
            // However, the modulation arb magnitude is used as a "virtual gain" for
            // adjustment of these gain DACs and the actual power level is adjusted
            // using the efficiency factors.

            currentSetting = 0x8000;
            // Quadrature DAC: full range 0 to 65535, starting at 32768.
            settingMin = 0x0000;
            settingMax = 0xFFFF;
            increment = 1.0;
            mIQQuadDacSettingObj = new DacSetting(mDut, mNames.IQQuadDacName, currentSetting, settingMin, settingMax, increment);
            mIQQuadAbusMeasObj = new AbusMeas(mDut, mNames.AbusAlcIntegrator, tolerance, measDelayMsecQuad, measPeriod_ms, measNumAverages);
            // Each IQ delta measurement reads the ALC integrator through its own AbusMeas and
            // computes its delta with a SlugUtilities delegate, bounded to -12 to 12. It receives
            // the scale factor as it stands here, before the clip further down.
            mIQQuadDeltaMeasObj = new SlugIQDeltaMeas(mDut, "Quad Delta", mIQQuadAbusMeasObj, new DeltaMeasDelegate(SlugUtilities.IqQuadImbDeltaMeas), tolerance, -12.0, 12.0, mTotalScaleFactor);
            mIQQuadMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - " + mNames.IQQuadDacName, mIQQuadDacSettingObj, mIQQuadDeltaMeasObj, currentSetting, tolerance, initialSlope, toleranceQuad, targetOffset, maxIterations);
            // Gain ratio latch: -0.15 to 0.15 in steps of 0.000025, which is 12000 steps across
            // the range, starting at 0.
            currentSetting = 0;
            settingMin = -.15;
            settingMax = .15;
            increment = .000025;
            mIQGainFeldsparDacSettingObj = new DacSetting(mDut, mNames.IQFeldsparGainRatio, currentSetting, settingMin, settingMax, increment);
            mIQGainAbusMeasObj = new AbusMeas(mDut, mNames.AbusAlcIntegrator, tolerance, measDelayMsecGain, measPeriod_ms, measNumAverages);
            mIQGainDeltaMeasObj = new SlugIQDeltaMeas(mDut, "Gain Delta", mIQGainAbusMeasObj, new DeltaMeasDelegate(SlugUtilities.IqGainImbDeltaMeas), tolerance, -12.0, 12.0, mTotalScaleFactor);
            mIQGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - " + mNames.IQFeldsparGainRatio, mIQGainFeldsparDacSettingObj, mIQGainDeltaMeasObj, currentSetting, tolerance, initialSlope, toleranceGain, targetOffset, maxIterations);
            currentSetting = 0;
            settingMin = -1023;
            settingMax = 1023;
            increment = 1.0;
            mIQIOffsetDacSettingObj = new DacSetting(mDut, mNames.IOffsetDacName, currentSetting, settingMin, settingMax, increment);
            mIOffsetAbusMeasObj = new AbusMeas(mDut, mNames.AbusAlcIntegrator, tolerance, measDelayMsecOffs, measPeriod_ms, measNumAverages);
            mIOffsetDeltaMeasObj = new SlugIQDeltaMeas(mDut, "I Offset Delta", mIOffsetAbusMeasObj, new DeltaMeasDelegate(SlugUtilities.IqIOffsetDeltaMeas), tolerance, -12.0, 12.0, mTotalScaleFactor);
            mIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - " + mNames.IOffsetDacName, mIQIOffsetDacSettingObj, mIOffsetDeltaMeasObj, currentSetting, tolerance, initialSlope, toleranceOffs, targetOffset, maxIterations);
            mIQQOffsetDacSettingObj = new DacSetting(mDut, mNames.QOffsetDacName, currentSetting, settingMin, settingMax, increment);
            mQOffsetAbusMeasObj = new AbusMeas(mDut, mNames.AbusAlcIntegrator, tolerance, measDelayMsecOffs, measPeriod_ms, measNumAverages);
            mQOffsetDeltaMeasObj = new SlugIQDeltaMeas(mDut, "Q Offset Delta", mQOffsetAbusMeasObj, new DeltaMeasDelegate(SlugUtilities.IqQOffsetDeltaMeas), tolerance, -12.0, 12.0, mTotalScaleFactor);
            mQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - " + mNames.QOffsetDacName, mIQQOffsetDacSettingObj, mQOffsetDeltaMeasObj, currentSetting, tolerance, initialSlope, toleranceOffs, targetOffset, maxIterations);
            // Set the virtual gain to full
            SlugUtilities.IqCirclePoint(mDut, 1, 0, mTotalScaleFactor);
            // Check the valid tange of the efficiency factor...max out at total scale factor limits
            mTotalScaleFactor = MiscUtils.clip(mTotalScaleFactor, totalScaleFactorMin, totalScaleFactorMax);
            mDut.WriteLatch(mNames.IQVirtualGain, mTotalScaleFactor);
            // The gain ratio latch restarts at 0 on every call, matching the gain iteration's
            // initial setting.
            mDut.WriteLatch(mNames.IQFeldsparGainRatio, 0.0);
            PauseService.Check(this);

            switch (mCalType)
            {
                case "DC":
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Frequency: " + calStartFreq_MHz);
                    // DC uses only the start frequency to pick the ALC reference setting and
                    // multipliers.
                    passStatus = CalIqFreqOptimizations(calStartFreq_MHz, mAlcRefDacSettingObj.SettingLowerLimit, mAlcRefDacSettingObj.SettingUpperLimit, out alcRefDacSetting, out toleranceMultiplier, out delayMultiplier) && passStatus;
                    mAlcRefDacSettingObj.ApplySetting(alcRefDacSetting);
                    // Open ALC Loop
                    mDut.AlcOpen = true;
                    if (mDut.unleveled)
                    {
                    }
                    // Decrease the tolerances by a factor of things, increase the measurement
                    // averages by a factor of things.
                    //Multi-iteration measurement
                    mIQQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages *= 32;
                    mIQGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages *= 32;
                    mIOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages *= 32;
                    mQOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages *= 32;
                    // 1.0 / 2.5 scales each tolerance by 0.4, so quad 0.014 becomes 0.0056 and the
                    // offsets' 0.008 becomes 0.0032; averages go from 25 to 800.
                    mIQQuadMinimizeOffsetIterationObj.Tolerance = 1.0 / 2.5 * mIQQuadMinimizeOffsetIterationObj.Tolerance;
                    mIQGainMinimizeOffsetIterationObj.Tolerance = 1.0 / 2.5 * mIQGainMinimizeOffsetIterationObj.Tolerance;
                    mIOffsetMinimizeOffsetIterationObj.Tolerance = 1.0 / 2.5 * mIOffsetMinimizeOffsetIterationObj.Tolerance;
                    mQOffsetMinimizeOffsetIterationObj.Tolerance = 1.0 / 2.5 * mQOffsetMinimizeOffsetIterationObj.Tolerance;
                    // Dramatically increase the delay for all measurements.
                    mIQQuadMinimizeOffsetIterationObj.MeasObj.MeasDelay_ms = (int)(measDelayMsecQuad * delayMultiplier * 3);
                    mIQGainMinimizeOffsetIterationObj.MeasObj.MeasDelay_ms = (int)(measDelayMsecQuad * delayMultiplier * 3);
                    mIOffsetMinimizeOffsetIterationObj.MeasObj.MeasDelay_ms = (int)(measDelayMsecQuad * delayMultiplier * 3);
                    mQOffsetMinimizeOffsetIterationObj.MeasObj.MeasDelay_ms = (int)(measDelayMsecQuad * delayMultiplier * 3);
                    // Applying Default Parameters
                    mIQAlcModMinimizeOffsetIterationObj.SettingValue = mIQAlcModMinimizeOffsetIterationObj.ReadSetting();
                    mIQQuadMinimizeOffsetIterationObj.SettingValue = mIQQuadMinimizeOffsetIterationObj.ReadSetting();
                    mIQGainMinimizeOffsetIterationObj.SettingValue = 0;
                    mIOffsetMinimizeOffsetIterationObj.SettingValue = mIOffsetMinimizeOffsetIterationObj.ReadSetting();
                    mQOffsetMinimizeOffsetIterationObj.SettingValue = mQOffsetMinimizeOffsetIterationObj.ReadSetting();
                    // Waits 100 ms and calls OperationComplete before the adjustment starts.
                    MiscUtils.sleep(100);
                    mDut.OperationComplete();
                    passStatus = CalIqRfOutputSingleFreq(ref alcFailureCounter, ref quadFailureCounter, ref gainFailureCounter, ref iOffFailureCounter, ref qOffFailureCounter, adjustAlc, adjustQuad, adjustGain, adjustIOff, adjustQOff) && passStatus;
                    PauseService.Check(this);
                    break;
                default:
                    // Working copies of the four stored arrays, updated per point and written back
                    // only at the end when passStatus holds.
                    mCalIQGainImbArray = mDut.GetCalArray(mNames.IQGainImbalanceArrayName);
                    mCalIQQuadImbArray = mDut.GetCalArray(mNames.IQQuadratureArrayName);
                    mCalIOffsetArray = mDut.GetCalArray(mNames.IOffsetArrayName);
                    mCalQOffsetArray = mDut.GetCalArray(mNames.QOffsetArrayName);
                    // Correct the Corrupt array element from 12-15-09 slug revC FW 2.08r4.12 (IQ Gain)
                    int iqGainHardwareCalDataSize = mCalIQGainImbArray.Count;
                    gainDataCorrected = false;
                    // Any stored gain value outside the gain iteration's -0.15 to 0.15 limits is
                    // replaced by 0, so 0.2 becomes 0 and 0.1 is kept.
                    for (int calIndex = 0; calIndex < iqGainHardwareCalDataSize && !abortCal; ++calIndex)
                    {
                        if (!MiscUtils.CheckLimits(mCalIQGainImbArray[calIndex], mIQGainMinimizeOffsetIterationObj.SettingLowerLimit, mIQGainMinimizeOffsetIterationObj.SettingUpperLimit))
                        {
                            gainDataCorrected = true;
                            mCalIQGainImbArray[calIndex] = 0;
                        }
                    }
                    // Written back right away, before the sweep, so this correction stays even if
                    // the sweep later fails.
                    if (gainDataCorrected)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "Correcting corrupt IQ Gain calibration data array.");
                        mDut.WriteCalArray(mNames.IQGainImbalanceArrayName, mCalIQGainImbArray);
                    }
                    // Determine the correct indexes for the start and stop frequencies. Otherwise, set the start and stop index to the whole array.
                    int freqLowerLimitIndex = MiscUtils.findIndexLowerBound(mIQFreqIndexArray, calStartFreq_MHz);
                    int freqUpperLimitIndex;
                    if (mIQFreqIndexArray.Contains(calStopFreq_MHz))
                        freqUpperLimitIndex = mIQFreqIndexArray.IndexOf(calStopFreq_MHz);
                    else
                        freqUpperLimitIndex = MiscUtils.findIndexLowerBound(mIQFreqIndexArray, calStopFreq_MHz) + 1;
                    // Keeps lower no greater than upper, and upper no greater than the gain
                    // array's element count; the loop includes upper itself.
                    freqLowerLimitIndex = MiscUtils.clip(freqLowerLimitIndex, 0, freqUpperLimitIndex);
                    freqUpperLimitIndex = MiscUtils.clip(freqUpperLimitIndex, freqLowerLimitIndex, iqGainHardwareCalDataSize);
                    mDut.OperationComplete();
                    PauseService.Check(this);
                    // Once passStatus is false, the loop exits at the top of the next pass. Points
                    // after a failure keep their stored values, and nothing is written back.
                    for (int i = freqLowerLimitIndex; i <= freqUpperLimitIndex; i++)
                    {
                        if (!passStatus)
                            break;
                        if (abortCal)
                            break;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Frequency(MHz): " + mIQFreqIndexArray[i]);
                        // Each point sets the DUT frequency, then the band-dependent ALC reference
                        // value, then opens the loop. MinimizeIntV re-levels with that value only
                        // when the DUT reports unleveled.
                        mDut.Frequency_MHz = mIQFreqIndexArray[i];
                        passStatus = CalIqFreqOptimizations(mIQFreqIndexArray[i], mAlcRefDacSettingObj.SettingLowerLimit, mAlcRefDacSettingObj.SettingUpperLimit, out alcRefDacSetting, out toleranceMultiplier, out delayMultiplier) && passStatus;
                        mAlcRefDacSettingObj.ApplySetting(alcRefDacSetting);
                        // Open ALC Loop
                        mDut.AlcOpen = true;
                        if (mDut.unleveled)
                            mAlcSlugUtils.MinimizeIntV(alcRefDacSetting);
                        //Multi-iteration measurement
                        mIQQuadMinimizeOffsetIterationObj.Tolerance = toleranceQuad * toleranceMultiplier;
                        mIQGainMinimizeOffsetIterationObj.Tolerance = toleranceGain * toleranceMultiplier;
                        mIOffsetMinimizeOffsetIterationObj.Tolerance = toleranceOffs * toleranceMultiplier;
                        mQOffsetMinimizeOffsetIterationObj.Tolerance = toleranceOffs * toleranceMultiplier;
                        // Delays are set on the iteration objects; with 1 ms bases and a
                        // multiplier of 1 they stay at 1 ms.
                        mIQQuadMinimizeOffsetIterationObj.MeasDelay_ms = (int)(measDelayMsecQuad * delayMultiplier);
                        mIQGainMinimizeOffsetIterationObj.MeasDelay_ms = (int)(measDelayMsecGain * delayMultiplier);
                        mIOffsetMinimizeOffsetIterationObj.MeasDelay_ms = (int)(measDelayMsecOffs * delayMultiplier);
                        mQOffsetMinimizeOffsetIterationObj.MeasDelay_ms = (int)(measDelayMsecOffs * delayMultiplier);
                        // First point: the ALC value is read from hardware, the IQ objects reapply
                        // their own current SettingValue, and the code waits 100 ms.
                        if (forceAdjust)
                        {
                            mIQAlcModMinimizeOffsetIterationObj.SettingValue = mIQAlcModMinimizeOffsetIterationObj.ReadSetting();
                            mIQQuadMinimizeOffsetIterationObj.ApplySetting(mIQQuadMinimizeOffsetIterationObj.SettingValue);
                            mIQGainMinimizeOffsetIterationObj.ApplySetting(mIQGainMinimizeOffsetIterationObj.SettingValue);
                            mIOffsetMinimizeOffsetIterationObj.ApplySetting(mIOffsetMinimizeOffsetIterationObj.SettingValue);
                            mQOffsetMinimizeOffsetIterationObj.ApplySetting(mQOffsetMinimizeOffsetIterationObj.SettingValue);
                            MiscUtils.sleep(100);
                            forceAdjust = false;
                        }
                        else
                        {
                            // Later points start from the last ALC SettingValue and from the
                            // previous index of each array. When the previous point's results were
                            // within limits, this loop has already overwritten that entry with
                            // them.
                            mIQAlcModMinimizeOffsetIterationObj.ApplySetting(mIQAlcModMinimizeOffsetIterationObj.SettingValue);
                            mIQQuadMinimizeOffsetIterationObj.ApplySetting(mCalIQQuadImbArray[i - 1]);
                            mIQGainMinimizeOffsetIterationObj.ApplySetting(mCalIQGainImbArray[i - 1]);
                            mIOffsetMinimizeOffsetIterationObj.ApplySetting(mCalIOffsetArray[i - 1]);
                            mQOffsetMinimizeOffsetIterationObj.ApplySetting(mCalQOffsetArray[i - 1]);
                        }

                        // ANDed in, so one failed point fails the whole sweep.
                        passStatus = CalIqRfOutputSingleFreq(ref alcFailureCounter, ref quadFailureCounter, ref gainFailureCounter, ref iOffFailureCounter, ref qOffFailureCounter, adjustAlc, adjustQuad, adjustGain, adjustIOff, adjustQOff) && passStatus;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Frequency: " + mIQFreqIndexArray[i]);
                        // The limit check applies to the value already stored at index i, before
                        // it is replaced by the new setting. An out-of-range stored value fails
                        // the point and stays unchanged.
                        if (MiscUtils.CheckLimits(mCalIQQuadImbArray[i], mIQQuadMinimizeOffsetIterationObj.SettingLowerLimit, mIQQuadMinimizeOffsetIterationObj.SettingUpperLimit))
                            mCalIQQuadImbArray[i] = mIQQuadMinimizeOffsetIterationObj.SettingValue;
                        else
                        {
                            passStatus = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "IQ Quad calibration data out of allowable range.");
                        }
                        if (MiscUtils.CheckLimits(mCalIQGainImbArray[i], mIQGainMinimizeOffsetIterationObj.SettingLowerLimit, mIQGainMinimizeOffsetIterationObj.SettingUpperLimit))
                            mCalIQGainImbArray[i] = mIQGainMinimizeOffsetIterationObj.SettingValue;
                        else
                        {
                            passStatus = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "IQ Gain calibration data out of allowable range.");
                        }
                        if (MiscUtils.CheckLimits(mCalIOffsetArray[i], mIOffsetMinimizeOffsetIterationObj.SettingLowerLimit, mIOffsetMinimizeOffsetIterationObj.SettingUpperLimit))
                            mCalIOffsetArray[i] = mIOffsetMinimizeOffsetIterationObj.SettingValue;
                        else
                        {
                            passStatus = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "IQ IOff calibration data out of allowable range.");
                        }
                        if (MiscUtils.CheckLimits(mCalQOffsetArray[i], mQOffsetMinimizeOffsetIterationObj.SettingLowerLimit, mQOffsetMinimizeOffsetIterationObj.SettingUpperLimit))
                            mCalQOffsetArray[i] = mQOffsetMinimizeOffsetIterationObj.SettingValue;
                        else
                        {
                            passStatus = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "IQ QOff calibration data out of allowable range.");
                        }
                        PauseService.Check(this);
                        // DUT errors raised at this point also fail the sweep, which then stops at
                        // the next pass.
                        passStatus = !CheckAndClearErrors() && passStatus;
                    }
                    // Final drain of the error queue; any untolerated error blocks all four
                    // writes.
                    passStatus = !CheckAndClearErrors() && passStatus;
                    if (passStatus)
                    {
                        // The four arrays are written together or not at all.
                        mDut.WriteCalArray(mNames.IQQuadratureArrayName, mCalIQQuadImbArray);
                        mDut.WriteCalArray(mNames.IQGainImbalanceArrayName, mCalIQGainImbArray);
                        mDut.WriteCalArray(mNames.IOffsetArrayName, mCalIOffsetArray);
                        mDut.WriteCalArray(mNames.QOffsetArrayName, mCalQOffsetArray);
                    }
                    break;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "quadFailureCounter: " + quadFailureCounter);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "gainFailureCounter: " + gainFailureCounter);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "iOffFailureCounter: " + iOffFailureCounter);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "qOffFailureCounter: " + qOffFailureCounter);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "quadNumIterations: " + mIQQuadMinimizeOffsetIterationObj.NumIterations);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "gainNumIterations: " + mIQGainMinimizeOffsetIterationObj.NumIterations);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "iOffNumIterations: " + mIOffsetMinimizeOffsetIterationObj.NumIterations);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "qOffNumIterations: " + mQOffsetMinimizeOffsetIterationObj.NumIterations);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, "passStatus: " + passStatus);
            return passStatus;
        }

        /// <summary>
        /// Adjusts the current point. CalIqAlcSetup runs first and is forced when adjustAlc is
        /// true. Then up to 25 passes run minimizeOffset for each IQ quantity still flagged and
        /// re-measure all four. A quantity whose absolute delta is below its tolerance times a
        /// local multiplier, starting at 1.5, is not adjusted on the next pass; one that fails is
        /// flagged again and its counter raised. Returns true only when no step failed and, on the
        /// last pass, all four deltas were within tolerance and the ALC had not drifted.
        /// </summary>
        private bool CalIqRfOutputSingleFreq(ref int alcFailureCounter, ref int quadFailureCounter, ref int gainFailureCounter, ref int iOffFailureCounter, ref int qOffFailureCounter, bool adjustAlc, bool adjustQuad, bool adjustGain, bool adjustIOff, bool adjustQOff)
        {
            bool passStatus = false;
            bool exitCriterion = false;
            int quadNumIterationsLocal = 0;
            int gainNumIterationsLocal = 0;
            int loopNumber = 0;
            int maxQuadNumIterations = 25;
            // Averages are saved here and restored at the end, so doubling during this call is
            // undone before the next point.
            int measNumAveragesQuad = mIQQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            int measNumAveragesGain = mIQGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            int measNumAveragesIOffs = mIOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            int measNumAveragesQOffs = mIOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            // Every fifth pass doubles the averages and every tenth pass doubles the tolerance
            // multiplier. Starting from 25 averages, pass 5 gives 50, pass 10 gives 100 with
            // multiplier 3, and pass 20 gives 400 with multiplier 6.
            double scaleNumAvgsEvery = 5;
            double scaleToleranceEvery = 10;
            double toleranceMultiplier = 1.5;
            // Allowed ALC integrator drift during the loop; above 5 the ALC is readjusted and
            // another pass is forced.
            double alcVernDelta_MaxValue = 5;
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, 3);
            // The IQ circle point and virtual gain latch are reapplied at every point, before the
            // ALC is set up.
            SlugUtilities.IqCirclePoint(mDut, 1, mIQAlcModMinimizeOffsetIterationObj.MeasDelay_ms, mTotalScaleFactor);
            mDut.WriteLatch(mNames.IQVirtualGain, mTotalScaleFactor);
            passStatus = CalIqAlcSetup(ref alcFailureCounter, adjustAlc);
            // Later calls to CalIqAlcSetup in the loop therefore adjust only when the integrator
            // reading exceeds 2.
            adjustAlc = false;
            if (passStatus)
            {
                // Iterate multiple times in an attempt to obtain acceptable measurements.
                do
                {
                    ++loopNumber;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Loop Number: " + loopNumber);
                    // With whole numbers, IEEERemainder returns exactly 0 only when loopNumber is
                    // a multiple of 5.
                    if (Math.IEEERemainder(loopNumber, scaleNumAvgsEvery) == 0.0)
                    {
                        mIQQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages *= 2;
                        mIQGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages *= 2;
                        mIOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages *= 2;
                        mQOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages *= 2;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Num Quad Avgs: " + mIQQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Num Gain Avgs: " + mIQGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Num IOff Avgs: " + mIOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Num QOff Avgs: " + mQOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages);
                    }

                    if (Math.IEEERemainder(loopNumber, scaleToleranceEvery) == 0.0)
                    {
                        toleranceMultiplier *= 2;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Tolerance Mult: " + toleranceMultiplier);
                    }

                    if (adjustQuad)
                    {
                        mIQQuadMinimizeOffsetIterationObj.MeasValue = 0;
                        // The minimizeOffset call is the left operand of &&, so it still runs
                        // after an earlier failure; only the combined flag records the failure.
                        passStatus = IterationRoutines.minimizeOffset(mIQQuadMinimizeOffsetIterationObj, out quadNumIterationsLocal, out gainNumIterationsLocal) && passStatus;
                    }

                    if (adjustGain)
                    {
                        mIQGainMinimizeOffsetIterationObj.MeasValue = 0;
                        passStatus = IterationRoutines.minimizeOffset(mIQGainMinimizeOffsetIterationObj, out quadNumIterationsLocal, out gainNumIterationsLocal) && passStatus;
                    }

                    if (adjustIOff)
                    {
                        mIOffsetMinimizeOffsetIterationObj.MeasValue = 0;
                        passStatus = IterationRoutines.minimizeOffset(mIOffsetMinimizeOffsetIterationObj, out quadNumIterationsLocal, out gainNumIterationsLocal) && passStatus;
                    }

                    if (adjustQOff)
                    {
                        mQOffsetMinimizeOffsetIterationObj.MeasValue = 0;
                        passStatus = IterationRoutines.minimizeOffset(mQOffsetMinimizeOffsetIterationObj, out quadNumIterationsLocal, out gainNumIterationsLocal) && passStatus;
                    }

                    // Only the quad check can set exitCriterion to true, and each later failed
                    // check clears it, so the loop ends early only when all four pass in the same
                    // pass. Every quantity is re-measured on each pass, even those not adjusted
                    // this time.
                    if (Math.Abs(mIQQuadMinimizeOffsetIterationObj.MakeMeas()) < mIQQuadMinimizeOffsetIterationObj.Tolerance * toleranceMultiplier)
                    {
                        exitCriterion = true;
                        adjustQuad = false;
                    }
                    else
                    {
                        quadFailureCounter = quadFailureCounter + 1;
                        exitCriterion = false;
                        adjustQuad = true;
                    }

                    if (Math.Abs(mIQGainMinimizeOffsetIterationObj.MakeMeas()) < mIQGainMinimizeOffsetIterationObj.Tolerance * toleranceMultiplier)
                    {
                        adjustGain = false;
                    }
                    else
                    {
                        gainFailureCounter = gainFailureCounter + 1;
                        exitCriterion = false;
                        adjustGain = true;
                    }

                    if (Math.Abs(mIOffsetMinimizeOffsetIterationObj.MakeMeas()) < mIOffsetMinimizeOffsetIterationObj.Tolerance * toleranceMultiplier)
                    {
                        adjustIOff = false;
                    }
                    else
                    {
                        iOffFailureCounter = iOffFailureCounter + 1;
                        exitCriterion = false;
                        adjustIOff = true;
                    }

                    if (Math.Abs(mQOffsetMinimizeOffsetIterationObj.MakeMeas()) < mQOffsetMinimizeOffsetIterationObj.Tolerance * toleranceMultiplier)
                    {
                        adjustQOff = false;
                    }
                    else
                    {
                        qOffFailureCounter = qOffFailureCounter + 1;
                        exitCriterion = false;
                        adjustQOff = true;
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Loop Number: " + loopNumber);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Quad Delta: " + mIQQuadMinimizeOffsetIterationObj.MeasValue);
                    if (Math.Abs(mIQQuadMinimizeOffsetIterationObj.MeasValue) < (mIQQuadMinimizeOffsetIterationObj.Tolerance * toleranceMultiplier))
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Passed");
                    else
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Failed");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Gain Delta: " + mIQGainMinimizeOffsetIterationObj.MeasValue);
                    if (Math.Abs(mIQGainMinimizeOffsetIterationObj.MeasValue) < (mIQGainMinimizeOffsetIterationObj.Tolerance * toleranceMultiplier))
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Passed");
                    else
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Failed");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "IOff Delta: " + mIOffsetMinimizeOffsetIterationObj.MeasValue);
                    if (Math.Abs(mIOffsetMinimizeOffsetIterationObj.MeasValue) < (mIOffsetMinimizeOffsetIterationObj.Tolerance * toleranceMultiplier))
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Passed");
                    else
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Failed");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "QOff Delta: " + mQOffsetMinimizeOffsetIterationObj.MeasValue);
                    if (Math.Abs(mQOffsetMinimizeOffsetIterationObj.MeasValue) < (mQOffsetMinimizeOffsetIterationObj.Tolerance * toleranceMultiplier))
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Passed");
                    else
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Failed");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Quad Setting: " + mIQQuadMinimizeOffsetIterationObj.SettingValue);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Gain Setting: " + mIQGainMinimizeOffsetIterationObj.SettingValue);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "I Gain Setting: " + mDut.ReadLatch(mNames.IGainDacName));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "Q Gain Setting: " + mDut.ReadLatch(mNames.QGainDacName));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "IOff Setting: " + mIOffsetMinimizeOffsetIterationObj.SettingValue);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "QOff Setting: " + mQOffsetMinimizeOffsetIterationObj.SettingValue);
                    if (exitCriterion)
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "ExitCriterion: Passed");
                    else
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "ExitCriterion: Failed");
                    // Increment the ALC re-entrant counter if ALC darts away
                    if (Math.Abs(mIQAlcModMinimizeOffsetIterationObj.MakeMeas()) > alcVernDelta_MaxValue)
                    {
                        // Slug revB1 hardware requires offsets to be adjusted if we need to re-adjust the alc.
                        passStatus = CalIqAlcSetup(ref alcFailureCounter, adjustAlc);
                        // A readjustment forces another pass even if all four deltas passed, as
                        // long as passes remain.
                        exitCriterion = false;
                    }
                }

                while (loopNumber < maxQuadNumIterations && exitCriterion == false && passStatus);
            }
            // Two failure cases are logged separately: a lower-level step failed, or every step
            // ran but tolerance was not met within 25 passes.
            if (!passStatus)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "The IQ Adjustment failed at the current RF frequency." + "\n" + "A lower level iteration operation failed." + "\n" + "Frequency: " + mDut.Frequency_MHz);
            else if (!exitCriterion)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "The IQ Adjustment failed at the current RF frequency." + "\n" + "All operations completed successfully, but the iteration" + "\n" + "tolerance criterion was not satisfied." + "\n" + "Frequency(Mhz): " + mDut.Frequency_MHz);
            }

            // The speedup latch is written to 3 on exit, as on entry.
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, 3);
            mIQQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = measNumAveragesQuad;
            mIQGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = measNumAveragesGain;
            mIOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = measNumAveragesIOffs;
            mQOffsetMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = measNumAveragesQOffs;
            // Both are required, so a point that ran without error but never met tolerance still
            // fails.
            return passStatus && exitCriterion;
        }

        /// <summary>
        /// Levels the ALC by driving its reference DAC until the integrator reading is within 2. It
        /// tries three starts in turn: the iteration object's SettingValue, the value read back
        /// from the DUT, then a coarse sweep. If the reading is already within 2 and adjustAlc is
        /// false, it returns true without touching the DAC. On final failure it logs the frequency,
        /// returns false and adds one to alcFailureCounter.
        /// </summary>
        private bool CalIqAlcSetup(ref int alcFailureCounter, bool adjustAlc)
        {
            string calIqAlcSetupName = "CalIqAlcSetup";
            bool passStatus = false;
            int alcNumIterations = 0;
            int alcNumIterationsMeas = 0;
            double alcStartingValue = 0;
            double alcCurrentSetting = 0;
            double alcVernThreshold = 2;
            double alcVernStart = 50;
            double alcVernDelta = 0;
            // Check the current alc integrator value against the limit and adjust as necessary
            if ((System.Math.Abs(mIQAlcModMinimizeOffsetIterationObj.MakeMeas()) > alcVernThreshold) || (adjustAlc))
            {
                alcStartingValue = mIQAlcModMinimizeOffsetIterationObj.SettingValue;
                alcCurrentSetting = mIQAlcModMinimizeOffsetIterationObj.ReadSetting();
                // re-run iteration starting around previously known good state.
                mIQAlcModMinimizeOffsetIterationObj.ApplySetting(alcStartingValue);
                mIQAlcModMinimizeOffsetIterationObj.MeasValue = 0;
                passStatus = IterationRoutines.minimizeOffset(mIQAlcModMinimizeOffsetIterationObj, out alcNumIterations, out alcNumIterationsMeas);
                // It worked..great!
                // It didn't work..undo the adjustment and try something different.
                if (!passStatus || System.Math.Abs(mIQAlcModMinimizeOffsetIterationObj.MeasValue) > alcVernThreshold)
                {
                    // Second start: SettingValue is set to the hardware value, with no
                    // ApplySetting call, before minimizeOffset runs.
                    mIQAlcModMinimizeOffsetIterationObj.SettingValue = alcCurrentSetting;
                    mIQAlcModMinimizeOffsetIterationObj.MeasValue = 0;
                    passStatus = IterationRoutines.minimizeOffset(mIQAlcModMinimizeOffsetIterationObj, out alcNumIterations, out alcNumIterationsMeas);
                    //Try another method of minimizing the ALC mod value.
                    // If that didn't work the practice mode fails
                    // The ALC mod offset either couldn't be adjusted enough
                    // or the alc Dac has reached its max value
                    if (!passStatus || System.Math.Abs(mIQAlcModMinimizeOffsetIterationObj.MeasValue) > alcVernThreshold)
                    {
                        // Coarse sweep that writes 50, 100, 150 and so on. It stops at the first
                        // value whose MeasValue is within 8 (4 times 2), or when the counter
                        // reaches 4095. The counter is advanced after each write, so on exit it is
                        // 50 above the last value written. A sweep that never comes within 8
                        // writes 4050 last and ends with the counter at 4100.
                        do
                        {
                            mIQAlcModMinimizeOffsetIterationObj.ApplySetting(alcVernStart);
                            MiscUtils.sleep(50);
                            alcVernDelta = mIQAlcModMinimizeOffsetIterationObj.MakeMeas();
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, "alcRefDac = " + alcVernStart + ",   alcLoopIntAbus = " + mIQAlcModMinimizeOffsetIterationObj.MeasValue);
                            alcVernStart = alcVernStart + 50;
                        }
                        while (alcVernStart < 4095 && System.Math.Abs(mIQAlcModMinimizeOffsetIterationObj.MeasValue) > 4 * alcVernThreshold);

                        // Fine adjustment from the swept point, with Slope and MeasValue reset to
                        // 0 first.
                        if (alcVernStart < 4095)
                        {
                            mIQAlcModMinimizeOffsetIterationObj.Slope = 0;
                            mIQAlcModMinimizeOffsetIterationObj.MeasValue = 0;
                            passStatus = IterationRoutines.minimizeOffset(mIQAlcModMinimizeOffsetIterationObj, out alcNumIterations, out alcNumIterationsMeas);
                        }

                        // && binds tighter than ||, so failure is declared when the iteration
                        // failed with the reading above 2, or when the counter ended above 4095.
                        if (!passStatus && System.Math.Abs(mIQAlcModMinimizeOffsetIterationObj.MeasValue) > alcVernThreshold || alcVernStart > 4095)
                        {
                            LoggingUtils.logErrorMessage(calIqAlcSetupName, "The ALC Adjustment failed at the current RF frequency." + "\n" + "This is usually caused by low RF power in digital mode " + "\n" + "with the ALC off." + "\n" + "Frequency(MHz): " + mDut.Frequency_MHz);
                            passStatus = false;
                            alcFailureCounter = alcFailureCounter + 1;
                        }
                    }
                }
            }
            else
            {
                // Already within 2 and not forced: this counts as success, with no DAC change.
                passStatus = true;
            }

            return passStatus;
        }
    }
}
