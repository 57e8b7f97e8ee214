using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.CRFSourceCalibration
{
    /// <summary>
    /// SlugMeasurementModule is a subclass of the TmrMeasurementModule baseclass,
    /// is the foundation for new measurement tests used to measure defined
    /// unit under test (UUT) measurement
    /// </summary>
    public abstract class SlugMeasurementModule : TmrMeasurementModule
    {
        #region Protected Variables

        #region Equipment Drivers

        [Resource(ResourceKind.SubModule, "DUT")]
        protected ISlugAdjustment mDut;

        #endregion

        // When set to true (by Set_user_option), only test frequencies will be measured
        protected bool mTestFreq = false;

        #endregion



        /// <summary>
        /// constructor that accepts a container
        /// </summary>
        /// <param name="container">Container object</param>
        public SlugMeasurementModule(IContainer container) : base(container)
        {
        }

        /// <summary>
        /// default constructor without a container.
        /// </summary>
        public SlugMeasurementModule()
        {
        }

        #region Assemble/Setup/Cleanup

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mDut = (ISlugAdjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(ISlugAdjustment));



        }

        protected override void UserSetup()
        {
            base.UserSetup();
            // Status starts at Pass here, and each operation may lower it; UserCleanup stores cal
            // to the unit only while it is still Pass.
            Status = PrimaryOutcome.Pass;
            mDut.HostAlignmentsOff();
            mDut.HostSingleSweep();
            // The step-frequency latch is unlocked, zeroed and relocked in that order, so a latch
            // left locked by an earlier run does not block the write.
            mDut.UnlockLatch("CRFS PRESTO_STEP_FREQ_0");
            mDut.WriteLatch("CRFS PRESTO_STEP_FREQ_0", 0);
            mDut.LockLatch("CRFS PRESTO_STEP_FREQ_0");



            // The header lines go to the log at Normal verbosity, so every run records the
            // operation, both serial numbers and the start time.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"Operation: " + OperationName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"Source: " + mDut.SlugSerialNumber);            
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"Carrier: " + mDut.CarrierSerialNumber);            
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"Start Time - " + DateTime.Now.ToString());
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
            // Cal data is stored and waited on only for a passing run, which keeps a failed or
            // aborted run from overwriting stored cal.
            if (Status == PrimaryOutcome.Pass)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"Status: PASS");
                mDut.StoreCal("ALL");
                // Waits up to 200000 for the store to finish before the end time is logged; the
                // driver sets the unit of this timeout.
                mDut.OperationComplete(200000);
            }
            else
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"Status: FAIL");
                
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,"End Time - " + DateTime.Now.ToString());
        }

        #endregion Assemble/Setup/Cleanup


        /// <summary>
        /// Test if frequency is in one of CRFS test ranges.
        /// </summary>
        /// <param name="freq_Mhz">frequency in question.</param>
        /// <returns>True if the frequency is in a test range</returns>
        protected bool InTestRange(double freq_Mhz)
        {

            // The ranges are open intervals, so their edges are excluded; for example 110.0 and
            // 2200.0 are out, while 1000.0 and 3000.0 are in only as exact values.
            bool retVal = false;

            // 1st (low range)
            if (freq_Mhz > 76.0 && freq_Mhz < 110.0)
                retVal = true;

            // 2nd (mid range)
            if(freq_Mhz > 380.0 && freq_Mhz < 500.0)
                retVal = true;

            // 3rd (low band)
            if (freq_Mhz > 690.0 && freq_Mhz < 960.0)
                retVal = true;

            // 4th (low band)
            if (freq_Mhz == 1000.0)
                retVal = true;

            // 5th (low band)
            if (freq_Mhz > 1100.0 && freq_Mhz < 2200.0)
                retVal = true;

            // 6th (low band)
            if (freq_Mhz > 2300.0 && freq_Mhz < 2700.0)
                retVal = true;

            // 7th (low band)
            if (freq_Mhz == 3000.0)
                retVal = true;

            // 8th (low band)
            if (freq_Mhz > 3400.0 && freq_Mhz < 3900.0)
                retVal = true;

            return retVal;
        }


        /// <summary>
        /// Test if current frequency is single or multiple hop and
        /// if current frequency is in test set.
        /// </summary>
        /// <param name="freqIndex">Index of current frequency in freqIndexArray</param>
        /// <param name="freqIndexArray">List of frequency points</param>
        /// <returns>True if current frequency is in test set</returns>
        protected bool IsTestFreq(int freqIndex, List<double> freqIndexArray)
        {
            bool result = true;


            // A list whose last point is exactly 10e3 counts as multiple hop. Any other list
            // treats every index as a test frequency.
            if (freqIndexArray[freqIndexArray.Count-1] == 10e3)            // Multiple hop
            {

                if (freqIndexArray[freqIndex] == 10.0)                      // always test 10MHz
                {
                    return result;
                }

                // Test if current freq falls somewhere in any of our test bands
                if (InTestRange(freqIndexArray[freqIndex]))                 // test current freq
                {
                    return result;
                }
                else 
                {
                    // Not in test range, so see if we are transitioning into one.
                    int nextIndex = freqIndex + 1;

                    // A point outside the test bands is still kept if a neighbour is inside one,
                    // so the points that bracket each band are measured and interpolation at the
                    // band edges has support.
                    if (freqIndex > 0)
                    {
                        int prevIndex = freqIndex - 1;

                        if (InTestRange(freqIndexArray[prevIndex]))         // if prev freq is in test range
                        {
                            return result;
                        }
                        else                                                // else (not in test range)
                        {
                            // The last point of the list has no next neighbour, so it is rejected
                            // unless an earlier check already accepted it.
                            if (freqIndex < freqIndexArray.Count - 1)       // Test if next freq
                            {
                                if (InTestRange(freqIndexArray[nextIndex])) // if next freq in test range
                                {
                                    return result;
                                }
                            }
                            else   // fail because this is last eeprom point
                                return false;  
                        }
                    }
                    else    // at first point, just look at next freq
                    {
                        // At index 0 this reads index 1, so a list with a single point throws
                        // here.
                        if (InTestRange(freqIndexArray[nextIndex]))         // if next freq in test range
                        {
                            return result;
                        }
                    }
                }

                return false;
            }

            return result;   // if not in multiple hop mode, result is true
        }





        #region WriteCalArray...

        #region WriteCalArray

        /// <summary>
        /// Write the value of supplied array into the named calibration 
        /// map array.  Attempting to write to a non existent cal map array 
        /// will result in re-using, and potentially corrupting, an 
        /// existing cal array.  Eeprom writes not done until explicitly 
        /// specified
        /// </summary>
        /// <param name="calArrayName">Cal Map array name.</param>
        /// <param name="array">Array of double precision values to be written to the 
        /// specified cal map array.</param>
        protected override void WriteCalArray(string calArrayName, List<double> array)
        {
            mDut.WriteCalArray(calArrayName, array);
        }

        #endregion

        #region GetCalArray

        /// <summary>
        /// Get a calibration map array from the appropriate instrument driver
        /// </summary>
        /// <param name="calArrayName">Calibration map array name</param>
        /// <returns>Contents of the specified cal map array as a 1-D array of doubles</returns>
        protected override List<double> GetCalArray(string calArrayName)
        {
            return mDut.GetCalArray(calArrayName);
        }

        #endregion

        #region SetCalArraySize

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="calArrayName">Name of cal array</param>
        /// <param name="size">Size in number of 8 bit bytes</param>
        protected override void SetCalArraySize(string calArrayName, int size)
        {
        }

        #endregion

        #region GetCalArraySize

        /// <summary>
        /// Returns the size of the cal array in bytes.  Note that the value 
        /// of the size returned must be GREATER than or equal to the Max_size_Bytes that 
        /// can be written using the instrument driver
        /// </summary>
        /// <param name="calArrayName">Name of cal array</param>
        /// <returns>Array size</returns>
        protected override int GetCalArraySize(string calArrayName)
        {
            return mDut.GetCalArraySize(calArrayName);
        }

        #endregion

        #region PersistCalArrays

        /// <summary>
        /// This method writes the cal arrays to NV memory from the control memory. 
        /// This operation will take a significant amount of time to complete, possibly 
        /// on the order of 10's of seconds.
        /// </summary>
        protected override void PersistCalArrays()
        {
            // Holds the caller until the store completes, since persisting can take tens of
            // seconds.
            mDut.StoreCal("ALL");
            mDut.OperationComplete(200000);
        }

        #endregion

        #region ApplyCalArrays

        /// <summary>
        /// This method updates the cals in use from the cal arrays in control memory. 
        /// If this function is called before calling PersistCalArrays, then reverting 
        /// to cals in use or depersisting from the NV memory will effectively undo this function. 
        /// Therefore, after a test or program which creates it’s own set of cal arrays, 
        /// it is important to call this function as well as the call to PersistCalArrays.  
        /// </summary>
        protected override void ApplyCalArrays()
        {
            mDut.RefreshCals();
        }

        #endregion

        #endregion

    }
}
