using System;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Common.BaseClasses;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    /// <summary>
    /// Calibration step that measures the tuning sensitivity at each VCO index frequency and stores
    /// a loop gain setting for it in the KV cal array.
    /// </summary>
    [CalTestAlgorithmAttribute(104, "KV Cal", OperationTypeEnum.Calibration)]
    public class KVCal : SlugMeasurementModule
    {
        private AbusMeas mVtune;
        private List<double> mLoopGainArray = new List<double>();
        private List<double> mFreqArray = new List<double>();

        protected SlugNames mNames;

        public KVCal(System.ComponentModel.IContainer container) : base(container) { }
        public KVCal() { }

        protected override void UserSetup()
        {
            base.UserSetup();
            this.Status = PrimaryOutcome.Pass;

            mNames = SlugUtilities.GetNames(mDut);
            //Needed for the DAC instances below
            mVtune = new AbusMeas(mDut, mNames.AbusVCOTune, 0.0, 1, 0, 200);
            //Get the VCO Index Array
            mFreqArray = mDut.GetCalArray(mNames.VCOIndexArrayName);
            //Fill the loop topology array with default values (everything is exponential)
            for (int i = 0; i < mFreqArray.Count; i++)
            {
                // The list is sized to match mFreqArray so UserRun can assign by index.
                mLoopGainArray.Add(0.0);
            }
            //Frequency array is in units of MHz
            MiscUtils.Scale(mFreqArray, 1E-3);
        }

        
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            int calPoints = mFreqArray.Count;
            double vTune1, vTune2, deltaF, deltaV, lastFreq;
            lastFreq = 0;

            mDut.RFState = true;

            for (int i = 0; i < calPoints; i++)
            {

                //This prevents BAD LOCKING at the 20-40M freq step in verification
                if (mFreqArray[i] != lastFreq)
                {

                    // Both readings are 10 MHz apart. At 6000 and above the pair is taken below
                    // the point instead of above it.
                    if (mFreqArray[i] < 6000.0)
                    {
                        mDut.Frequency_MHz = mFreqArray[i];
                        mDut.HostTakeSweep();
                        MiscUtils.sleep(10);

                        vTune1 = mVtune.MakeMeas();

                        mDut.Frequency_MHz = mFreqArray[i] + 10.0;
                        mDut.HostTakeSweep();
                        MiscUtils.sleep(10);

                        vTune2 = mVtune.MakeMeas();
                    }
                    else
                    {
                        // 5925 MHz is an error, this prevents this error
                        mDut.Frequency_MHz = mFreqArray[i] - 10.0;
                        mDut.HostTakeSweep();
                        MiscUtils.sleep(10);

                        vTune1 = mVtune.MakeMeas();

                        mDut.Frequency_MHz = mFreqArray[i];
                        mDut.HostTakeSweep();
                        MiscUtils.sleep(10);

                        vTune2 = mVtune.MakeMeas();
                    }

                    deltaV = vTune2 - vTune1;
                    // This converts to MHz per volt. For example, a 0.1 V change over 10 MHz gives
                    // 100 MHz/V. A zero deltaV yields infinity, which then falls outside the
                    // 10..700 check.
                    deltaF = 10.0 / deltaV;

                    // This divides by N = frequency/50. For example, at 2000 MHz N is 40, so 100
                    // MHz/V gives 2.5.
                    double mhzPerVperN = deltaF / (mFreqArray[i] / 50.0);

                    mLoopGainArray[i] = FindBestGainSetting(mhzPerVperN);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Pass, string.Format("Freq: {0}     deltaV: {1}    MHz/V: {2}   Latch: {3}", mFreqArray[i], (vTune2 - vTune1), deltaF, mLoopGainArray[i]));

                    // The gain is still stored when the sensitivity is out of range. Only the
                    // status is failed.
                    if (deltaF < 10.0 || deltaF > 700.0)
                    {
                        this.Status = PrimaryOutcome.Fail;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SuperSilent, string.Format("MHz / Volt is out of range at {0} MHz   FAIL!", mFreqArray[i]));
                    }
                }
                else
                    mLoopGainArray[i] = mLoopGainArray[i - 1];

                lastFreq = mFreqArray[i];
            }

            //Save the calArray to EEPROM
            mDut.WriteCalArray(mNames.KVArrayName, mLoopGainArray);

            return this.Status;
        }

        private double FindBestGainSetting(double KVoverN)
        {
            // Open Loop Gain (N) for the CRF = Integer(200) * 2^(-x)
            // Sample Rate F/2 used to generate lookup table: 100 MHz
            // Loop Bandwidth used to generate lookup table: 1 to 2 MHz

            // The look up table below was assembled starting with the highest practical gain setting
            // that would place the loop in a safe stable state:
            // -Attenuate 0.83 MHz/V (KVO)by a 6 Backwards Gain Steps to be a safe starting point
            // -X equals the Gain Step to apply to the VCO input
            // -Loop Bandwidth = sqrt((KVO*2^(x*Bo))/(2*pi*N)), for Po=0.5 to 4 (Backwards Gain Setting = 4 to -3)
            // -Assumes that RS(Op-Amp Out Res) and I(op-amp out it) are both 0 so not all loop BW's below are attainable
            // -Some BW settings will violate the K rule
            // -This lookup table is currently geared toward lower bandwidths due to the extra safe start point

            const int BO = 5;
            short step;

            // Generate Pavg=Pinst
            List<double> forwardLookUpTable = new List<double>(new double[] { 0.147, 0.191, 0.238, 0.282, 0.325, 0.369, 0.416, 0.46,
                                                                              0.504, 0.548, 0.595, 0.638, 0.682, 0.727, 0.772, 0.817});

            // Divide KVoverN by the gain setting in indexed position 6, this place the loop in a safe starting point
            // Ignore and set n-star = 0 if the KVoverN/Backwards Gain Setting < 1
            double nStar = 0.83 / KVoverN;

            // nStar is clamped to index 0 when it lies below the table. For example, 2.5 gives
            // nStar 0.332, with neighbours 0.325 at index 4 and 0.369 at index 5.
            short indexOfLower = Convert.ToInt16(Math.Max(0, MiscUtils.findIndexLowerBound(forwardLookUpTable, nStar)));

            // Figure out the inverse gain setting that best matches this N*
            if (indexOfLower < forwardLookUpTable.Count - 1)
            {
                // The nearer of the two neighbouring entries is picked. A tie goes to the upper
                // one. For 0.332, index 4 is chosen.
                if (Math.Abs(nStar - forwardLookUpTable[indexOfLower]) < Math.Abs(forwardLookUpTable[indexOfLower + 1] - nStar))
                    step = indexOfLower;
                else
                    step = Convert.ToInt16(indexOfLower + 1);
            }
            else
            {
                step = indexOfLower;
            }

            // In C#, ^ on integers is bitwise XOR, so step 4 returns 4 XOR 5 = 1.
            return (step ^ BO); //apply the backwards gain set for the VCO

        }
    }
}
