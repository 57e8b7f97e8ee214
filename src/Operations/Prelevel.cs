using System.ComponentModel;
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.SlugUtils;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    /// <summary>
    /// [SlugANCalPrelevelModule] Determine a calibrated power level by dc bias of the spitfire modulator.
    /// </summary>
    [CalTestAlgorithm(101, "IQPrelevel", OperationTypeEnum.Cal, OperationRecoverTypeEnum.Check)]
    public class Prelevel : SlugMeasurementModule
    {

        protected SlugNames mNames;
        private string mSpitFireDetName;
        private string mPrelevelDacName;
        private string mExtDetName;
        private string mPrelevelCalArrayName;
        private string mSw3DetName;
        private List<double> mFreqArray = new List<double>();
        #region Constructors

        /// <summary>
        /// constructor that accepts a container
        /// </summary>
        /// <param name="container">Container object</param>
        public Prelevel(IContainer container)
            : base(container)
        {
        }


        /// <summary>
        /// default constructor without a container.
        /// </summary>
        public Prelevel()
            : base()
        {
        }
        #endregion


        #region Assemble/Setup/Cleanup code

        /// <summary>
        /// Code to run when module is setup
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            Status = PrimaryOutcome.Pass;
            mNames = SlugUtilities.GetNames(mDut);
            mSpitFireDetName = mNames.AbusModulator;
            mPrelevelDacName = mNames.PrelevelDacName;
            mExtDetName = mNames.AbusDetector;
            mPrelevelCalArrayName = mNames.IQPrelevelRefArrayName;
            mSw3DetName = mNames.AbusSynthDetector;
            // The frequency index array comes from the unit, and its order and duplicates decide
            // how many points are measured.
            mFreqArray = mDut.GetCalArray(mNames.IQFrequencyIndexArrayName);

            int numSteps=0;
            for (int i = 0; i < mFreqArray.Count; i++)
            {                
                // This counts only points at or above MinFreqMhz that differ from the previous
                // point. For example, 400, 400, 500 gives one step.
                if (i > 0 && mFreqArray[i] >= mNames.MinFreqMhz && mFreqArray[i] != mFreqArray[i - 1])
                    numSteps++;
            }
              
            SetProgressBarTotalSteps(numSteps);
            
        }

        /// <summary>
        /// Code to execute when module is cleaned up
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        #endregion Assemble/Setup/Cleanup code

        /// <summary>
        /// The method that performs the test module's test operation.
        /// Note: this method may be called locally by a TestModule to preform an operation or
        /// called directly by passing an Operation indexer to the execution definition.
        /// </summary>
        /// <returns>A PrimaryOutcome enum value specifiying the test status after the operation.</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            int numFreqs;								// !< Number of frequencies stored in FreqArray[].//
            List<double> FreqArray = new List<double>();
            List<double> DacRefArray;
            double dac_value = 0.0;				// !< Desired detector offset for the current frequency.//
            // This value is used both as the maximum for the offset iterations and as the DAC
            // value applied before the slope measurement.
            double MAX_DAC_VALUE = 32768.0;		// !< Maximum DAC value for 14-bit DAC.//
            bool lv_state = true;				// !< Keeps a running status of the module operation.//

            double[] freqArr = { 375.0, 500.0, 750.0, 1000.0, 1250.0, 1500.0, 1750.0, 2000.0, 2250.0, 2500.0,
			             2750.0, 3000.0, 3250.0, 3500.0, 3750.0, 4000.0, 4250.0, 4500.0, 4750.0, 5000.0,
			             5250.0, 5500.0, 5750.0, 6000.0
		                 };

            // These reference detector levels pair by index with freqArr, so the two arrays must
            // keep the same length and order.
            double[] refArr = {0.398011382,0.50280449,0.574225324,0.595198868,0.612480368,0.612218208,
                    0.62100248,0.62637877,0.610522292,0.603858642,0.584008386,0.57189817,0.576933248,0.563935548,
                    0.55419347,0.541815238,0.52383516,0.49575862,0.464692994,0.442697182,0.429479782,0.426733782,
                    0.409196032,0.40374356};


                List<double> FreqVector = new List<double>(freqArr);
                List<double> RefVector = new List<double>(refArr);

            double liDacVal = 65535.0;				/*!<*  Starting value for minimizeOffsetIteration that uses spitfire det	*/

            double requestedOffset = 0.001;			/*!< Spitfire devDet_Offset should be less than 1mV		*/
            double lv_PrelevelDacSlope1 = 0.0;		/*!< slope of CalArray 102148								*/
            double lv_PrelevelDacSlope2 = 0.28;		/*!< slope of CalArray 102148								*/
            double liSlopeRefFreq_MHz = 2000.0;	/*!< 	Reference frequency for the slope measurement	*/
            double lv_SpitfireScalar = 1.0, lv_SpitfireScalarMax = 2.0;	/*!<              */
            double lv_DacDiff = 0.8;				/*!< Used for clipping */
            double lv_DacMin = 0.0;
            double lv_Meas, lv_refMeas;	/*!< */
            double lv_Spitfire_Det_with_LO_OFF, lv_Spitfire_Det_with_LO_ON;                    /*! < Measured value of Spitfire Detector		*/
            double lv_LowestFreq = 375.0;			/*!<	minimum freq that is measured							*/
            double lv_HighestFreq = mDut.MaxFrequency_MHz; /*!<	maximum freq of the source                          */

            int miAbusOffsetWaitTime_ms = 100; 
            int miAvgs = 0;
            int miPointSpacing_us = 3;
            int numIterations = 35;
            int pos1 = 0, pos2 = 0;
            lv_Spitfire_Det_with_LO_OFF = 0.0;
            double liCurr_Freq = 0.0;

            string message;

            // first we take the FrequencyIndexArray read during setup and size the work arrays.
            FreqArray = mFreqArray;
            numFreqs = FreqArray.Count;
            DacRefArray = new List<double>(numFreqs);
            for (int index = 0; index < numFreqs; index++)
            {
                DacRefArray.Add(0.0);            
            }
            

            // set our output frequency to 1000MHz so that there are no DCAL issues.
            mDut.Frequency_MHz = 1000.0;
            mDut.Amplitude_dBm = 0.0;
            mDut.RFState = true;
            

            // measurements

            AbusMeas spitfireSw3Det = new AbusMeas(mDut, mSw3DetName, 0.0, miAbusOffsetWaitTime_ms, miAvgs, miPointSpacing_us);
            AbusMeas spitfireDet = new AbusMeas(mDut, mSpitFireDetName, 0.0, miAbusOffsetWaitTime_ms, miAvgs, miPointSpacing_us);
            AbusMeas extDet = new AbusMeas(mDut, mExtDetName, 0.0, miAbusOffsetWaitTime_ms, miAvgs, miPointSpacing_us);

            //
            // Get external det zero value
            //
            double abusOffset = extDet.MakeMeas();
            
            //
            // define iterations and settings
            //            
            DacSetting spitfireDacSetting = new DacSetting(mDut, mPrelevelDacName, 32000.0, 0.0, 65535.0, 1);

            // This search uses the external detector with slope 0.28 and up to 15 iterations, and
            // it runs only once, at the slope frequency.
            MinimizeOffsetIteration spitfireDetZeroIter = new MinimizeOffsetIteration("MinimizeOffset Iteration Using External Det", 
                spitfireDacSetting, 
                extDet, 
                MAX_DAC_VALUE, 
                abusOffset, 
                lv_PrelevelDacSlope2,
                requestedOffset,
                -1.0, 
                15);

            MinimizeOffsetIteration lo_off_det_iter = new MinimizeOffsetIteration("MinimizeOffset Iteration Using Internal Spitfire Det",
                spitfireDacSetting, 
                spitfireDet, 
                MAX_DAC_VALUE, 
                abusOffset, 
                lv_PrelevelDacSlope1,
                requestedOffset, 
                lv_Spitfire_Det_with_LO_OFF, 
                numIterations);

            //
            // Analyze zeroing values
            //
            abusOffset = extDet.MakeMeas();
            lv_Meas = spitfireSw3Det.MakeMeas();
            lv_Spitfire_Det_with_LO_ON = spitfireDet.MakeMeas();
            // measurement off LO but with Modulator in Hardware Enable
            mDut.WriteLatch(mNames.SW3Latch, (int)Slug4VM.Sw.OPEN);
            // With SW3 open the LO is off, so the spitfire detector reading taken next is the
            // LO-off baseline that later targets subtract from.
            lo_off_det_iter.ApplySetting(liDacVal);

            lv_Spitfire_Det_with_LO_OFF = spitfireDet.MakeMeas();

            lv_Meas = spitfireSw3Det.MakeMeas();
            abusOffset = extDet.MakeMeas();
            message = "\nLO Power Off Spitfire Detector Meas = "
                + lv_Spitfire_Det_with_LO_OFF.ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);

            mDut.WriteLatch(mNames.SW3Latch, (int)Slug4VM.Sw.CLOSE);
            // SW3 is closed and the DAC is set to full scale before tuning at the slope frequency.
            lo_off_det_iter.ApplySetting(MAX_DAC_VALUE);
            mDut.Frequency_MHz = liSlopeRefFreq_MHz;
            lv_state = IterationRoutines.minimizeOffset(spitfireDetZeroIter, out pos1, out pos2);
            // The measured drop from the LO-off baseline, divided by the reference level at 2000
            // MHz, scales every later target.
            lv_refMeas = lv_Spitfire_Det_with_LO_OFF - lo_off_det_iter.MakeMeas(); 
            double lo_ref = MiscUtils.getCalArrayElementUsingIndex(liSlopeRefFreq_MHz, RefVector, FreqVector, true);
            lv_SpitfireScalar = (lv_refMeas/lo_ref);
            // Scaling is limited to the range 0 to 0.8 divided by the reference. With the
            // reference 0.62637877 at 2000 MHz, the upper limit is about 1.277.
            lv_SpitfireScalarMax = (lv_DacDiff/lo_ref); 
            lv_SpitfireScalar = MiscUtils.clip(lv_SpitfireScalar, lv_DacMin, lv_SpitfireScalarMax);

            //progressBar...
            SetProgressBarTotalSteps(numFreqs);

            //
            // for all frequencies, measure the requisite amounts and store the values to the arrays
            //
            for (int freqIndex = 0; freqIndex < numFreqs; freqIndex++)
            {
                
                // Points below 375 MHz, and repeats of the frequency just measured, are skipped. A
                // skipped repeat takes the value of the point before it.
                if (FreqArray[freqIndex] >= lv_LowestFreq && FreqArray[freqIndex] != liCurr_Freq)
                {
                    if(freqIndex == 41)
                        MiscUtils.sleep(1);
                    
                    message = "Frequency_MHz: " + FreqArray[freqIndex].ToString() + " MHz\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);

                    // set our output to the current frequency
                    mDut.Frequency_MHz = FreqArray[freqIndex];
                    liCurr_Freq = FreqArray[freqIndex];

                    dac_value = lv_SpitfireScalar * MiscUtils.getCalArrayElementUsingIndex(FreqArray[freqIndex], RefVector, FreqVector, true);

                    // Target reading for each frequency equals the LO-off baseline minus the
                    // scaled reference level, for example 0.5 at 2000 MHz with a scalar of 1.
                    lo_off_det_iter.DesiredMeas = (lv_Spitfire_Det_with_LO_OFF - dac_value);

                    lo_off_det_iter.MeasValue = 0.0;
                    // A single failed convergence clears lv_state for the rest of the run and
                    // blocks the cal write at the end.
                    lv_state = (IterationRoutines.minimizeOffset(lo_off_det_iter, out pos1, out pos2)) && lv_state;
                    
                    
                    
                    DacRefArray[freqIndex] = lo_off_det_iter.ReadSetting();                    

                    PauseService.Check(this);
                    
                }
                else if (FreqArray[freqIndex] == liCurr_Freq)
                    DacRefArray[freqIndex] = DacRefArray[freqIndex - 1];

                // increment progress bar
                IncrementProgress();
            }

            for (int freqIndex = 0; freqIndex < numFreqs; freqIndex++)
            {
                if (FreqArray[freqIndex] < lv_LowestFreq)
                {
                    // Points below 375 MHz take the value found 1500 MHz higher, read from the DAC
                    // results just measured.
                    DacRefArray[freqIndex] = MiscUtils.getCalArrayElementUsingIndex(FreqArray[freqIndex] + 1500.0, DacRefArray, FreqArray, true);
                }

                // The highest frequency gets the last DAC setting, which comes from the final
                // measured point.
                if (FreqArray[freqIndex] == lv_HighestFreq)
                {
                    DacRefArray[freqIndex] = lo_off_det_iter.ReadSetting();
                }
            }

            // The array is written only to control memory here; storing it to non-volatile memory
            // happens in UserCleanup, and only for a Pass status.
            if (lv_state)
            {
                mDut.WriteCalArray(mPrelevelCalArrayName, DacRefArray);
                Status = PrimaryOutcome.Pass;
            }
            else
                Status = PrimaryOutcome.Aborted;


            return Status;

        }
    }
}
