/*
 * Calibrates the ALC detector linearity by stepping the ALC reference DAC, reading output power on
 * a spectrum analyzer, and trimming the bulk-R and detector-offset DACs until power rises at the
 * same rate per DAC count across the whole range. UserSetup depends on mSA having been resolved in
 * UserAssemble. UserSetup then reads the unit's calibration arrays, configures the analyzer, and
 * creates the DAC and analog-bus helpers that the other methods share. UserRun calls
 * PerformLinearityAdjust, which loops over the calibration frequencies using
 * MeasurePowerAtDACSettings and InTolerance. The resulting settings are written back to the unit
 * only if every frequency passed, and failures accumulate in mPassStatus until UserRun turns it
 * into the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common.BaseClasses;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.SlugUtils;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    [CalTestAlgorithmAttribute(102, "ALC LINEARITY", OperationTypeEnum.Calibration)]
    public class Linearity : SlugMeasurementModule
    {
        /// <summary>
        /// Cleared by any failed frequency or unleveled reading and never set back to true, so a
        /// single failure fails the whole run.
        /// </summary>
        private bool mPassStatus = true;
        private SlugNames mNames;
        private double mFrequency_Mhz;
        /// <summary>
        /// Frequency index array read from the unit; it is passed with mCalFreqs to
        /// FillArrayWithNewIndex when the per-frequency results are turned into the arrays written
        /// back.
        /// </summary>
        private List<double> mRfChainIndexArray = new List<double>();
        private List<double> mLogOffsetArray = new List<double>();
        private List<double> mDetectorOffsetArray = new List<double>(); 
        private List<double> mBulkRArray = new List<double>();
        private List<double> mAlcRefDacMIDVArray = new List<double>();
        /// <summary>
        /// Calibration frequencies in MHz, built in UserSetup; their count drives both the
        /// adjustment loop and the progress-bar total.
        /// </summary>
        private List<double> mCalFreqs;

        [Resource(ResourceKind.SA, "SA")]private ISpectrumAnalyzer mSA;
        private SpecAnalyzerMeas mSAMeas;
        private DacSetting mRefDac, mBulkRDAC, mLogOffsetDAC, mDetOffsetDAC;
        private AbusMeas mGroundAbus, mDetAbus, mIntAbus;
        private SlugAlcUtilities mAlcutils;

        public Linearity(System.ComponentModel.IContainer container) : base(container) { }
        public Linearity() { }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Must be resolved here because UserSetup resets and configures the analyzer and
            // builds mSAMeas on it.
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            mNames = SlugUtilities.GetNames(mDut);
            mRfChainIndexArray = mDut.GetCalArray(mNames.FrequencyIndexArrayName);
            mLogOffsetArray = mDut.GetCalArray(mNames.LogOffsetDacArrayName);
            mDetectorOffsetArray = mDut.GetCalArray(mNames.DetectorOffsetDacArrayName);
            mBulkRArray = mDut.GetCalArray(mNames.BulkRDacArrayName);
            mAlcRefDacMIDVArray = mDut.GetCalArray(mNames.RefDacAtNomVernArrayName);


            // Setup spectrum analyzer parameters
            mSA.Reset();
            mSAMeas = new SpecAnalyzerMeas(mSA, "Linearity Cal", 0.0, 0, 0, false, "Band", "Normal");
            mSA.Attenuation_dB = 30;
            // Zero span keeps the analyzer at mSA.Frequency_MHz, which PerformLinearityAdjust sets
            // to each calibration frequency, so every reading is power at that one frequency.
            mSA.FrequencySpan_MHz = 0;
            mSA.SweepNumPoints = 8192;
            mSA.NumAverages = 0;
            mSA.ResolutionBandwidth_MHz = 0.01;
            mSA.SweepContinuousState = false;
            mSA.ReferenceLevel_dBm = 20;
            mSA.Align("OFF");

            //Setup the DAC instances
            mRefDac = new DacSetting(mDut, mNames.AlcRefDacName, 2048.0, 0.0, 4095.0, 1.0);
            mBulkRDAC = new DacSetting(mDut, mNames.BulkRDacNAme, 2048.0, 0.0, 4095.0, 1.0);
            mDetOffsetDAC = new DacSetting(mDut, mNames.DetOffDacName, 2048.0, 0.0, 4095.0, 1.0);
            mLogOffsetDAC = new DacSetting(mDut, mNames.LogOffDacName, 2048.0, 0.0, 4095.0, 1.0);

            // Setup up ALC Attenuator control
            mAlcutils = new SlugAlcUtilities(mDut);

            //Setup Abus Instances
            mGroundAbus = new AbusMeas(mDut, mNames.AbusGround, 0.0, 0, 0, 10);
            mDetAbus = new AbusMeas(mDut, mNames.AbusALCDet, 0.0, 0, 0, 2);
            mIntAbus = new AbusMeas(mDut, mNames.AbusAlcIntegrator, 0.0, 0, 0, 1);

            //Null the the ADC offset
            mGroundAbus.zeroAbus();


            // The latch is unlocked only long enough to write 0x02 and then locked again; UserRun
            // unlocks it when the run ends.
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, 0x02);  //This speeds up linearity adjustment
            mDut.LockLatch(mNames.AlcSpeedupLatchName);


            this.Status = PrimaryOutcome.Pass;

            // Example: a unit covering 10 to 4500 MHz gets 200, 2000, 3000 and 4000 MHz; the
            // lowest point is never below 200 MHz even when the unit reaches lower.
            mCalFreqs = new List<double>(new double[] { Math.Max(200.0, mDut.MinFrequency_MHz), 2000.0, 3000.0 });
            if (mDut.MaxFrequency_MHz >= 4000.0)
                mCalFreqs.Add(4000.0);
            if (mDut.MaxFrequency_MHz >= 5000.0)
                mCalFreqs.Add(5000.0);
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One step for the initial ALC setup plus one per calibration frequency, matching the
            // IncrementProgress call here and the one per frequency in PerformLinearityAdjust.
            int totalSteps = (mCalFreqs.Count + 1);

            SetProgressBarTotalSteps(totalSteps);

            mDut.AlcOpen = false;
            IncrementProgress();

            PauseService.Check(this);
            // Perform ALC linearity adjustments
            PerformLinearityAdjust();
            PauseService.Check(this);

            mDut.UnlockLatch(mNames.AttenRouting); //Force 3-33 dB Attenuator into correct path

            mDut.UnlockLatch(mNames.AttenLatchName);  //Force 3-33 dB Attenuator into 0 dB
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);

            if (mPassStatus)
                this.Status = PrimaryOutcome.Pass;
            else
                this.Status = PrimaryOutcome.Fail;

            return this.Status;
        }

        /// <summary>
        /// Reads the ALC detector with the SW15 latch at 0 and then at 1, then iterates the
        /// log-offset DAC so the detector reading approaches 0.040 below the latch-0 reading. The
        /// final DAC value is copied into every entry of mLogOffsetArray.
        /// </summary>
        private bool PerformLogOffsetAdjust()
        {
            MinimizeOffsetIteration offsetIteration;
            Setting refDacSetting, bulkRSetting, detOffsetDacSetting, logOffsetDacSetting;
            Meas detAbusMeas;

            double tolerance = 0.0001;
            double roundFrequency = 2000.0;
            double val1, val2, ref_val2, rfChainSetting;

            mDut.Frequency_MHz = 1000.0;
            mDut.Amplitude_dBm = 0.0;
            mDut.RFState = true;

            // Set up the alc system
            SlugUtilities.AlcOpen(false, mDut);  // Start with ALC loop closed
            
            mDut.WriteLatch(mNames.TCLatchName, 2048);

            refDacSetting = mRefDac;
            refDacSetting.ApplySetting(2048.0);

            bulkRSetting = mBulkRDAC;
            bulkRSetting.ApplySetting(2300.0);

            detOffsetDacSetting = mDetOffsetDAC;
            detOffsetDacSetting.ApplySetting(1870.0);

            logOffsetDacSetting = mLogOffsetDAC;
            logOffsetDacSetting.ApplySetting(2200.0);
            

            mAlcutils.SetupALCAttens(1000, 2048);
            mAlcutils.MinimizeIntV(2048.0);

            TurnOffPower(0);
            // The 500 ms waits give the detector time to settle after each latch change before it
            // is read.
            System.Threading.Thread.Sleep(500);
            detAbusMeas = mDetAbus;
            val1 = detAbusMeas.MakeMeas();  // Measure RF off determind by InputFilterSwitch OFF

            TurnOffPower(1);
            System.Threading.Thread.Sleep(500);
            val2 = detAbusMeas.MakeMeas();  // Measure RF on determind by InputFilterSwitch ON

            // Example: a latch-0 reading of 0.300 gives a target of 0.260.
            ref_val2 = val1 - 0.040;

            logOffsetDacSetting = mLogOffsetDAC;
            logOffsetDacSetting.ApplySetting(roundFrequency);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Pass, string.Format("RF OFF: {0}  RF ON: {1}   Target: {2}", val1, val2, ref_val2));

            int judge, iterations;
            offsetIteration = new MinimizeOffsetIteration("Log Offset Iteration", logOffsetDacSetting, detAbusMeas, 2200.0, val2, ref_val2, tolerance, 0.0, 35);
            IterationRoutines.minimizeOffset(offsetIteration, out judge, out iterations);

            rfChainSetting = logOffsetDacSetting.SettingValue;

            // One value found at 1000 MHz is used for every frequency entry.
            for (int i = 0; i < mLogOffsetArray.Count; i++)
            {
                mLogOffsetArray[i] = rfChainSetting;
            }

            if (iterations == 0)  // it passed
                return true;
            else
                return false;
        }

        /// <summary>
        /// For each calibration frequency, measures the three ALC slopes and repeats until
        /// InTolerance accepts them or 15 passes are made. On each pass the detector-offset DAC
        /// pulls the first slope toward the middle one, and the bulk-R DAC pulls the last slope
        /// toward it. Each step is a secant update: the change in a slope divided by the DAC change
        /// between passes estimates the sensitivity, and the DAC moves by the slope error divided
        /// by that sensitivity.
        /// </summary>
        private void PerformLinearityAdjust()
        {
            double settingTolerance;
            const double tightTolerance = 0.004;
            const double looseTolerance = 0.008;
            List<double> alcMeasurements = new List<double>();
            List<double> previous = new List<double>();
            List<double> previousBulkR = new List<double>();
            List<double> previousDetOffset = new List<double>();

            // Linearity CAL DAC Settings -- Leave the order, 0,1,2 !!!!     highest, middle, lowest
            List<double> refDacValues = new List<double>(new double[] {1100.0, 1800.0, 2400.0, 2900.0}); 

            // Starting sensitivities in slope change per DAC count. Because they live outside the
            // frequency loop, each later frequency starts from the last values estimated at the
            // one before.
            double slope1 = -4.0E-6, slope2 = -1.0E-5;
            // Allowed range for the middle slope once adjustment ends, checked at each frequency.
            double alcTarget_LOW = 0.017, alcTarget_HIGH = 0.023;
            double bulkR = 0.0, bulklast = 0.0, offsetLast = 0.0, detOffset = 0.0;

            mDut.Frequency_MHz = 1000.0;
            mDut.Amplitude_dBm = 0.0;
            mDut.RFState = true;
            mDut.AlcOpen = false;
            SlugUtilities.AlcOpen(false,mDut);

            for (int i = 0; i < mCalFreqs.Count; i++)
            {
                mSA.Frequency_MHz = mCalFreqs[i];
                mDut.Frequency_MHz = mCalFreqs[i];
                
                mFrequency_Mhz = mCalFreqs[i];
                mDut.AttenStep = -1;

                // Read back rather than reset, so each frequency starts from the bulk-R and
                // detector-offset values the previous frequency left in the DACs.
                bulkR = mBulkRDAC.ReadSetting();
                detOffset = mDetOffsetDAC.ReadSetting(); 

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Pass, string.Format("\nFrequency: {0}", mFrequency_Mhz));

                bool judge;
                int iterations = 0;
                do
                {
                    iterations++;
                    // After six passes the allowed relative mismatch between adjacent slopes
                    // doubles from 0.004 to 0.008.
                    if(iterations > 6)
                        settingTolerance = looseTolerance;
                    else
                        settingTolerance = tightTolerance;


                    alcMeasurements = MeasurePowerAtDACSettings(refDacValues, mCalFreqs[i]);

                    if (!InTolerance(alcMeasurements, settingTolerance))
                    {
                        // Caclulate slop for bulkR setting
                        if (iterations > 1)
                        {
                            // A sensitivity is recomputed only when its DAC actually moved since
                            // the last pass, which avoids dividing by zero when a setting stayed
                            // put, for example at a clip limit.
                            if (bulkR != bulklast)
                            {
                                // Both estimates are clipped to fixed negative ranges, so a noisy
                                // reading cannot flip the sign of the correction or make it huge.
                                slope1 = MiscUtils.clip((alcMeasurements[2] - previous[2]) / (bulkR - bulklast), -5.0E-05, -2.0E-6);
                            }
                            if (detOffset != offsetLast)
                            {
                                slope2 = MiscUtils.clip((alcMeasurements[0] - previous[0]) / (detOffset - offsetLast), -8.0E-4, -5.0E-6);
                            }
                        }

                        // Setup for next settings
                        bulklast = bulkR;
                        offsetLast = detOffset;

                        // Calculate new settings
                        detOffset = MiscUtils.pround(MiscUtils.clip(detOffset + (alcMeasurements[1] - alcMeasurements[0]) / slope2, 1000.0, 2700.0), 0);
                        bulkR = MiscUtils.pround(MiscUtils.clip(bulkR + (alcMeasurements[1] - alcMeasurements[2]) / slope1, 1300.0, 2800.0), 0);


                        mBulkRDAC.ApplySetting(bulkR);
                        mDetOffsetDAC.ApplySetting(detOffset);

                        
                        previous = new List<double>(alcMeasurements.ToArray());// Copy the current mearuement so it can be used as the previous to calculate the next slope 

                        PauseService.Check(this);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("BlkR: {0}   DetOFF: {1}    Bulkr Slope: {2}     Det Offset Slope: {3}", bulkR, detOffset, slope1, slope2));
                    }
                    // Looping stops on convergence or at 15 passes; the check below tells the pass
                    // limit apart from a converged result.
                    judge = (!InTolerance(alcMeasurements, settingTolerance) && iterations < 15);
                } while (judge);

                // Reaching the 15-pass limit out of tolerance is reported as a failure to linearize.
                if (iterations == 15 && !InTolerance(alcMeasurements, settingTolerance))
                {
                    mPassStatus = false;
                    LoggingUtils.logErrorMessage("Linearity.PerformLinearityAdjust",string.Format("Unalbe to linearize alc after {0} adjustments!!", iterations));
                }

                // Even a linear response fails when the middle slope, in measured power per DAC
                // count, lies outside 0.017 to 0.023.
                if ((alcMeasurements[1] < alcTarget_LOW) || (alcMeasurements[1] > alcTarget_HIGH))
                {
                    mPassStatus = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalFailOnly, string.Format("The ALC Slope ({0}/Dac Count) is out of tolerance  ***** FAIL", alcMeasurements[1]));
                }

               
                // Final settings for this frequency, kept in the same order as mCalFreqs for the
                // array fill below.
                previousDetOffset.Add(detOffset);
                previousBulkR.Add(bulkR);

                IncrementProgress();
            }


            // The calibration arrays are rebuilt and written to the unit only when every frequency
            // passed; otherwise nothing is written.
            if (mPassStatus)
            {
                // Populate mDetectorOffsetArray
                MiscUtils.FillArrayWithNewIndex(out mDetectorOffsetArray, mDetectorOffsetArray,mRfChainIndexArray, previousDetOffset, mCalFreqs, 1.0, 6000.0, true);
                MiscUtils.FillArrayWithNewIndex(out mBulkRArray, mBulkRArray, mRfChainIndexArray, previousBulkR, mCalFreqs, 1.0, 6000.0, true);

                mDut.WriteCalArray(mNames.BulkRDacArrayName, mBulkRArray);
                mDut.WriteCalArray(mNames.DetectorOffsetDacArrayName, mDetectorOffsetArray);
            }

            if (mPassStatus == true)
                this.Status = PrimaryOutcome.Pass;
            
        }

        /// <summary>
        /// Puts bulk-R and detector offset at fixed values of 2200 and 1960 counts.
        /// </summary>
        private void DefaultDacs()
        {
            mBulkRDAC.ApplySetting(2200.0);
            mDetOffsetDAC.ApplySetting(1960.0);
        }

        /// <summary>
        /// Compares each pair of adjacent slopes and returns false if any relative difference |s[i]
        /// - s[i+1]| / |s[i+1]| exceeds tolerance. For example, 0.018 and 0.020 differ by
        /// 0.002/0.020 = 0.1, far above 0.004. A zero divisor slope throws instead of returning,
        /// and a list of zero or one slope returns true.
        /// </summary>
        private bool InTolerance(List<double> alcSlopes, double tolerance)
        {
            bool retval = true;
            for(int i=0;i<alcSlopes.Count-1;i++)
            {
                if(alcSlopes[i+1] != 0)
                {
                    if (Math.Abs((alcSlopes[i] - alcSlopes[i + 1]) / alcSlopes[i + 1]) > tolerance)
                    {
                        retval = false;
                        continue;
                    }
                }
                else
                {
                    throw new Exception("Error: slope of 0 encountered in Linearity.InTolerance");
                }
            }
            return retval;
        }

        /// <summary>
        /// Steps the reference DAC through refDacValues with the ALC loop closed and reads output
        /// power at each value. It returns the slope between each pair of neighbouring values, one
        /// fewer than the inputs. IQ offsets are railed from the second setting on and nulled once
        /// after the sweep. If the unit is unleveled at a setting, MinimizeIntV runs before the
        /// reading, and if it is still unleveled at any setting after the first, the run fails and
        /// the method throws.
        /// </summary>
        private List<double> MeasurePowerAtDACSettings(List<double> refDacValues, double freq_Mhz)
        {
            List<double> powers = new List<double>(new double[refDacValues.Count]);
            List<double> slopes = new List<double>();
            string message;
            double intV;
            bool railIQAndNullLater = false;

         
            
            // Close loop for power measurements
            SlugUtilities.AlcOpen(false, mDut);

            for (int i = 0; i < refDacValues.Count; i++)
            {
                // Set reference DAC
                mRefDac.ApplySetting(refDacValues[i]);

                if (i >= 1)
                {
                    SlugUtilities.RailIQOffsets(mDut);
                    railIQAndNullLater = true;
                }

                // Setup ATTENS -- 2k dac count is safe for everything
                mAlcutils.SetupALCAttens(freq_Mhz, refDacValues[i]);
                
                // 300 ms settling after the attenuator change before the analyzer reading.
                System.Threading.Thread.Sleep(300);

                //Setup the atten and minimze INT.V to ensure the UUT is leveled
                if (mDut.unleveled == false)
                {
                    powers[i] = MiscUtils.pround(mSAMeas.MakeMeas(), -3);
                }
                else // if the UUT unleveled at the first setting mAlcUtil.SetupALCAttens(), minimize INT.V to get it to level
                {
                    mAlcutils.MinimizeIntV(refDacValues[i]);    //this function checks if it is unleveled
                    powers[i] = MiscUtils.pround(mSAMeas.MakeMeas(), -3);
                }

                if ((mDut.unleveled == true) && (i > 0)) //The first ref dac should use the maximum amount of power and this error should prevent further errors caused by unleveling
                {
                    mPassStatus = false;
                    message = string.Format("Error: Unit Went unleveled at Ref Dac = {0}, this unit has insufficent power",refDacValues[i]);
                    LoggingUtils.logErrorMessage("Linearity.MeasurePowerAtDACSetiings",message);
                    throw (new Exception(message));
                }
                
                // Integrator voltage is only logged and does not affect the returned slopes.
                intV = mIntAbus.MakeMeas();

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalFailOnly, string.Format("Ref Dac: {0}      Power: {1}    INT ABUS: {2}", refDacValues[i], powers[i], intV));
            }

            if (railIQAndNullLater == true)
            {
                // Null the Offsets
                SlugUtilities.NullIQOffsets(mDut);
            }

            for (int i = 0; i < refDacValues.Count-1; ++i)
            {
                // Example: powers 1.0 and 15.0 at DAC 1100 and 1800 give 14/700 = 0.020 per count;
                // each slope is then clipped to 0.005-0.03.
                slopes.Add(MiscUtils.clip((powers[i + 1] - powers[i]) / (refDacValues[i + 1] - refDacValues[i]), 0.005, 0.03));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalFailOnly, string.Format(" Slope {0}-{1} = {2}", i, i+1,slopes[i])); 
            }

            return slopes;            
        }

        /// <summary>
        /// Writes the given value to the SW15 latch; PerformLogOffsetAdjust uses 0 for its RF-off
        /// reading and 1 for its RF-on reading.
        /// </summary>
        private void TurnOffPower(int latch)
        {
            mDut.WriteLatch(mNames.SW15Latch, latch);
        }
       
    }
}
