/*
 * Calibrates the Abus offset and gain of the device and stores the results in its Abus correction
 * table. UserSetup reads the current table and builds three measurement objects, for the +2.5 V
 * reference, ground and the −2.5 V reference. UserRun takes all three readings, derives new
 * corrections from the readings and the earlier table values, checks them against fixed limits,
 * and writes them back only when both pass. UserSetup must run before UserRun, because the names,
 * the table and the measurement objects all come from it.
 */
#region IDE generated and controlled
namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using TMFramework.ComponentModel;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
    using Agilent.Apa.MfgTools.SlugUtils;
    using Agilent.Apa.MfgTools.MfgUtils;

    [CalTestAlgorithm(100, "AbusCalibration", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.None)]
    internal class AbusCal : SlugMeasurementModule
    {
        SlugNames mNames;
        AbusMeas mAbusRefMeasObj;
        AbusMeas mAbusGndMeasObj;
        AbusMeas mAbusNegRefMeasObj;
        /// <summary>
        /// UserSetup replaces this list with the fetched table. UserRun reads index 0 as gain and
        /// index 1 as offset, so the table needs at least two entries.
        /// </summary>
        List<double> mAbusCalArray = new List<double>(2);

        public AbusCal(IContainer container)
            : base(container)
        {
        }

        public AbusCal()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
           
            // UserRun only ever lowers Status to Fail, so this starting value is what lets a clean
            // run pass.
            Status = PrimaryOutcome.Pass;

            mDut.ClearErrorQueue();

            mNames = SlugUtilities.GetNames(mDut);

            mAbusCalArray = mDut.GetCalArray(mNames.AbusCorrArrayName);

            int trigDelayUs = 100;
            int numReads = 1;
            int numAverages = 1024;
            double nplc = 0.0;

            // All three measurements use the same trigger delay, read count and averaging, and all
            // pass 0.0 in the same argument position.
            mAbusRefMeasObj = new AbusMeas(mDut, mNames.Abus2_5VRef_Pos, 0.0, trigDelayUs, numReads, numAverages);
            mAbusGndMeasObj = new AbusMeas(mDut, mNames.AbusGround, nplc, trigDelayUs, numReads, numAverages);
            mAbusNegRefMeasObj = new AbusMeas(mDut, mNames.Abus2_5VRef_Neg, 0.0, trigDelayUs, numReads, numAverages);
        }  // end of UserSetup

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(Object[] vars)
        {
            double abusPosRef = mAbusRefMeasObj.MakeMeas();
            // The −2.5 V reading is only logged and plays no part in the corrections.
            double abusNegRef = mAbusNegRefMeasObj.MakeMeas();
            double abusGnd = mAbusGndMeasObj.MakeMeas();

            double ideal_2_5V = 2.5;
            // Example: a stored offset of 0.0 and a ground reading of 0.01 give -0.01. With a
            // stored gain of 1.0 and a +2.5 V reading of 2.49, the gain is 2.5 / 2.48 * 1.0 ≈
            // 1.008, which is inside both limits.
            double offsetCorrection = mAbusCalArray[1] - abusGnd;
            double intmGainCorrection = (ideal_2_5V) / (abusPosRef + offsetCorrection) * mAbusCalArray[0];

            double maxOffsetAllowedV = 0.05;
            double minAbusGainVal = 0.9;
            double maxAbusGainVal = 1.1;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Abus Gnd Meas: " + abusGnd);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Abus +2.5V Ref Meas: " + abusPosRef);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Abus -2.5V Ref Meas: " + abusNegRef);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Offset Correction: " + offsetCorrection);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Gain Correction: " + intmGainCorrection);

            if (Math.Abs(offsetCorrection) > maxOffsetAllowedV) 
                Status = PrimaryOutcome.Fail;

            if (intmGainCorrection < minAbusGainVal || intmGainCorrection > maxAbusGainVal) 
                Status = PrimaryOutcome.Fail;

            // Both table entries are written together or not at all, so a failed run leaves the
            // earlier calibration in place.
            if (Status == PrimaryOutcome.Pass)
            {
                mDut.WriteCal(mNames.AbusCorrArrayName, 0, intmGainCorrection);
                mDut.WriteCal(mNames.AbusCorrArrayName, 1, offsetCorrection);
            }
            else
                Status = PrimaryOutcome.Fail;

            return Status;
        }  // end UserRun

    } // end of class
} // end of namespace
#endregion
