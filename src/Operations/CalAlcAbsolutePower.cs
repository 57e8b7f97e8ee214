using System;
using System.Collections.Generic;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.MfgUtils;



namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    [CalTestAlgorithm(103, "CalAlcAbsolutePower", OperationTypeEnum.None, OperationRecoverTypeEnum.Reset)]
    public class CalAlcAbsolutePower : SlugMeasurementModule
    {
        [Resource(ResourceKind.Power_Multimeter, "PM")]
        private IPowerMeter mPowerMeter;
        private SlugAlcUtilities mAlcutils;
        private SlugNames mNames;
        private PowerMeterMeas mPMMeasObj;    // Power Meter object for calibrating NomVernierArray and AttenFlatCorrArray
        private DacSetting mAlcRefDacSettingObj;
        private DacSetting mModOffset;
        private int mNumAttenStepsToCal = 5; // default num steps is 5
        private int mAttenStepSize_dB = 2; // default atten step size is 2dB
        private SlugAlcUtilities mAlcUtil;
        private AbusMeas mIntV;
        private AbusMeas mIP;
        private AbusMeas mIN;
        private AbusMeas mQP;
        private AbusMeas mQN;
        private AbusMeas mAT1;
        private AbusMeas mAT3;
        private int mRefPathAttenIndex = 0;
        private List<Double> mFreqIndexArray;
        private List<Double> mPowerAtNomVernArray;
        private List<Double> mRefDacAtNomVernArray;
        private List<Double> mModOffsetArray;
        private List<List<Double>> mAttenFlatnessArray;
        private int mFreqIndexCount;
        private bool mPassStatus = true;
        private List<Double> mModOffsetArrayOpenLoop;    //openloopModOffsetArray
        private AttenState mDefault;
        private AttenState mLastDefault;
        private Double mLastModOffsetPower = -999;

        public CalAlcAbsolutePower(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalAlcAbsolutePower()
        {

        }

        protected override void UserAssemble()
        {
            base.UserAssemble();

            mPowerMeter = (IPowerMeter)SubmoduleService.GetSubmodule(this, "PM", typeof(IPowerMeter));

        }

        protected override void UserSetup()
        {
            base.UserSetup();
            // Status is Canceled until UserRun starts and sets it to Pass; failures then lower it to Fail.
            Status = PrimaryOutcome.Canceled;
            mDut.ClearErrorQueue();
            mNames = SlugUtilities.GetNames(mDut);
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, 2);
            mDut.LockLatch(mNames.AlcSpeedupLatchName);

            SlugUtilities.AlcOpen(false, mDut);

            //Setup the power meter
            mPowerMeter.SetAveragingToAuto();
            mPowerMeter.Resolution = 3;
            mPowerMeter.ReadingsPerSecond = 5;
            // -1 together with auto averaging is passed through as is. Its meaning belongs to the
            // power meter driver.
            mPowerMeter.NumAverages = -1;
            mAlcutils = new SlugAlcUtilities(mDut);
            mIP = new AbusMeas(mDut, mNames.AbusI, 0.0, 10, 0, 200);
            mIN = new AbusMeas(mDut, mNames.AbusIBar, 0.0, 10, 0, 200);
            mQP = new AbusMeas(mDut, mNames.AbusQ, 0.0, 10, 0, 200);
            mQN = new AbusMeas(mDut, mNames.AbusQBar, 0.0, 10, 0, 200);
            mAT1 = new AbusMeas(mDut, mNames.AbusModDetector, 0.0, 10, 0, 200);
            mAT3 = new AbusMeas(mDut, mNames.AbusAT3Detector, 0.0, 10, 0, 200);

            // Get the Frequency Array we'll be using.
            mFreqIndexArray = mDut.GetCalArray(mNames.FrequencyIndexArrayName);

            // Initialize the calibration arrays that this test will recalibrate.
            mPowerAtNomVernArray = mDut.GetCalArray(mNames.NomVernierPowerArrayName);
            mRefDacAtNomVernArray = mDut.GetCalArray(mNames.RefDacAtNomVernArrayName);
            mModOffsetArray = mDut.GetCalArray(mNames.ModOffsetNomArrayName);
            mModOffsetArrayOpenLoop = mDut.GetCalArray(mNames.ModOffsetNomArrayOpenLoopName);

            // The atten arrays need to be initialized -- they are not read in since this test calibrates it.
            mAttenFlatnessArray = new List<List<Double>>(mNumAttenStepsToCal);
            mFreqIndexCount = mFreqIndexArray.Count;
            for (int i = 0; i < mNumAttenStepsToCal; i++)
            {
                List<Double> attenFlatnessArrayIndex = new List<Double>(mFreqIndexCount);

                for (int j = 0; j < mFreqIndexCount; j++)
                {
                    attenFlatnessArrayIndex.Add(0);
                }

                mAttenFlatnessArray.Add(attenFlatnessArrayIndex);
            }

            // Setting up power meter measurement object
            Int32 measDelay = 450;
            Boolean LowBand = false;
            if (mPowerMeter.IsDualRange) LowBand = true;
            // The range is set to about -99 dBm, and the low band is used only when the meter is
            // dual range.
            mPMMeasObj = new PowerMeterMeas(mPowerMeter, "Default meas Setup", -99.0, LowBand, measDelay); // setting PM range to ~-100 dBm for optmimal noise performance

            // Setting up RefDac Setting Object
            Double RefDacInitVal = 2048;
            Double RefDacZeroPower = 0;
            Double RefDacFullScale = 4095;
            Double RefDacUnitsPerDac = 1;
            mAlcRefDacSettingObj = new DacSetting(mDut, mNames.AlcRefDacName, RefDacInitVal, RefDacZeroPower, RefDacFullScale, RefDacUnitsPerDac);

            mIntV = new AbusMeas(mDut, mNames.AbusAlcIntegrator, 0.0, 10, 1, 100);
            mModOffset = new DacSetting(mDut, mNames.AlcModOffsetDacName, 2048.0, 0.0, 4095, 1.0);
            mAlcUtil = new SlugAlcUtilities(mDut);

            int cnt = 0;
            // This counts distinct in-range frequencies, skipping index 0. One attenuator is never
            // measured, so the real step count differs from cnt * steps.
            for (int i = 0; i < mFreqIndexArray.Count; ++i)
                if (i > 0)
                {
                    if ((mFreqIndexArray[i] >= mDut.MinFrequency_MHz) && ((mFreqIndexArray[i]) != (mFreqIndexArray[i - 1])) && (mFreqIndexArray[i] <= mDut.MaxFrequency_MHz))
                        cnt++; // This is for the Progress bar
                }

            SetProgressBarTotalSteps(cnt * mNumAttenStepsToCal);
        }

        protected override void UserCleanup()
        {
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);
            // The ref DAC latch is unlocked here, although this class never locks it.
            mDut.UnlockLatch(mNames.AlcRefDacName);
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(Object[] vars)
        {
            Status = PrimaryOutcome.Pass;
            // If at 2000 MHz, 0 dBm, then amp must be at ref path
            // and attenuator must be bypassed.
            mDut.Amplitude_dBm = 0;
            mDut.RFState = true;
            mDut.Frequency_MHz = 2000.0;
            SlugUtilities.AlcOpen(false, mDut);
            mDut.AttenStep = -1;

            // Fill Ref Path Arrays first, since later tests in test sequence
            // and/or production line rely on this data.
            mPassStatus = FillRefPathNomVPowerArray();

            // Fill the Attenuator Array.
            for (int attenuatorIndex = 0; attenuatorIndex < mNumAttenStepsToCal; attenuatorIndex++)
            {
                // The ref-path index is skipped, so its row stays all zeros. With the default
                // index 0 that row is Bypass.
                if (attenuatorIndex != mRefPathAttenIndex)
                {
                    mPassStatus = FillAttenFlatCorrArray(attenuatorIndex) && mPassStatus;
                }
            }

            // Write cal arrays to module proxy for the next test.
            // We want to write the array to file right here so that the file can be used as a "back door"
            // testing methodology. That is, the AttenFlatness array can be modified in a file and then
            // written out to the RFSource.
            SlugUtilities.WriteCalArrayToFile(mDut, @"C:\" + mNames.AttenFlatnessArrayName +".csv", mAttenFlatnessArray);
            mDut.WriteCalArray(mNames.AttenFlatnessArrayName, mAttenFlatnessArray);
            
            return Status;
        }

        private bool FillRefPathNomVPowerArray()
        {
            double freq_MHz = 0;
            double lastFreq_MHz = 0;
            int atten = 0;
            int attenValue;
            string attenStepName;
            int dualRelayState;
            bool status = false;
            int numTries = 0;
            
            SlugUtilities.AlcOpen(false, mDut);
            MinimizeOffsetIteration modMinimizeOffsetIteration = new MinimizeOffsetIteration("Mod Offset", mModOffset, mPMMeasObj, mModOffset.ReadSetting(), 0.0, -5, 0.05, -400, 5);
            // Note: This is kind of hacky to use the AbusMeas, but it works, it's quick, it's consistent and it's good enough.
            MinimizeOffsetIteration modRefDacIteration = new MinimizeOffsetIteration("Ref Dac", mAlcRefDacSettingObj, mIntV, 2048.0, 0.0, 0.0, 0.02, 200, 10);
            
            mDut.Amplitude_dBm = mPowerAtNomVernArray[0];

            if (mRefPathAttenIndex == 0)
            {
                attenValue = 0;
                dualRelayState = -1; // This is the refState for dualRelay Set()
                mDut.AttenStep = -1;
                attenStepName = "Bypass";
            }
            else
            {
                attenValue = mRefPathAttenIndex * mAttenStepSize_dB;
                mDut.AttenStep = attenValue;
                dualRelayState = attenValue; // This is the DA_MIN_VALUE for dualRelay Set()
                attenStepName = attenValue + " dB";
            }

            for (int i = 0; i < mFreqIndexCount; i++)
            {
                freq_MHz = mFreqIndexArray[i];

                //
                // Find the midrange position of Vernier with integrator saturated for setting the power at nominal setting.
                // We only want to do this calculation once per Freq in the Freq array.
                // If the FreqIndex value is the same as the last one in the Freq array then we
                // can just drop through and not calibrate the NomVernier again.
                //

                numTries = 0; // This is the total number of retries we'll go through to close the loop.
                status = false; // Reset the status of successfully closing the loop.

                // Repeated, out-of-range or non-test frequencies copy the previous index's values
                // so that all arrays stay the full length. Index 0 keeps whatever values were read
                // from the instrument.
                if ((freq_MHz == lastFreq_MHz) || (freq_MHz > mDut.MaxFrequency_MHz) || !IsTestFreq(i, mFreqIndexArray))
                {
                    // Chances are this is a Baseband-Only frequency. Skip it.
                    if (i>0) 
                    {
                        mPowerAtNomVernArray[i] = mPowerAtNomVernArray[i - 1];
                        mRefDacAtNomVernArray[i] = mRefDacAtNomVernArray[i - 1];
                        mModOffsetArray[i] = mModOffsetArray[i - 1];
                    }
                }
                else if ((freq_MHz <= mDut.MaxFrequency_MHz) && (freq_MHz >= mDut.MinFrequency_MHz))
                {

                    // The sensor is zeroed when the frequency crosses into a new 1000 MHz band,
                    // and on the first tested frequency, because lastFreq starts at 0.
                    if (Math.Floor(freq_MHz / 1000) != Math.Floor(lastFreq_MHz / 1000))
                        ZeroSensor();

                    do
                    {
                        numTries++;

                        try
                        {
                            CalNomVernier(freq_MHz, i, modMinimizeOffsetIteration, modRefDacIteration, dualRelayState, attenValue, attenStepName);
                            status = true;
                        }
                        catch
                        {
                            MiscUtils.sleep(2000);
                            // The first three failures wait 2 s and retry. The fourth failure
                            // aborts the whole run by throwing.
                            if (numTries >= 4)
                                throw new Exception("Tried 3 times to find MidV;  Aborting Test.....FAIL");
                            else
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Error Occured trying to find MidV.... Trying again");

                        }



                    } while (numTries < 4 && status == false);

                    PauseService.Check(this); // This allow the test to be paused and stopped from the GUI
                    IncrementProgress();

                    lastFreq_MHz = freq_MHz;
                }

                // This runs on every index, including skipped ones. For a skipped index mDefault
                // is unchanged, so mLastDefault then equals it.
                mLastDefault = mDefault;
            }


            // The mPowerAtNomVernArray for the ref path is now identical to the NomV Power Array... since the ref path has only NomV! The code needs to write this to the slug even though no changes have occured to these cal arrays
            mDut.WriteCalArray(mNames.NomVernierPowerArrayName, mPowerAtNomVernArray);
            mDut.WriteCalArray(mNames.ModOffsetNomArrayName, mModOffsetArray);

            mDut.WriteCalArray(mNames.RefDacAtNomVernArrayName, mRefDacAtNomVernArray);
            return mPassStatus;
        }

        private void CalNomVernier(double freq_MHz, int i, MinimizeOffsetIteration iteration, MinimizeOffsetIteration refDacIteration, int attenStep, int attenValue, string attenStepName)
        {
            double powerAtNomVernHi = 10; //defaul 10
            double powerAtNomVernLo = -20;
            double ModOffsetHicor = 50;
            mDut.Frequency_MHz = (freq_MHz != 375.0) ? freq_MHz : 375.001;
            mPowerMeter.Frequency_MHz = freq_MHz;

            // Ensure that the tracking converter is closed -- ReadModOffset() requires this
            mDut.WriteLatch(mNames.AlcOpenLoopLatchHi, 1);
            mAlcUtil.SetTCDac(mDut, i, attenStep);

            mDefault = mAlcUtil.DefaultALCAttens(i, true);

            mDut.WriteLatch(mNames.AlcOpenLoopLatchHi, 1);

            // Print out the ABUS Nodes
            PrintABusNodes();

            // Set the ModOffset based on the ModOffset Array.
            setModOffset(i, iteration);
                        
            // Find the midrange Ref Dac that makes Vernier HW Integrator = 0
            findMidVRefDac(i, refDacIteration);

            // This captures open-loop power with the attenuator's nominal dB added back, rounded
            // to 0.001. Closing the loop must not shift the power by more than 0.1 dB from this
            // reading.
            double desiredMeas = MiscUtils.pround(mPMMeasObj.MakeMeas(freq_MHz) + attenValue, -3);
             
             // Clearing the open-loop latch closes the ALC loop. The 50 ms wait gives the loop
             // time to settle before the unleveled check.
             mDut.WriteLatch(mNames.AlcOpenLoopLatchHi, 0);

            // Wait for the ALc loop to change the state of the ALC.
             MiscUtils.sleep(50);

            if (mDut.unleveled)
            {
                throw new Exception("Dut unleveled at NomVernier .....FAIL");
            }


             var measValue = MiscUtils.pround(mPMMeasObj.MakeMeas(freq_MHz) + attenValue, -3);

            //If the power jumped too much (>0.1dB) measValue != desiredMeas and we need to take another step
            if (Math.Abs(measValue - desiredMeas) > 0.1)
            {
                int numTries = 0;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Power jumped closing the loop from " + desiredMeas + " to " + measValue + "..re-trying");
                
                do
                {
                    numTries++;

                    // The DAC is corrected by 50 counts per dB of power error. For example,
                    // desired 1.000 and measured 0.900 gives +5 counts. The setting is changed in
                    // place through SettingValue, so each try builds on the previous one.
                    var newSetting = ((desiredMeas - measValue) * ModOffsetHicor);
                    // The corrected ref DAC value is applied and replaces the one from
                    // findMidVRefDac in mRefDacAtNomVernArray.
                    refDacIteration.ApplySetting(refDacIteration.SettingValue += newSetting);
                    mRefDacAtNomVernArray[i] = refDacIteration.SettingValue;

                    measValue = MiscUtils.pround(mPMMeasObj.MakeMeas(freq_MHz) + attenValue, -3);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Ref Dac: " + refDacIteration.SettingValue + "\t Meas Power: " + measValue + "\t Desired Power: " + desiredMeas);
                } while (Math.Abs(measValue - desiredMeas) > .03 && numTries < 4);

                // A result still out of tolerance after all four corrections is a fail.
                if (numTries == 4 && Math.Abs(measValue - desiredMeas) > .03)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Unable to set Ref Dac to openLoopPower after 4 tires ...FAIL");
                    Status = PrimaryOutcome.Fail;
                }
                
                if (mDut.unleveled)
                {
                    throw new Exception("Dut unleveled at NomVernier .....FAIL");
                }

                measValue = MiscUtils.pround(mPMMeasObj.MakeMeas(freq_MHz) + attenValue, -3);
                if (Math.Abs(measValue - desiredMeas) > .1)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Power jumped closing the loop from " + desiredMeas + " to " + measValue + " The second time ...FAIL");
                    PrintABusNodes();
                    Status = PrimaryOutcome.Fail;
                }
            }

            mPowerAtNomVernArray[i] = measValue;

            // Test the ok ranges of the power and ref dac values
            if (mPowerAtNomVernArray[i] < powerAtNomVernLo || mPowerAtNomVernArray[i] > powerAtNomVernHi || mDut.unleveled)
            {
                mPassStatus = false;
                Status = PrimaryOutcome.Fail;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, attenStepName +
                    "Power at nom Vernier is " + mPowerAtNomVernArray[i] + " dBm,  Ref Dac: " +
                    mRefDacAtNomVernArray[i] + "at " + mFreqIndexArray[i] + " MHz is out of bounds ... FAIL\n");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, attenStepName +
                    " attenuator Power at nom Vernier is " +
                    mPowerAtNomVernArray[i] + " dB at " + mFreqIndexArray[i] + " MHz\n");
            }
            
            //Log a power step of more than 2 dB from the last freq
            if (i > 0)
            {
                if ((Math.Abs(mPowerAtNomVernArray[i] - mPowerAtNomVernArray[i-1]) > 2) && ((mFreqIndexArray[i] - mFreqIndexArray[i - 1]) > 1))
                {    
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Power Delta from last (" + (mPowerAtNomVernArray[i] - mPowerAtNomVernArray[i - 1]) + ")" + "freq > 2 dB");
                 }

                if (Math.Abs(RefDacSanity(i) - mPowerAtNomVernArray[i]) > 0.2) 
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "**** Current Ref Dac value is suspect!! ************");
                }
            }
        }

        private Double RefDacSanity(int i)
        {
            double refDacNew;
            double refDacChange = mRefDacAtNomVernArray[i] - mRefDacAtNomVernArray[i - 1];
            if (refDacChange == 0) refDacNew = mPowerAtNomVernArray[i - 1];
            else refDacNew = mPowerAtNomVernArray[i - 1] + refDacChange / 50;
            return refDacNew;
        }

        private void findMidVRefDac(int i, MinimizeOffsetIteration iteration)
        {
            iteration.ApplySetting(iteration.SettingValue);
            iteration.MeasValue = iteration.MakeMeas();
            int refDacNomVernierAdjResult, refDacNomVernierAdjSteps;

            IterationRoutines.minimizeOffset(iteration, out refDacNomVernierAdjSteps, out refDacNomVernierAdjResult);

            // Results of 0 and 1 count as success. Any other result throws, which the caller
            // retries.
            if (refDacNomVernierAdjResult <= 1)
            {
                // The reference dac iteration worked and we now need to record the value in the cal array.
                mRefDacAtNomVernArray[i] = iteration.SettingValue;
            }
            else
            {
                // We've failed in some way.  Just run away and throw an exception.
                throw new Exception("Error occurred trying to find the right ref dac setting");
            }
        }

        private void setModOffset(int i, MinimizeOffsetIteration iteration)
        {
            double temporaryModOffsetMeas;
            double attenDeltaPower;
            int modOffsetAdjResult, modOffsetAdjSteps;
            double tempModOffsetSetting = iteration.SettingValue;
            double currFreq = mFreqIndexArray[i];             // Current frequency to be measured...

            // Get the previous frequency suitable for determining frequency changes in Mod Offset...
            double prevFreq = (i > 0) ? mFreqIndexArray[i - 1] : currFreq;

            // Set the start point to the open loop setting and get the power...
            iteration.ApplySetting(mModOffsetArrayOpenLoop[i]);
            MiscUtils.sleep(300);
            temporaryModOffsetMeas = iteration.MakeMeas();

            //If the frequency has moved more than 1 MHz then measure the power after atten correction against the previous value.
            if (currFreq != 10 && (currFreq - prevFreq > 1))
            {
                // The change in power is judged after removing the change in default ALC atten
                // between this frequency and the last one. mLastDefault is taken at the end of
                // each pass in FillRefPathNomVPowerArray. mLastModOffsetPower starts at -999, but
                // this check is only reached when i > 0.
                attenDeltaPower = mDefault.TotalAttendB() - mLastDefault.TotalAttendB();
                if (Math.Abs(temporaryModOffsetMeas - mLastModOffsetPower + attenDeltaPower) > 1)
                {
                    // Something went wrong and we're going to try again...
                    iteration.ApplySetting(mModOffsetArrayOpenLoop[i]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "power Delta greater than expected (" + mLastModOffsetPower + " to " + temporaryModOffsetMeas + "... Trying again");
                    MiscUtils.sleep(1000);
                    temporaryModOffsetMeas = iteration.MakeMeas();
                    attenDeltaPower = mDefault.TotalAttendB() - mLastDefault.TotalAttendB();
                    if (Math.Abs(temporaryModOffsetMeas - mLastModOffsetPower + attenDeltaPower) > 1)
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "power still hosed! (" + mLastModOffsetPower + " to " + temporaryModOffsetMeas + "... continuing");
                }
            }
            // Reset the setting so that the meas will be different...
            iteration.ApplySetting(tempModOffsetSetting);
            // The target is 5 dB below the open-loop measurement. The setting is restored first so
            // that the iteration starts away from its target.
            iteration.DesiredMeas = temporaryModOffsetMeas - 5;
            MiscUtils.sleep(10);
            iteration.MeasValue = iteration.MakeMeas();
            IterationRoutines.minimizeOffset(iteration, out modOffsetAdjSteps, out modOffsetAdjResult);

            if (modOffsetAdjResult <= 1)
            {
                mModOffsetArray[i] = iteration.SettingValue;
            }
            else
            {
                throw new Exception("Error occured trying to set the ModOffset Dac");
            }

            // This stores the open-loop power rather than the power after minimizing, because the
            // next frequency's delta check compares open-loop power readings.
            mLastModOffsetPower = temporaryModOffsetMeas;

        }

        private void PrintABusNodes()
        {
            // This method prints out the values of the AbusIQ nodes
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ ABUS: " + MiscUtils.pround(mIP.MakeMeas(), -3) + " " +
                MiscUtils.pround(mIN.MakeMeas(), -3) + " " + MiscUtils.pround(mQP.MakeMeas(), -3) + " " + MiscUtils.pround(mQN.MakeMeas(), -3) + @"; AT1: " +
                MiscUtils.pround(mAT1.MakeMeas(), -3) + @"; AT3: " +
                MiscUtils.pround(mAT3.MakeMeas(), -3));
        }


        private bool FillAttenFlatCorrArray(int attenuatorIndex)
        {
            double freq_MHz = 0;
            double lastFreq_MHz = 0;
            int attenValue = 0;
            string attenStepName;
            int numTries = 0;
            bool status = false;
            
            //
            // Set the Attenuator for this iteration
            // Note: attenuatorIndex = 0 corresponds to Bypass mode.
            //
            
            if (attenuatorIndex == 0)
            {
                attenValue = 0;
                mDut.AttenStep = -1;
                attenStepName = "Bypass";
            }
            else
            {
                // The index is shifted down by one, so index 1 also gives 0 dB, index 2 gives 2
                // dB, and index 4 gives 6 dB. The ref path uses index * step size instead, so for
                // a nonzero mRefPathAttenIndex the two methods would choose different steps.
                attenValue = (attenuatorIndex - 1) * mAttenStepSize_dB;
                mDut.AttenStep = attenValue;
                attenStepName = attenValue + " dB";
            }

            for (int i = 0; i < mFreqIndexCount; i++)
            {
                freq_MHz = mFreqIndexArray[i];

                // Find the midrange position of Vernier with integrator saturated for setting the power at nominal setting.
                // We only want to do this calculation once per Freq in the Freq array.
                // If the FreqIndex value is the same as the last one in the Freq array then we
                // can just drop through and not calibrate the NomVernier again.
                numTries = 0;
                if ((freq_MHz == lastFreq_MHz) || (freq_MHz > mDut.MaxFrequency_MHz) || (!IsTestFreq(i, mFreqIndexArray)))
                {
                    // We don't need to go through this process again since the
                    // frequency indexes at i and i+1 are the same.  We'll just drop
                    // through to the output stage.
                    // This can happen if we've already calibrated nomVernier at this
                    // frequency or its a baseband only source (freq beyond cal range)
                    if (i > 0)
                        mAttenFlatnessArray[attenuatorIndex][i] = mAttenFlatnessArray[attenuatorIndex][i - 1];
                    // Index 0 keeps its initial zero in this case.
                    continue; // Jump to the next Frequency
                }

                if ((freq_MHz <= mDut.MaxFrequency_MHz) && (freq_MHz >= mDut.MinFrequency_MHz))
                {
                    do
                    {
                        status = false;
                        numTries++;

                        try
                        {
                            FindAttenFlatCorr(freq_MHz, attenuatorIndex, i, lastFreq_MHz, attenValue,attenStepName);
                            status = true;
                        }
                        catch
                        {
                            MiscUtils.sleep(2000);
                            if (numTries >= 4)
                                throw new Exception("Tried 3 times to find MidV;  Aborting Test.....FAIL");
                            else
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Error Occured trying to find MidV.... Trying again");

                        }
                    } while (numTries < 4 && status == false);

                    PauseService.Check(this); // This allow the test to be paused and stopped from the GUI
                    IncrementProgress();

                    lastFreq_MHz = freq_MHz;
                }
            }
            return mPassStatus;
        }


        private void ZeroSensor()
        {
            double savedAttenLatch = mDut.ReadLatch(mNames.AttenLatchName);
            double savedAttenRouting = mDut.ReadLatch(mNames.AttenRouting);

            mDut.UnlockLatch(mNames.AttenLatchName);
            mDut.UnlockLatch(mNames.AttenRouting);

            // The attenuator routing and latch are forced to fixed values while the sensor is
            // zeroed. Their previous values are then restored and they are locked again.
            mDut.WriteLatch(mNames.AttenRouting, 9);
            mDut.WriteLatch(mNames.AttenLatchName, 0);

            mPowerMeter.ZeroMeter();

            // This is a fixed 10 s wait for the meter to finish zeroing.
            MiscUtils.sleep(10000); //For Zeroing

            mPowerMeter.OperationComplete();

            mDut.WriteLatch(mNames.AttenRouting, savedAttenRouting);
            mDut.WriteLatch(mNames.AttenLatchName, savedAttenLatch);

            mDut.LockLatch(mNames.AttenLatchName);
            mDut.LockLatch(mNames.AttenRouting);
        }


        private void FindAttenFlatCorr(double freq_MHz, int attenuatorIndex, int i, double prevFreq_MHz, int attenValue, string attenStepName)
        {
            double attenFlatnessArrayHi = 15; //Allow for modOffset adjustment
            double attenFlatnessArrayLo = 0;

            // The source frequency has to be set before the default ALC attens, mod offset, ref
            // DAC and TC DAC are applied, because those settings are per-frequency values indexed
            // by i.
            mDut.Frequency_MHz = freq_MHz; //Set source frequency here ***** DO NOT MOVE THIS ***** 
            mAlcUtil.DefaultALCAttens(i, true);
            // This reuses the mod offset and ref DAC values found for the same frequency index on
            // the ref path. FillRefPathNomVPowerArray must therefore run before this method.
            mModOffset.ApplySetting(mModOffsetArray[i]);
            mAlcRefDacSettingObj.ApplySetting(mRefDacAtNomVernArray[i]);
            mAlcUtil.SetTCDac(mDut, i, attenValue);
            mDut.OperationComplete();

            if (mDut.unleveled)
            {
                mAlcUtil.MinimizeIntV(mRefDacAtNomVernArray[i]);
                if (mDut.unleveled)
                {
                    mPassStatus = false;
                    Status = PrimaryOutcome.Fail;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "*********Fail - ALC is unleveled");
                }
            }
            // If the frequency step is 1 MHz or less, wait additional time for the sensor to settle.
            if ((freq_MHz - prevFreq_MHz) <= 1)
                MiscUtils.sleep(1000);

            // Flatness correction is nominal reference-path power minus the measured power with
            // this attenuator's nominal dB added back. For example, nominal 2.000 dBm, a reading
            // of -5.500 dBm and attenValue 6 give 2.000 - 0.500 = 1.500 dB. The result must fall
            // between 0 and 15 dB, otherwise the run fails.
            mAttenFlatnessArray[attenuatorIndex][i] = MiscUtils.pround((mPowerAtNomVernArray[i] - (mPMMeasObj.MakeMeas(freq_MHz) + attenValue)), -3);
            if (mAttenFlatnessArray[attenuatorIndex][i] < attenFlatnessArrayLo || mAttenFlatnessArray[attenuatorIndex][i] > attenFlatnessArrayHi)
            {
                mPassStatus = false;
                Status = PrimaryOutcome.Fail;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, attenStepName +
                    " attenuator step correction " + mAttenFlatnessArray[attenuatorIndex][i] + " dB at " +
                    mFreqIndexArray[i] + " MHz is out of bounds ...FAIL\n");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, attenStepName +
                    " attenuator step correction is " + mAttenFlatnessArray[attenuatorIndex][i] + " dB at " +
                    mFreqIndexArray[i] + " MHz\n");
            }
            // Check the adjacent attenuator correction factors.
            if (i > 0)
            {
                if (freq_MHz > mDut.MinFrequency_MHz && (Math.Abs(mAttenFlatnessArray[attenuatorIndex][i] - mAttenFlatnessArray[attenuatorIndex][i - 1]) > 0.4))
                {
                    // The 0.4 dB check on adjacent values only fails the run when the frequencies
                    // are less than 50 MHz apart.
                    if ((freq_MHz - prevFreq_MHz) < 50)                             //if frequency step is greater than 50 MHz, then we cannot compare the current
                    {                                                               //attenValue with the previdous. Avoid here the nonsense FAIL-messages
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, "Atten Correction differs from previous corr factor by more than .4 dB ...FAIL");
                            Status = PrimaryOutcome.Fail;
                    }
                }
            }
        }
    }
}
