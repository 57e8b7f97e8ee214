/*
 * Calibrates the ALC reference DAC against output power at each frequency in the DUT's frequency
 * index array, and stores two tables on the DUT: the reference DAC value and the detector reading
 * for each integer power level from -29 upward. UserSetup configures the spectrum analyzer, loads
 * the stored arrays, and sizes both tables as rows of power levels by columns of frequency
 * indexes. UserRun then walks the frequencies. At each measured one, FillLevelArray picks
 * ascending DAC settings, MeasurePowerAtDacSettings records power and detector voltage at them,
 * and InterpolateArray turns those into one table entry per power level. Skipped frequencies copy
 * the previous column. The methods share state through fields such as mFreqIndex, mRefDacLevels,
 * mPowerLevels and mPrimer, so that order of calls is required.
 */
using System;
using Agilent.TMFramework.MeasurementHardware;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.Instruments;
using Agilent.TMFramework.TestModules;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.Drivers;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;
using System.Collections.Generic;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using System.Linq;
using Agilent.TMFramework.MeasurementHardware.Channels;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.CRFSourceCalibration
{
    [CalTestAlgorithm(105, "ALC Cal")]
    [DesignerCategory("Code")]
    internal class CalALC : SlugMeasurementModule
    {
        SlugNames mNames;
        /// <summary>
        /// First power level interpolated at each frequency; each later table row is one unit
        /// higher.
        /// </summary>
        private double mRefDacBase = -29;
        /// <summary>
        /// Written to the DUT's AttenStep before every frequency is measured.
        /// </summary>
        private int mRefAtten = -1;
        private List<double> mRfChainIndexArray = new List<double>();
        private List<double> mAlcRefDacMIDVArray = new List<double>();
        /// <summary>
        /// Output table indexed [power row][frequency index], sized in UserSetup; mDetectorArray
        /// below has the same shape.
        /// </summary>
        private List<List<double>> mRefDacArray = new List<List<double>>();
        private List<double> mMidVPowerArray = new List<double>();
        private List<double> mPowerLevels = new List<double>();
        private List<double> mRefDacLevels = new List<double>();
        private List<double> mDetectorLevels = new List<double>();
        private List<double> mAT12 = new List<double>();
        private List<double> mAT3 = new List<double>();
        private int mFreqIndex = 0;
        /// <summary>
        /// Index where InterpolateArray starts its search; it is reset to 0 per frequency and moves
        /// forward as power levels rise.
        /// </summary>
        private int mPrimer = 0;
        List<double> mModOffsetArray = new List<double>();
        /// <summary>
        /// Total element count of the DUT's RefDac array; divided by the frequency count it gives
        /// the number of power rows.
        /// </summary>
        private int mRefDacArraysize = 0;

        [Resource(ResourceKind.InstrumentChannel, "SA")]
        private ISpectrumAnalyzer mSA = null;
        private SpecAnalyzerMeas mSAMeas;
        private DacSetting mRefDac;
        private DacSetting mModOffset;
        private AbusMeas mGroundAbus;
        private AbusMeas mDetAbus;
        private List<List<double>> mDetectorArray = new List<List<double>>();

        private SlugAlcUtilities mAlcutils;

        #region Standard Methods

        public CalALC(IContainer container)
            : base(container)
        {
        }

        public CalALC()
            :
base()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The SA channel is fetched here so UserSetup can configure it before any measurement.
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            mNames = SlugUtilities.GetNames(mDut);
            mSA.SweepTime_s = .05;
            mSAMeas = new SpecAnalyzerMeas(mSA, "Linearity Cal", 0, 0, 0, false, "Band", "Normal");
            mSA.Attenuation_dB = 36;
            mSA.FrequencySpan_MHz = 0;
            mSA.SweepNumPoints = 8192;
            mSA.SweepContinuousState = false;
            mSA.NumAverages = 0;
            mSA.ResolutionBandwidth_MHz = .01;
            mSA.InputCouplingDCState = true;
            mSA.AdcDitherState = true;
            mSA.TraceDetector = "AVER";
            mSA.ReferenceLevel_dBm = 20;
            mSA.Align("OFF");
            // These three arrays are read per frequency index, so they must hold at least as many
            // entries as mRfChainIndexArray.
            mRfChainIndexArray = mDut.GetCalArray(mNames.FrequencyIndexArrayName);
            mAlcRefDacMIDVArray = mDut.GetCalArray(mNames.RefDacAtNomVernArrayName);
            mMidVPowerArray = mDut.GetCalArray(mNames.NomVernierPowerArrayName);

            mRefDacArraysize = mDut.GetCalArraySize(mNames.RefDacArrayName);

            mModOffsetArray = mDut.GetCalArray(mNames.ModOffsetNomArrayName);

            // Builds one zero row per power level, each as wide as the frequency list. For
            // example, a size of 600 and 20 frequencies gives 30 rows (levels -29 through 0). Each
            // row gets its own copy so later writes stay in one row.
            List<double> tempList = new List<double>();
            for (int i = 0; i < mRfChainIndexArray.Count; i++)
                tempList.Add(0);
            for (int i = 0; i < mRefDacArraysize / mRfChainIndexArray.Count; i++)
            {
                mRefDacArray.Add(new List<double>(tempList.ToArray()));
                mDetectorArray.Add(new List<double>(tempList.ToArray()));
            }


            // Both DACs start at 2048 with limits 0 to 4095 and resolution 1; InterpolateArray
            // clips against mRefDac's limits.
            mRefDac = new DacSetting(mDut, mNames.AlcRefDacName,
                2048, 0, 4095, 1);

            mModOffset = new DacSetting(mDut, mNames.AlcModOffsetDacName,
                2048, 0, 4095, 1);

            mGroundAbus = new AbusMeas(mDut, mNames.AbusGround,
                0, 0, 0, 2);

            mDetAbus = new AbusMeas(mDut, mNames.AbusALCLogger,
                0, 0, 0, 200);

            // The ground reading is zeroed once here, before any detector reading on mDetAbus is
            // taken.
            mGroundAbus.zeroAbus();

            mAlcutils = new SlugAlcUtilities(mDut);

            // The speedup latch is unlocked only long enough to write 2, then locked again;
            // UserCleanup unlocks it.
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, 2);
            mDut.LockLatch(mNames.AlcSpeedupLatchName);

            // Counts index changes to in-range frequencies that differ from the previous entry.
            // UserRun also checks IsTestFreq, so its progress increments are counted separately.
            int totalSteps = 0;
            for (int i = 0; i < mRfChainIndexArray.Count; i++)
            {
                if (i > 0 &&
                mRfChainIndexArray[i] >= mDut.MinFrequency_MHz &&
                    mRfChainIndexArray[i] != mRfChainIndexArray[i - 1] &&
                    mRfChainIndexArray[i] <= mDut.MaxFrequency_MHz)
                    totalSteps++;
            }
            SetProgressBarTotalSteps(totalSteps);

            // Setup refuses to continue while the DUT uses its internal frequency reference.
            if (mDut.InternalFrequencyReference)
            {
                throw (new Exception(
                    "Hey Dufus! What about the 10 MHz reference!!!"));
            }
            Status = PrimaryOutcome.Pass;
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Starts the DUT at 2000 MHz and 5 dBm with RF on before any frequency-specific setup.
            mDut.Frequency_MHz = 2000;
            mDut.Amplitude_dBm = 5;
            mDut.RFState = true;

            double lastfreq = 0;
            double interpolatedValue, interpolatedCal;
            int count = 0;

            for (mFreqIndex = 0; mFreqIndex < mRfChainIndexArray.Count; mFreqIndex++)
            {
                // A column is measured only for a new frequency that is in range and chosen by
                // IsTestFreq. Other columns take their values from the previous column in the else
                // branch.
                if (mRfChainIndexArray[mFreqIndex] != lastfreq
                    && mRfChainIndexArray[mFreqIndex] >= mDut.MinFrequency_MHz &&
                        mRfChainIndexArray[mFreqIndex] <= mDut.MaxFrequency_MHz
                    && IsTestFreq(mFreqIndex, mRfChainIndexArray))
                {
                    mDut.Frequency_MHz = mRfChainIndexArray[mFreqIndex];
                    mSA.Frequency_MHz = mRfChainIndexArray[mFreqIndex];
                    mDut.Amplitude_dBm = mMidVPowerArray[mFreqIndex];
                    mDut.AttenStep = mRefAtten;
                    mModOffset.ApplySetting(mModOffsetArray[mFreqIndex]);
                    mAlcutils.DefaultALCAttens(mFreqIndex, true);
                    SlugUtilities.AlcOpen(false, mDut);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High,
                        "\nFrequency: " + mRfChainIndexArray[mFreqIndex].ToString());

                    FillLevelArray();

                    // Both lists are rebuilt as zeros sized to the DAC list. Entries left
                    // unmeasured after an early return in MeasurePowerAtDacSettings therefore stay
                    // 0.
                    mPowerLevels = new List<double>(new double[mRefDacLevels.Count]);
                    mDetectorLevels = new List<double>(new double[mRefDacLevels.Count]);
                    MeasurePowerAtDacSettings();
                    // Row counter and search start are reset so each frequency fills its column
                    // from row 0 and searches from the first measured point.
                    count = 0;
                    mPrimer = 0;
                    try
                    {
                        // Power levels run from -29 up to -29 plus the row count minus 1, one row
                        // per level. An exception in this loop leaves the remaining rows of the
                        // column unchanged.
                        for (int powerLevel = Convert.ToInt32(mRefDacBase);
                            powerLevel < mRefDacBase + (mRefDacArraysize / mRfChainIndexArray.Count); powerLevel++)
                        {
                            interpolatedValue = InterpolateArray(powerLevel, out interpolatedCal);

                            mRefDacArray[count][mFreqIndex] =
                                interpolatedValue;

                            mDetectorArray[count++][mFreqIndex] =
                                interpolatedCal;
                        }
                    }
                    catch
                    {
                    }
                    // Only measured frequencies update lastfreq, so a repeated frequency falls
                    // into the copy branch.
                    lastfreq = mRfChainIndexArray[mFreqIndex];
                    PauseService.Check(this);
                    IncrementProgress();
                }
                else
                {
                    try
                    {
                        count = 0;
                        for (int j = 0; j < mRefDacArray.Count; j++)
                        {
                            // Index 0 has no previous column, so if it is skipped its column keeps
                            // the zeros from setup.
                            if (mFreqIndex > 0)
                            {
                                mRefDacArray[j][mFreqIndex] = mRefDacArray[j][mFreqIndex - 1];
                                mDetectorArray[j][mFreqIndex] = mDetectorArray[j][mFreqIndex - 1];
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The finished RefDac table is also saved as a CSV file in the C: drive root, named
            // after the array.
            SlugUtilities.WriteCalArrayToFile(mDut, ("C:\\" + mNames.RefDacArrayName + ".csv"),
                mRefDacArray);


            // Both tables are written back to the DUT only after every frequency column is filled.
            mDut.WriteCalArray(mNames.RefDacArrayName, mRefDacArray);
            mDut.WriteCalArray(mNames.DetectorArrayName, mDetectorArray);

            // Done!
            return Status;
        }

        /// <summary>
        /// Returns the reference DAC value for one power level and outputs the matching detector
        /// voltage. It searches the measured powers for the first point above powerLevel, then
        /// interpolates or extrapolates according to where that point falls and whether a sentinel
        /// (-999, 888, 999) from MeasurePowerAtDacSettings is adjacent.
        /// </summary>
        private double InterpolateArray(int powerLevel, out double detectorV)
        {
            double interpolatedValue = double.NaN;
            int powCounter = mPrimer;
            for (; powCounter < mPowerLevels.Count; ++powCounter)
            {
                // The search assumes measured powers rise with the DAC. Sentinels -999 never stop
                // it; 888 and 999 always stop it for realistic levels.
                if (mPowerLevels[powCounter] > powerLevel)
                {
                    // Backing up one index lets the next, higher power level start the search at
                    // the same bracketing pair.
                    mPrimer = Math.Max(powCounter - 1, 0);
                    break;
                }
            }
            try
            {
                if (powCounter > 0)
                {
                    // No point lies above powerLevel, so the line through the last two points is
                    // extended. For example, powers -2.0 and -0.5 at DACs 3800 and 3900 give 3900
                    // + 100/1.5*0.5, about 3933, for level 0. The result is capped at 4095.
                    if (powCounter == mPowerLevels.Count)
                    {
                        interpolatedValue = mRefDacLevels[powCounter - 1] +
                                    (mRefDacLevels[powCounter - 1] - mRefDacLevels[powCounter - 2]) /
                                    (mPowerLevels[powCounter - 1] - mPowerLevels[powCounter - 2]) *
                                    (powerLevel - mPowerLevels[powCounter - 1]);

                        detectorV = mDetectorLevels[powCounter - 1] +
                                    (mDetectorLevels[powCounter - 1] - mDetectorLevels[powCounter - 2]) /
                                    (mPowerLevels[powCounter - 1] - mPowerLevels[powCounter - 2]) *
                                    (powerLevel - mPowerLevels[powCounter - 1]);

                        interpolatedValue = Math.Min(interpolatedValue, 4095);
                    }
                    else
                    {
                        // Each branch avoids interpolating across a sentinel value.
                        if (mPowerLevels[powCounter - 1] == -999 || mPowerLevels[powCounter] == 999 || mPowerLevels[powCounter] == 888)
                        {
                            // A 999 point (unleveled at high DAC) is ignored, and the line through
                            // the two good points before it is extended.
                            if (mPowerLevels[powCounter] > 888)
                            {
                                interpolatedValue = mRefDacLevels[powCounter - 1] +
                                            (mRefDacLevels[powCounter - 1] - mRefDacLevels[powCounter - 2]) /
                                            (mPowerLevels[powCounter - 1] - mPowerLevels[powCounter - 2]) *
                                            (powerLevel - mPowerLevels[powCounter - 1]);

                                detectorV = mDetectorLevels[powCounter - 1] +
                                            (mDetectorLevels[powCounter - 1] - mDetectorLevels[powCounter - 2]) /
                                            (mPowerLevels[powCounter - 1] - mPowerLevels[powCounter - 2]) *
                                            (powerLevel - mPowerLevels[powCounter - 1]);

                                interpolatedValue = Math.Min(interpolatedValue, 4095);
                            }
                            else if (mPowerLevels[powCounter] == 888)
                            {
                                // Beyond a gain reversal, the DAC is held at the last good
                                // setting, while the detector voltage is still extrapolated from
                                // the two points below.
                                interpolatedValue = mRefDacLevels[powCounter - 1];
                                detectorV = mDetectorLevels[powCounter - 1] +
                                    (mDetectorLevels[powCounter - 1] - mDetectorLevels[powCounter - 2]) /
                                    (mPowerLevels[powCounter - 1] - mPowerLevels[powCounter - 2]) *
                                    (powerLevel - mPowerLevels[powCounter - 1]);
                            }
                            else
                            {
                                // The lower neighbour is -999 (unleveled at low DAC), so the line
                                // through this point and the next is extended downward.
                                interpolatedValue = mRefDacLevels[powCounter] +
                                            (mRefDacLevels[powCounter + 1] - mRefDacLevels[powCounter]) /
                                            (mPowerLevels[powCounter + 1] - mPowerLevels[powCounter]) *
                                            (powerLevel - mPowerLevels[powCounter]);

                                detectorV = mDetectorLevels[powCounter] +
                                            (mDetectorLevels[powCounter + 1] - mDetectorLevels[powCounter]) /
                                            (mPowerLevels[powCounter + 1] - mPowerLevels[powCounter]) *
                                            (powerLevel - mPowerLevels[powCounter]);
                            }
                        }
                        else
                        {
                            // Normal case: powerLevel lies between two valid measurements.
                            interpolatedValue = MiscUtils.linearInterpolate(powerLevel,
                                mPowerLevels[powCounter - 1], mRefDacLevels[powCounter - 1],
                                mPowerLevels[powCounter], mRefDacLevels[powCounter]);
                            detectorV = MiscUtils.linearInterpolate(powerLevel,
                                mPowerLevels[powCounter - 1], mDetectorLevels[powCounter - 1],
                                mPowerLevels[powCounter], mDetectorLevels[powCounter]);
                        }
                    }
                }
                else
                {
                    // Every measured point is already above powerLevel, so the first two points
                    // are extended downward. The DAC is clipped to at least 500 above its lower
                    // limit and at most its upper limit.
                    interpolatedValue = MiscUtils.clip(mRefDacLevels[powCounter] +
                        (mRefDacLevels[powCounter + 1] - mRefDacLevels[powCounter]) /
                        (mPowerLevels[powCounter + 1] - mPowerLevels[powCounter]) *
                        (powerLevel - mPowerLevels[powCounter]),
                        mRefDac.SettingLowerLimit + 500, mRefDac.SettingUpperLimit);

                    detectorV = mDetectorLevels[powCounter] +
                        (mDetectorLevels[powCounter + 1] - mDetectorLevels[powCounter]) /
                        (mPowerLevels[powCounter + 1] - mPowerLevels[powCounter]) *
                        (powerLevel - mPowerLevels[powCounter]);
                }
            }
            catch
            {
                // Too few points for a two-point line throws an index error. That marks the whole
                // module as failed and returns NaN values.
                detectorV = double.NaN;
                Status = PrimaryOutcome.Fail;
            }
            return (MiscUtils.pround(interpolatedValue, 0));
        }

        private void MeasurePowerAtDacSettings()
        {
            // The speedup latch is written to 2 again before each frequency's sweep.
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, 2);
            mRefDac.ApplySetting(mAlcRefDacMIDVArray[mFreqIndex]);
            if (mDut.unleveled)
                mAlcutils.MinimizeIntV(mAlcRefDacMIDVArray[mFreqIndex]);

            MiscUtils.sleep(10);

            // A quick reading at the stored mid-vernier DAC checks that the SA sees the signal at
            // all; below -40 the exception ends the whole run.
            double xCalPower = MiscUtils.pround(mSAMeas.MakeMeas(), -3);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium,
                "First xCal power meas: " + xCalPower.ToString());
            if (xCalPower < -40)
            {
                LoggingUtils.logErrorMessage("MeasurePowerAtDacSettings",
                    "Measured xCal Power is too low!");
                throw (new Exception("Measured xCal Power is too low!"));
            }

            MiscUtils.sleep(100);
            double decisionPower = MiscUtils.pround(mSAMeas.MakeSettledMeas(.002, 500), -3);
            // crossCal is the SA reading minus the stored absolute power at the same DAC. For
            // example, 3.2 read against 5.0 stored gives -1.8, so later readings are raised by 1.8
            // to match absolute power.
            double crossCal = decisionPower - mMidVPowerArray[mFreqIndex];

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High,
                String.Format(@"MIDV DAC: {0}   Absolute Power: {1}   SA Power: {2}   crossCal: {3}",
                    mAlcRefDacMIDVArray[mFreqIndex],
                    mMidVPowerArray[mFreqIndex],
                    decisionPower,
                    crossCal));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High,
                    String.Format(@"{0}	{1}", "RefDac", "Measured Power"));

            for (int i = 0; i < mRefDacLevels.Count; i++)
            {
                mRefDac.ApplySetting(mRefDacLevels[i]);
                // IQ offsets are railed above DAC 2200 and nulled below it, before the attenuators
                // are set up for this DAC level.
                if (mRefDacLevels[i] > 2200)
                    SlugUtilities.RailIQOffsets(mDut);
                else
                    SlugUtilities.NullIQOffsets(mDut);
                mAlcutils.SetupALCAttens(mRfChainIndexArray[mFreqIndex], mRefDacLevels[i]);
                mDut.OperationComplete();
                MiscUtils.sleep(100);
                // One attempt is made to recover leveling before the point is classed as leveled
                // or unleveled.
                if (mDut.unleveled)
                    mAlcutils.MinimizeIntV(mRefDacLevels[i]);

                if (!mDut.unleveled)
                {
                    mPowerLevels[i] = MiscUtils.pround(mSAMeas.MakeSettledMeas(.01, 50), -3) - crossCal;
                    // The first detector reading is discarded; the value stored is the one taken
                    // after a further pause.
                    mDetAbus.MakeMeas();
                    MiscUtils.sleep(100);
                    mDetectorLevels[i] = mDetAbus.MakeMeas();
                    if (i > 0)
                    {
                        // A power below the previous point marks a gain reversal. The point
                        // becomes 888 and the sweep stops, since InterpolateArray needs rising
                        // powers.
                        if (mPowerLevels[i] < mPowerLevels[i - 1])
                        {
                            {
                                mPowerLevels[i] = 888d;
                                mDetectorLevels[i] = 888d;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error,
                                "Gain Reversal Encountered! ..Exiting meas loop");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High,
                                    String.Format(@"{0}	{1}", mRefDacLevels[i], mPowerLevels[i]));

                                return;
                            }
                        }
                    }
                }
                else
                {
                    // At high DAC settings, zeroing the attenuator state is tried once. If the
                    // unit is still unleveled, 999 is stored and the sweep stops.
                    if (mRefDacLevels[i] > 2048)
                    {
                        mAlcutils.zeroAttenState();
                        MiscUtils.sleep(100);
                        if (mDut.unleveled)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium,
                                "Unit went Unleveld at RefDac = " + mRefDacLevels[i].ToString());
                            mPowerLevels[i] = 999;
                            mDetectorLevels[i] = 999;
                            return;
                        }
                        mPowerLevels[i] = MiscUtils.pround(mSAMeas.MakeSettledMeas(.01, 50), -3) - crossCal;
                        mDetAbus.MakeMeas();
                        MiscUtils.sleep(100);
                        mDetectorLevels[i] = mDetAbus.MakeMeas();
                        if (i > 0)
                        {
                            if (mPowerLevels[i] < mPowerLevels[i - 1])
                            {
                                {
                                    mPowerLevels[i] = 888d;
                                    mDetectorLevels[i] = 888d;
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error,
                                        "Gain Reversal Encountered! ..Exiting meas loop");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High,
                                        String.Format(@"{0}	{1}", mRefDacLevels[i], mPowerLevels[i]));

                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Unleveled at or below DAC 2048 is stored as -999 and the sweep continues
                        // upward.
                        mPowerLevels[i] = -999d;
                        mDetectorLevels[i] = -999d;
                    }
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High,
                    String.Format(@"{0}	{1}", mRefDacLevels[i], mPowerLevels[i]));
                PauseService.Check(this);
            }
        }

        /// <summary>
        /// Fills mRefDacLevels with ascending DAC settings around the stored mid-vernier DAC,
        /// shifted by the fractional part of the nominal power times 50. For example, DAC 2100 and
        /// power 4.4 give a base of 2080. The start steps down by 50 to 780, then 200-wide steps
        /// give 780 through 1780. After that, 100-wide steps run from 1880 to 3880, 27 levels in
        /// all.
        /// </summary>
        private void FillLevelArray()
        {
            double fine_DacStepSize = 50;
            double c_DacStepSize = 800;
            double coarsestep = 3900;
            // The source needs to be set to the correct frequency and the ALC has
            // to be open at this point. Then this fxn will be called
            // to fill the mRefDacLevels array with the levels that we will be
            // taking power readings on.

            mRefDacLevels.Clear();

            // Calculate the offset of the non-power of 2 slope from it's floor value.
            // This will allow us to center the slopes on the equation 
            // RefDac = 50*Power + 2048 (or some equation consistant with that designation)
            double offset1 = mMidVPowerArray[mFreqIndex] 
                - Math.Floor(mMidVPowerArray[mFreqIndex]);
            // Math.Floor keeps the fraction positive for negative powers; -2.3 gives 0.7.
            double dac_of_zero = (mAlcRefDacMIDVArray[mFreqIndex])
                - (offset1 * fine_DacStepSize);

            // Calculate the fine portion of the array
            double i = dac_of_zero;
            // Stepping down by 50 places the start just at or below 800, on the same 50-step grid
            // as the base value.
            while (i > c_DacStepSize)
                i -= fine_DacStepSize;
            for (; i < dac_of_zero - 4 * fine_DacStepSize; i += 4 * fine_DacStepSize)
            {
                mRefDacLevels.Add(MiscUtils.pround(i, 0));
            }
            // The 100-wide section always restarts at 200 below the base, whatever value the first
            // loop ended on.
            i = dac_of_zero - 4 * fine_DacStepSize;
            // Calculate the coarse portion of the array
            for (; i <= coarsestep; i += 2 * fine_DacStepSize)
            {
                mRefDacLevels.Add(MiscUtils.pround(i, 0));
            }
        }

        /// <summary>
        /// Releases the latches this module or its helpers locked, after the base cleanup.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);
            mDut.UnlockLatch(mNames.AttenRouting);
            mDut.UnlockLatch(mNames.AttenLatchName);
        }
        #endregion

    }
}
