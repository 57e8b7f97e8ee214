/*
 * Loads a fixed list of default arrays from CSV files into the DUT, one named array at a time.
 * UserSetup clears the DUT error queue and reads a names object from the DUT, and UserRun depends
 * on that object for every file name and target array name. UserRun must therefore follow
 * UserSetup. Each download step logs a message, builds the file path from a fixed root and the
 * array name, and passes the DUT, the file and the name to SlugUtilities.DownloadDefaultArray.
 * There are 29 such steps, run in a fixed order with no error handling here.
 */
using System;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.CRFSourceCalibration.Operations
{
    [CalTestAlgorithm(115, "Power Default Cal Array Download", OperationTypeEnum.Utility, OperationRecoverTypeEnum.RetryOnError)]
    class PowerArrayDownload : SlugMeasurementModule
    {
        /// <summary>
        /// Filled once per setup by SlugUtilities.GetNames and read only by UserRun. Each property
        /// used below supplies both the CSV file stem and the DUT array name, so the two always
        /// match.
        /// </summary>
        SlugNames mNames;

        public PowerArrayDownload(IContainer container)
            : base(container)
        {
        }

        public PowerArrayDownload()
        {
        }

        /// <summary>
        /// The base setup runs first so that mDut, which is inherited and not assigned in this
        /// class, is ready before it is used on the next lines.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // The queue is cleared before any downloads, so errors left on the DUT afterwards come
            // from this operation rather than from earlier activity.
            mDut.ClearErrorQueue();
            // The names are read from the DUT itself, so the arrays written below follow whatever
            // names that DUT reports.
            mNames = SlugUtilities.GetNames(mDut);
        }

        /// <summary>
        /// Adds no cleanup of its own. mNames is not reset and is simply replaced on the next
        /// UserSetup.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// The vars argument is not read. All inputs come from mNames and the fixed root path.
        /// </summary>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // Every file is looked for directly in this root, with no subfolder. Changing this one
            // string moves the source of all 29 files together.
            string path = @"C:\";
            // The log text names the array before the download starts, so if a download throws,
            // the last message logged identifies the array that failed.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.FrequencyIndexArrayName + " Array to DUT.");
            // The path is plain concatenation, so a name of "Foo" gives C:\Foo.csv. A name
            // containing path characters would be placed into the path unchanged.
            String filename = path + mNames.FrequencyIndexArrayName + ".csv";
            // The name is used twice, once for the file and once for the DUT array, so each file
            // is written to the array of the same name.
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.FrequencyIndexArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.IQFrequencyIndexArrayName + " Array to DUT.");
            // The filename variable is reused for every step and overwritten each time. Only the
            // current step's path matters.
            filename = path + mNames.IQFrequencyIndexArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.IQFrequencyIndexArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.RefDacArrayName + " Array to DUT.");
            filename = path + mNames.RefDacArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.RefDacArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.RefDacBaseArrayName + " Array to DUT.");
            filename = path + mNames.RefDacBaseArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.RefDacBaseArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AT3AttenName + " Array to DUT.");
            filename = path + mNames.AT3AttenName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AT3AttenName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AT3AttenOpenLoopName + " Array to DUT.");
            filename = path + mNames.AT3AttenOpenLoopName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AT3AttenOpenLoopName);

            // The open-loop and closed-loop attenuator arrays appear in this order. The code gives
            // no reason for the order, so reordering is best done with care.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AT12AttenOpenLoopName + " Array to DUT.");
            filename = path + mNames.AT12AttenOpenLoopName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AT12AttenOpenLoopName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AT12AttenName + " Array to DUT.");
            filename = path + mNames.AT12AttenName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AT12AttenName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.RefDacAtNomVernArrayName + " Array to DUT.");
            filename = path + mNames.RefDacAtNomVernArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.RefDacAtNomVernArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.NomVernierPowerArrayName + " Array to DUT.");
            filename = path + mNames.NomVernierPowerArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.NomVernierPowerArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.LogOffsetDacArrayName + " Array to DUT.");
            filename = path + mNames.LogOffsetDacArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.LogOffsetDacArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.ModBiasDacArrayName + " Array to DUT.");
            filename = path + mNames.ModBiasDacArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.ModBiasDacArrayName);

            // Each block from here on repeats the same log, path and download pattern. To add an
            // array, add its name property to the names object and a matching block here.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.ModBiasDacArrayOpenLoopName + " Array to DUT.");
            filename = path + mNames.ModBiasDacArrayOpenLoopName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.ModBiasDacArrayOpenLoopName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.ModOffsetNomArrayName + " Array to DUT.");
            filename = path + mNames.ModOffsetNomArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.ModOffsetNomArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.ModOffsetNomArrayOpenLoopName + " Array to DUT.");
            filename = path + mNames.ModOffsetNomArrayOpenLoopName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.ModOffsetNomArrayOpenLoopName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.IQPrelevelRefArrayName + " Array to DUT.");
            filename = path + mNames.IQPrelevelRefArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.IQPrelevelRefArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.BulkRDacArrayName + " Array to DUT.");
            filename = path + mNames.BulkRDacArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.BulkRDacArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.DetectorOffsetDacArrayName + " Array to DUT.");
            filename = path + mNames.DetectorOffsetDacArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.DetectorOffsetDacArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AttenFlatnessArrayName + " Array to DUT.");
            filename = path + mNames.AttenFlatnessArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AttenFlatnessArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AttenSelectionArrayName + " Array to DUT.");
            filename = path + mNames.AttenSelectionArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AttenSelectionArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AttenBaseArrayName + " Array to DUT.");
            filename = path + mNames.AttenBaseArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AttenBaseArrayName);

            // The default attenuator and T arrays follow the flatness, selection and base arrays.
            // Each is sent as a separate file and a separate download.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AT3DefaultArrayName + " Array to DUT.");
            filename = path + mNames.AT3DefaultArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AT3DefaultArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AT1DefaultArrayName + " Array to DUT.");
            filename = path + mNames.AT1DefaultArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AT1DefaultArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AT2DefaultArrayName + " Array to DUT.");
            filename = path + mNames.AT2DefaultArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AT2DefaultArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.T2DefaultArrayName + " Array to DUT.");
            filename = path + mNames.T2DefaultArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.T2DefaultArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.T1DefaultArrayName + " Array to DUT.");
            filename = path + mNames.T1DefaultArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.T1DefaultArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.AlcBoostArrayName + " Array to DUT.");
            filename = path + mNames.AlcBoostArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.AlcBoostArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.TCArrayName + " Array to DUT.");
            filename = path + mNames.TCArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.TCArrayName);

            // If an exception is thrown in any earlier step, this step and every later one are
            // skipped, and the arrays already sent stay on the DUT.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATIONAL, "Downloading Default " + mNames.VCOIndexArrayName + " Array to DUT.");
            filename = path + mNames.VCOIndexArrayName + ".csv";
            SlugUtilities.DownloadDefaultArray(mDut, filename, mNames.VCOIndexArrayName);

            // This outcome is reached only after all 29 downloads return without throwing. It is
            // not based on any result read back from the DUT.
            return Agilent.TMFramework.ComponentModel.PrimaryOutcome.Success;
        }
    }
}
