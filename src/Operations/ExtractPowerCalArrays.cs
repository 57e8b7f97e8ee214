/*
 * Copies a fixed list of the device's calibration tables from the instrument into CSV files at the
 * root of drive C, one file per table, each named after its table. UserSetup clears the device
 * error queue and looks up the table names. UserRun uses those names both to fetch each table and
 * to build its file path, and UserCleanup reads one entry back from the error queue before base
 * cleanup. Some tables are fetched as a single list and others as rows of values, and only the two
 * frequency index tables are rescaled before writing. The run passes when every table is written
 * and fails at the first exception.
 */
#region IDE generated and controlled
namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.ComponentModel;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.SlugUtils;
    using Agilent.Etms.MeasurementDrivers.Standalone;

    [CalTestAlgorithm(116, "Extract Power Cal Arrays to File", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.None)]
    internal class ExtractPowerCalArrays : SlugMeasurementModule
    {
        /// <summary>
        /// Holds the device's table names, filled in UserSetup. UserRun builds both the fetch key
        /// and the file name from it, so it must be set before UserRun.
        /// </summary>
        private SlugNames mNames;

        /// <summary>
        /// Both constructors only defer to the base class; all per-run state is set in UserSetup.
        /// </summary>
        public ExtractPowerCalArrays(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public ExtractPowerCalArrays()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            // Clearing the queue here keeps entries queued before setup out of the error that
            // UserCleanup reads.
            mDut.ClearErrorQueue();
            mNames = SlugUtilities.GetNames(mDut);
        }   // end UserSetup

        protected override void UserCleanup()
        {
            // The error text is split at commas, and only its first field is parsed.
            String err = mDut.GetError();
            // If the first field is not an integer string, Convert.ToInt32 throws and
            // base.UserCleanup is never reached.
            int errorCode = Convert.ToInt32(err.Split((",").ToCharArray())[0]);
            base.UserCleanup();
        }  // end UserCleanup

        /// <summary>
        /// The vars argument is ignored. mDut and mNames must already be set by UserSetup.
        /// </summary>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(Object[] vars)
        {
            // Each file path is this prefix, then the table name, then ".csv". For example, a name
            // "X" gives C:\X.csv.
            string path = "C:\\";

            // Holds tables fetched as a single list. Each fetch below reassigns it rather than
            // appending, so no values carry over from one table to the next.
            List<double> myDacArray = new List<double>();
            // Holds tables fetched as rows of values, and is reused the same way as the
            // single-list holder.
            List<List<double>> myTwoDimDacArray = new List<List<double>>();

            // Tables are saved one after another in this fixed order. An exception in any fetch or
            // write ends the sequence there and the step fails, so later tables get no file, while
            // files already written stay on disk.
            try
            {
                // Each table's debug message is logged before its fetch, so after a failure the
                // last message names the table being copied.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.FrequencyIndexArrayName + " Array to csv file.");
                // fullpath is rebuilt before every write, so each table is written under its own
                // name.
                string fullpath = path + mNames.FrequencyIndexArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.FrequencyIndexArrayName);
                // Any return value from Scale is discarded, so the file receives the list as it
                // stands after this call. The same factor of 1000.0 is applied to the IQ frequency
                // index table next, and no other table is rescaled.
                MiscUtils.Scale(myDacArray, 1000.0);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.IQFrequencyIndexArrayName + " Array to csv file.");
                fullpath = path + mNames.IQFrequencyIndexArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.IQFrequencyIndexArrayName);
                MiscUtils.Scale(myDacArray, 1000.0);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                // This is the first table fetched with GetTwoDimCalArray. Passing a list of rows
                // selects the row-based WriteCalArrayToFile overload.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.RefDacArrayName + " Array to csv file.");
                fullpath = path + mNames.RefDacArrayName + ".csv";
                myTwoDimDacArray = mDut.GetTwoDimCalArray(mNames.RefDacArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myTwoDimDacArray);

                // The base table goes back to the single-list fetch and, unlike the frequency
                // index tables, is written unscaled.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.RefDacBaseArrayName + " Array to csv file.");
                fullpath = path + mNames.RefDacBaseArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.RefDacBaseArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                // The four attenuator tables from here on, AT3, AT12 and their open-loop forms,
                // are all fetched as rows.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AT3AttenName + " Array to csv file.");
                fullpath = path + mNames.AT3AttenName + ".csv";
                myTwoDimDacArray = mDut.GetTwoDimCalArray(mNames.AT3AttenName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myTwoDimDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AT12AttenName + " Array to csv file.");
                fullpath = path + mNames.AT12AttenName + ".csv";
                myTwoDimDacArray = mDut.GetTwoDimCalArray(mNames.AT12AttenName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myTwoDimDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AT3AttenOpenLoopName + " Array to csv file.");
                fullpath = path + mNames.AT3AttenOpenLoopName + ".csv";
                myTwoDimDacArray = mDut.GetTwoDimCalArray(mNames.AT3AttenOpenLoopName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myTwoDimDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AT12AttenOpenLoopName + " Array to csv file.");
                fullpath = path + mNames.AT12AttenOpenLoopName + ".csv";
                myTwoDimDacArray = mDut.GetTwoDimCalArray(mNames.AT12AttenOpenLoopName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myTwoDimDacArray);

                // Every table from here through the detector offset DAC table is a single list and
                // is written exactly as fetched.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.RefDacAtNomVernArrayName + " Array to csv file.");
                fullpath = path + mNames.RefDacAtNomVernArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.RefDacAtNomVernArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.NomVernierPowerArrayName + " Array to csv file.");
                fullpath = path + mNames.NomVernierPowerArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.NomVernierPowerArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.LogOffsetDacArrayName + " Array to csv file.");
                fullpath = path + mNames.LogOffsetDacArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.LogOffsetDacArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.ModBiasDacArrayName + " Array to csv file.");
                fullpath = path + mNames.ModBiasDacArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.ModBiasDacArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.ModOffsetNomArrayName + " Array to csv file.");
                fullpath = path + mNames.ModOffsetNomArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.ModOffsetNomArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                // The open-loop modulator tables come after their nominal counterparts, so if
                // either nominal table fails, this run writes no open-loop file.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.ModBiasDacArrayOpenLoopName + " Array to csv file.");
                fullpath = path + mNames.ModBiasDacArrayOpenLoopName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.ModBiasDacArrayOpenLoopName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.ModOffsetNomArrayOpenLoopName + " Array to csv file.");
                fullpath = path + mNames.ModOffsetNomArrayOpenLoopName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.ModOffsetNomArrayOpenLoopName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                // The IQ prelevel, bulk and detector DAC tables use the same single-list path as
                // the modulator tables above.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.IQPrelevelRefArrayName + " Array to csv file.");
                fullpath = path + mNames.IQPrelevelRefArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.IQPrelevelRefArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.BulkRDacArrayName + " Array to csv file.");
                fullpath = path + mNames.BulkRDacArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.BulkRDacArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.DetectorOffsetDacArrayName + " Array to csv file.");
                fullpath = path + mNames.DetectorOffsetDacArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.DetectorOffsetDacArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                // AttenFlatness and AttenSelection are the last two tables fetched as rows; every
                // table after them is a single list.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AttenFlatnessArrayName + " Array to csv file.");
                fullpath = path + mNames.AttenFlatnessArrayName + ".csv";
                myTwoDimDacArray = mDut.GetTwoDimCalArray(mNames.AttenFlatnessArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myTwoDimDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AttenSelectionArrayName + " Array to csv file.");
                fullpath = path + mNames.AttenSelectionArrayName + ".csv";
                myTwoDimDacArray = mDut.GetTwoDimCalArray(mNames.AttenSelectionArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myTwoDimDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AttenBaseArrayName + " Array to csv file.");
                fullpath = path + mNames.AttenBaseArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.AttenBaseArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                // The five default tables, AT1, AT2, T1, T2 and AT3, are copied in that order,
                // each as a single list.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AT1DefaultArrayName + " Array to csv file.");
                fullpath = path + mNames.AT1DefaultArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.AT1DefaultArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AT2DefaultArrayName + " Array to csv file.");
                fullpath = path + mNames.AT2DefaultArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.AT2DefaultArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.T1DefaultArrayName + " Array to csv file.");
                fullpath = path + mNames.T1DefaultArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.T1DefaultArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.T2DefaultArrayName + " Array to csv file.");
                fullpath = path + mNames.T2DefaultArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.T2DefaultArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AT3DefaultArrayName + " Array to csv file.");
                fullpath = path + mNames.AT3DefaultArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.AT3DefaultArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                // If two name properties ever held the same string, the later table would
                // overwrite the earlier file, because every path is built directly from the name.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.AlcBoostArrayName + " Array to csv file.");
                fullpath = path + mNames.AlcBoostArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.AlcBoostArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.IOffsetArrayName + " Array to csv file.");
                fullpath = path + mNames.IOffsetArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.IOffsetArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.QOffsetArrayName + " Array to csv file.");
                fullpath = path + mNames.QOffsetArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.QOffsetArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.IQQuadratureArrayName + " Array to csv file.");
                fullpath = path + mNames.IQQuadratureArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.IQQuadratureArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.IQGainImbalanceArrayName + " Array to csv file.");
                fullpath = path + mNames.IQGainImbalanceArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.IQGainImbalanceArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                // VCOIndex, KV and TC end the sequence. TC is written last, so this run writes its
                // file only when every earlier fetch and write succeeded.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.VCOIndexArrayName + " Array to csv file.");
                fullpath = path + mNames.VCOIndexArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.VCOIndexArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.KVArrayName + " Array to csv file.");
                fullpath = path + mNames.KVArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.KVArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "Writing " + mNames.TCArrayName + " Array to csv file.");
                fullpath = path + mNames.TCArrayName + ".csv";
                myDacArray = mDut.GetCalArray(mNames.TCArrayName);
                SlugUtilities.WriteCalArrayToFile(mDut, fullpath, myDacArray);


            }
            catch
            {
                // Every exception from a fetch, the scaling or a file write ends up here. It is
                // neither logged nor rethrown, so the last debug message is the only sign of where
                // the run stopped.
                return Agilent.TMFramework.ComponentModel.PrimaryOutcome.Fail;
            }
            // Pass only means every table was fetched and written without an exception; the
            // contents of the files are never checked.
            return Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
        }  // end UserRun
    } // end class
} // end namespace

#endregion
