/*
 * Calibrates the ALC attenuator settings of the device, per RF chain frequency and per reference
 * DAC row, in an open-loop and a closed-loop form, then writes the resulting tables back to the
 * device. UserSetup loads the cal arrays, builds one zero-filled row per amplitude step for each
 * of the four result tables, and creates the DAC and ABUS helpers that UserRun uses. For each
 * frequency it tests, UserRun nulls the integrator at mid vernier and sweeps rows upward from the
 * mid-vernier row, then downward from the row below it. At each row it iterates attenuator states
 * until the integrator residual in dB falls inside a tolerance. The fields mFreqIndex and
 * mAmpIndex are the shared cursor that storeToOpenLoopCal and storeToClosedLoopCal write through,
 * so they must point at the current cell before either is called. Frequencies that are skipped
 * copy the column to their left, and the tables are written only after every column is done.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.CRFSourceCalibration
{
    /// <summary>
    /// Registered as algorithm 107. All measurement state lives in instance fields, and these
    /// fields are only valid after UserSetup has run.
    /// </summary>
    [CalTestAlgorithmAttribute(107, "New Open Loop Cal")]
    [DesignerCategory("Code")]
    public class CalNewOpenLoop : SlugMeasurementModule
    {
        /// <summary>
        /// Replaced in UserSetup by the device's RefDacBase cal value. Row i of every table stands
        /// for level i + mRefDacBase; with -29, row 34 stands for 5.
        /// </summary>
        int mRefDacBase = -29;      //This value needs to be added to the calArray in order to correspond with Vna RefDac counts.
        /// <summary>
        /// Column cursor into the per-frequency arrays. It also serves as the loop variable of
        /// UserRun, and the store methods read it.
        /// </summary>
        int mFreqIndex;
        /// <summary>
        /// Row cursor into the two-dimensional tables. The store methods and the row-copy branches
        /// read it.
        /// </summary>
        int mAmpIndex;
        /// <summary>
        /// Conversion from integrator volts to dB. UserRun re-estimates it from successive tries
        /// and clips it to 0.75..5, and the new value carries over into later rows and frequencies.
        /// </summary>
        double mIntNodeGain_dbPerVolt = 4;
        /// <summary>
        /// Element count of the RefDac cal array. Divided by the frequency count, it gives the
        /// number of amplitude rows.
        /// </summary>
        int mRefDacArraysize;

        SlugNames mNames;

        /// <summary>
        /// Frequency of each column, in the order the cal arrays use. Adjacent entries may repeat,
        /// and a repeat is handled as a skipped column.
        /// </summary>
        List<double> mRfChainIndexArray = new List<double>();
        List<double> mAlcRefDacMIDVArray = new List<double>();
        AttenState mMidVAttenState;
        double mMidVTotalAttendB;
        List<double> mMidVPowerArray = new List<double>();
        /// <summary>
        /// Modulator offset for each frequency, applied before each closed-loop measurement.
        /// </summary>
        List<double> mModOffsetArray;
        /// <summary>
        /// Modulator offset for each frequency, applied during each open-loop search.
        /// </summary>
        List<double> mModOffsetArrayOpenLoop;
        /// <summary>
        /// Boost value for each frequency. Each tested column sets it from the rows of its upward
        /// sweep.
        /// </summary>
        List<double> mIQBoostArray;

        DacSetting mRefDac;
        DacSetting mModOffset;
        AbusMeas mGroundAbus;
        AbusMeas mDetAbus;
        AbusMeas mALCIntAbus;

        bool mUnleveled = false;
        bool mAttensMaxed = false;
        bool mHetband = true;


        List<double> mLowNoiseDelta = new List<double>();
        /// <summary>
        /// Sized to the frequency count in UserSetup.
        /// </summary>
        List<double> mAT1Current, mAT2Current, mTops1Current, mTops2Current, mAT3Current;

        /// <summary>
        /// Filled by LoadALCAttens, either from files or from cal arrays.
        /// </summary>
        List<double> mAT1Default = new List<double>();
        List<double> mAT2Default = new List<double>();
        List<double> mTops1Default = new List<double>();
        List<double> mTops2Default = new List<double>();
        List<double> mAT3Default = new List<double>();



        /// <summary>
        /// Each table below is indexed [amplitude row][frequency column], the same layout as
        /// mRefDacArray.
        /// </summary>
        List<List<double>> mAT3Array = new List<List<double>>();
        List<List<double>> mAT12TopsArrayOpenLoop = new List<List<double>>();
        List<List<double>> mAT3ArrayOpenLoop = new List<List<double>>();
        List<List<double>> mAT12TopsArray = new List<List<double>>();
        List<List<double>> mDetectorArray = new List<List<double>>();

        /// <summary>
        /// RefDac settings indexed [row][frequency]. Its Count bounds the row loop that copies
        /// skipped columns.
        /// </summary>
        List<List<double>> mRefDacArray = new List<List<double>>();

        /// <summary>
        /// Built in UserSetup to move AT3 while watching the integrator ABUS. DriveIntVto0 runs it.
        /// </summary>
        MinimizeOffsetIteration mIntV_iteration;           //Offset Nulls
        SlugAlcUtilities mAlcutils;


        public CalNewOpenLoop(IContainer container)
            : base(container)
        {
        }

        public CalNewOpenLoop() : base() { }

        #region Setup, Cleanup, Validate...
        /// <summary>
        /// Setup this TestModule.
        /// </summary>
        protected override void UserSetup()
        {
            // The base setup runs first. Status starts at Pass, and only the mid-vernier unleveled
            // check in UserRun sets it to Fail.
            base.UserSetup();
            base.Status = PrimaryOutcome.Pass;
            // Every cal array and latch name below comes from mNames, so this call must come
            // first.
            mNames = SlugUtilities.GetNames(mDut);

            //collect the calArrays - make sure the keyword matches the calArray's "name" attribute!
            mRfChainIndexArray = mDut.GetCalArray(mNames.FrequencyIndexArrayName);
            // These arrays are indexed by frequency column, in parallel with mRfChainIndexArray.
            mAlcRefDacMIDVArray = mDut.GetCalArray(mNames.RefDacAtNomVernArrayName);
            mMidVPowerArray = mDut.GetCalArray(mNames.NomVernierPowerArrayName);
            mRefDacArray = mDut.GetTwoDimCalArray(mNames.RefDacArrayName);
            mModOffsetArray = mDut.GetCalArray(mNames.ModOffsetNomArrayName);
            mModOffsetArrayOpenLoop = mDut.GetCalArray(mNames.ModOffsetNomArrayOpenLoopName);
            
            // Total element count, used to derive the row count below.
            mRefDacArraysize = mDut.GetCalArraySize(mNames.RefDacArrayName);

            // Template list used to give each table row and each per-frequency list a private copy
            // of zeros.
            List<double> zeroes = new List<double>();

            mAlcutils = new SlugAlcUtilities(mDut);



            // One zero per frequency column.
            for (int i = 0; i < mRfChainIndexArray.Count; i++)
            {
                zeroes.Add(0);
            }//fill a list with zeroes to pre-size the newly initialized mAT3 arrays


            // Rows = total size / frequency count, by integer division; for example, 2000 / 50
            // gives 40 rows of 50 zeros. Each row is built from a fresh array, so writing one cell
            // never changes another row. An empty frequency array makes this division throw.
            for (int i = 0; i < mRefDacArraysize / mRfChainIndexArray.Count; i++)
            {
                mAT3Array.Add(new List<double>(zeroes.ToArray()));
            }//make an entry into the mAT3 array for each mRefDacIndex, and size it to be equal to the rf chain index array count

            // Same row count and width as mAT3Array.
            for (int i = 0; i < mRefDacArraysize / mRfChainIndexArray.Count; i++)
            {
                mAT12TopsArray.Add(new List<double>(zeroes.ToArray()));
            }//make an entry into the mAT12Tops array for each mRefDacIndex, and size it to be equal to the rf chain index array count


            // Same row count and width as mAT3Array.
            for (int i = 0; i < mRefDacArraysize / mRfChainIndexArray.Count; i++)
            {
                mAT3ArrayOpenLoop.Add(new List<double>(zeroes.ToArray()));
            }//make an entry into the mAT3 array for each mRefDacIndex, and size it to be equal to the rf chain index array count

            // Same row count and width as mAT3Array.
            for (int i = 0; i < mRefDacArraysize / mRfChainIndexArray.Count; i++)
            {
                mAT12TopsArrayOpenLoop.Add(new List<double>(zeroes.ToArray()));
            }//make an entry into the mAT12Tops array for each mRefDacIndex, and size it to be equal to the rf chain index array count



            // Element 0 of the base cal array overrides the field default and fixes the level each
            // row index maps to.
            mRefDacBase = Convert.ToInt32(mDut.ReadCal(mNames.RefDacBaseArrayName, 0), CultureInfo.InvariantCulture);
            // Columns that no branch of UserRun writes keep the value 0.
            mIQBoostArray = new List<double>(zeroes.ToArray());

            mAT1Current = new List<double>(zeroes.ToArray());
            mAT2Current = new List<double>(zeroes.ToArray());
            mTops1Current = new List<double>(zeroes.ToArray());
            mTops2Current = new List<double>(zeroes.ToArray());
            mAT3Current = new List<double>(zeroes.ToArray());

            // Both DACs are driven through DacSetting.ApplySetting in UserRun, with values taken
            // from the cal arrays.
            mRefDac = new DacSetting(mDut, mNames.AlcRefDacName, 2048, 0, 4095, 1);
            mModOffset = new DacSetting(mDut, mNames.AlcModOffsetDacName, 2048, 0, 4095, 1);


            // The ground channel is zeroed once, before any integrator or detector reading is
            // taken.
            mGroundAbus = new AbusMeas(mDut, "ABUS_ACOM", 0, 0, 0, 100);
            mDetAbus = new AbusMeas(mDut, mNames.AbusALCLogger, 0, 0, 0, 20);
            mALCIntAbus = new AbusMeas(mDut, mNames.AbusAlcIntegrator, 0, 1, 0, 20);
            mGroundAbus.zeroAbus();

            // AT3 is the adjusted setting and the integrator ABUS is the measured one. The start
            // point is AT3's current reading, so mAlcutils must already exist.
            mIntV_iteration = new MinimizeOffsetIteration("Int V", mAlcutils.AT3, mALCIntAbus, mAlcutils.AT3.ReadSetting(), 0, 0, .1, 15, 5);

            // The latch is unlocked, written and relocked so that the written value holds for the
            // run. UserCleanup unlocks it again.
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);
            mDut.WriteLatch(mNames.AlcSpeedupLatchName, 2); //Write to alcStopped
            mDut.LockLatch(mNames.AlcSpeedupLatchName);


            // Counts the places where the frequency changes, at or above the minimum frequency,
            // ignoring index 0. For example, [100,100,200,300,300] with a minimum of 150 gives 2.
            int sum = 0;
            for (int i = 0; i < mRfChainIndexArray.Count; i++)
            {
                // The i > 0 guard keeps i - 1 in range.
                if (i > 0 && mRfChainIndexArray[i] >= mDut.MinFrequency_MHz && mRfChainIndexArray[i] != mRfChainIndexArray[i-1])
                {
                    sum += 1;
                }
            }
            SetProgressBarTotalSteps(sum);

        }//end of UserSetup



        /// <summary>
        /// Cleanup
        /// </summary>
        protected override void UserCleanup()
        {
            // Needs mNames, which UserSetup sets. The three latches are released after the base
            // cleanup.
            base.UserCleanup();
            mDut.UnlockLatch(mNames.AlcSpeedupLatchName);
            mDut.UnlockLatch(mNames.AttenRouting);
            mDut.UnlockLatch(mNames.AttenLatchName);
        }//end of UserCleanup
        #endregion //Setup and Cleanup

        #region Private Methods
        /// <summary>
        /// Chooses where the default attenuator lists come from. If the device's firmware revision
        /// string sorts at or below a fixed revision string, five CSV files are read and the second
        /// comma-separated field of each line is appended. Otherwise the lists are replaced from
        /// cal arrays.
        /// </summary>
        void LoadALCAttens()
        {
            // string.Compare returning 0 or less means the revision is equal to the fixed string
            // or sorts before it, using culture-sensitive ordering.
            if (string.Compare(mDut.FWRev, "A.05.00_P0030") < 1)
            {
                FileStream inputfileStream = new FileStream("C:\\AT1Default.csv", FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(inputfileStream);
                string s;
                string[] split;


                // The body runs before the EndOfStream check, so each file must hold at least one
                // line. Every line must have a second field, or the indexing throws.
                do
                {
                    s = sr.ReadLine();
                    split = s.Split(new char[] { ',' });
                    // Values are parsed with the invariant culture, so a dot is always the decimal
                    // separator.
                    mAT1Default.Add(Convert.ToDouble(split[1], CultureInfo.InvariantCulture));
                } while (sr.EndOfStream == false);
                sr.Close();

                // The same reading pattern repeats for each file. Values are appended, so calling
                // this twice in the file branch doubles the lists.
                inputfileStream = new FileStream("C:\\AT2Default.csv", FileMode.Open, FileAccess.Read);
                sr = new StreamReader(inputfileStream);

                do
                {
                    s = sr.ReadLine();
                    split = s.Split(new char[] { ',' });
                    mAT2Default.Add(Convert.ToDouble(split[1], CultureInfo.InvariantCulture));
                } while (sr.EndOfStream == false);
                sr.Close();

                inputfileStream = new FileStream("C:\\AT3Default.csv", FileMode.Open, FileAccess.Read);
                sr = new StreamReader(inputfileStream);

                do
                {
                    s = sr.ReadLine();
                    split = s.Split(new char[] { ',' });
                    mAT3Default.Add(Convert.ToDouble(split[1], CultureInfo.InvariantCulture));
                } while (sr.EndOfStream == false);
                sr.Close();

                inputfileStream = new FileStream("C:\\Tops1Default.csv", FileMode.Open, FileAccess.Read);
                sr = new StreamReader(inputfileStream);

                do
                {
                    s = sr.ReadLine();
                    split = s.Split(new char[] { ',' });
                    mTops1Default.Add(Convert.ToDouble(split[1], CultureInfo.InvariantCulture));
                } while (sr.EndOfStream == false);
                sr.Close();

                inputfileStream = new FileStream("C:\\Tops2Default.csv", FileMode.Open, FileAccess.Read);
                sr = new StreamReader(inputfileStream);

                do
                {
                    s = sr.ReadLine();
                    split = s.Split(new char[] { ',' });
                    mTops2Default.Add(Convert.ToDouble(split[1], CultureInfo.InvariantCulture));
                } while (sr.EndOfStream == false);
                sr.Close();

            }
            else
            {
                // In this branch the lists are replaced outright rather than appended to.
                mAT1Default = mDut.GetCalArray(mNames.AT1DefaultArrayName);
                mAT2Default = mDut.GetCalArray(mNames.AT2DefaultArrayName);
                mAT3Default = mDut.GetCalArray(mNames.AT3DefaultArrayName);
                mTops1Default = mDut.GetCalArray(mNames.T1DefaultArrayName);
                mTops2Default = mDut.GetCalArray(mNames.T2DefaultArrayName);
            }
        }
        #endregion

        #region UserRun
        /// <summary>
        /// Invoked when it is time to run the test module.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Last frequency actually tested. An adjacent duplicate entry compares equal to it and
            // goes to the copy branch.
            double freq_MHz = 0;
            double residual_dB, odBLevel, currdBLevel;
            // The value 999 is a start marker. The gain re-estimate only runs after the first try
            // of a row, so these markers are never used in the slope.
            double lastLevelIntV = 999;
            double measVInt = 999;
            double prevMeasVInt = 999;
            // The allowed residual is 0.15 dB for tries 1 to 5, then 0.3 dB plus 0.02 dB per try
            // beyond 6. For example, try 6 allows 0.3 dB and try 10 allows 0.38 dB.
            double dBradius, routLimit = .15, IFLimit = .3;
            double currOpenLoopHatch_dB = 999;
            int rsp;
            bool doPerformance = false;
            string perfMeasString = "";

            // Sets a known frequency, amplitude and RF-on state before the sweep.
            mDut.Frequency_MHz = 2000;
            mDut.Amplitude_dBm = 5;
            mDut.RFState = true;
            int midVNode;

            // Default attenuator lists are loaded once, before any column is processed.
            LoadALCAttens();


            // Advances mFreqIndex to the first column at or above the device's minimum frequency.
            // If no such column exists, the index runs past the end and the list throws.
            for (mFreqIndex = 0; mRfChainIndexArray[mFreqIndex] < mDut.MinFrequency_MHz; mFreqIndex++)
            {

            }


            for (; mFreqIndex < mRfChainIndexArray.Count; mFreqIndex++)
            {

                // A column is calibrated only if it differs from the last tested frequency, lies
                // at or below the maximum frequency and passes IsTestFreq. Any other column copies
                // its neighbour.
                if (mRfChainIndexArray[mFreqIndex] != freq_MHz && mRfChainIndexArray[mFreqIndex] <= mDut.MaxFrequency_MHz && IsTestFreq(mFreqIndex, mRfChainIndexArray))
                {

                    // The stop flags are cleared per column, so the first upward row of every
                    // column is always searched.
                    mUnleveled = false;
                    mAttensMaxed = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Frequency_MHz: " + mRfChainIndexArray[mFreqIndex].ToString());

                    // A table value of exactly 375 is set on the device as 375.001. mHetband uses
                    // the table value, so a 375 column counts as not below 375.
                    mDut.Frequency_MHz = mRfChainIndexArray[mFreqIndex] == 375 ? 375.001 : mRfChainIndexArray[mFreqIndex];
                    mDut.Amplitude_dBm = mMidVPowerArray[mFreqIndex];

                    // Selects which attenuation sum is used for every target in this column: the
                    // first three attenuators when this is true, otherwise the total.
                    mHetband = (mRfChainIndexArray[mFreqIndex] < 375);

                    mDut.AttenStep = -1; //kill the attens - we need to ensure that step size is set to 0 otherwise it prevents us from locking the ALC
                    SlugUtilities.AlcOpen(true, mDut);                  //open ALC and stop null loop interruptions

                    mAlcutils.SetTCDac(mDut, mFreqIndex, -1); //just another way to say mDut.TCDacActive = -1
                    // The open-loop offset is in force while the open-loop search runs.
                    mModOffset.ApplySetting(mModOffsetArrayOpenLoop[mFreqIndex]);


                    // Row whose level equals the mid-vernier power. For example, power 5 and base
                    // -29 give row 34, and 34 + -29 = 5. Convert.ToInt32 rounds a fractional
                    // result to the nearest integer.
                    midVNode = Convert.ToInt32(mMidVPowerArray[mFreqIndex] - mRefDacBase);
                    mRefDac.ApplySetting(mAlcRefDacMIDVArray[mFreqIndex]);


                    // The default attenuator state for this column is the starting point that
                    // DriveIntVto0 then trims through AT3.
                    mMidVAttenState = mAlcutils.DefaultALCAttens(mFreqIndex, false);
                    mMidVTotalAttendB = mHetband ? mMidVAttenState.first3AttensdB() : mMidVAttenState.TotalAttendB();

                    // Returns the remaining integrator offset, in dB, after nulling. It is only
                    // logged.
                    measVInt = DriveIntVto0(20);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Power\tRefDac\tAT1\tAT2\tAT3\tTops1\tTops2\tresidual"));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", mMidVPowerArray[mFreqIndex], mRefDac.ReadSetting(), mAlcutils.AT1.SettingValue, mAlcutils.AT2.SettingValue, mAlcutils.AT3.SettingValue, mAlcutils.T1.SettingValue, mAlcutils.T2.SettingValue, measVInt));

                    // Unleveled at mid vernier marks the module Fail, but the sweep still runs.
                    if (mDut.unleveled)
                    {
                        LoggingUtils.logErrorMessage("OpenLoopCal.Run", "Dut is unleveled at Mid Vernier!");
                        base.Status = PrimaryOutcome.Fail;
                    }
                    else
                    {
                        mUnleveled = false;
                    }
                    //driveIntVto0 - complete

                    AttenState prevState = new AttenState(mAlcutils.AT1, mAlcutils.AT2, mAlcutils.AT3, mAlcutils.T1, mAlcutils.T2);

                    // A second, independent snapshot of the current attenuators, used as the
                    // working state of the search. The other snapshot becomes the closed-loop
                    // state.
                    AttenState initOLcalState = new AttenState(mAlcutils.AT1, mAlcutils.AT2, mAlcutils.AT3, mAlcutils.T1, mAlcutils.T2);

                    // A recommended floor of 6 dB expressed in AT3 counts. For example, 0.5 dB per
                    // count gives 12.
                    initOLcalState.AT3.minRecomendedSetting = 6/initOLcalState.AT3.dBperBit;  // +6dBm min attenuation

                    initOLcalState.AT3.maxRecomendedSetting = initOLcalState.AT3.maxSetting;

                    // Both states get a minimum of 1 dB worth of AT3 counts.
                    prevState.AT3.minRecomendedSetting = 1 / prevState.AT3.dBperBit;

                    prevState.AT3.minSetting = 1 / prevState.AT3.dBperBit;// Starting value for AT3 in open loop cal

                    initOLcalState.AT3.minSetting = 1 / prevState.AT3.dBperBit;




                    #region big loop starting at top

                    //Open Loop cal section
                    int loopcount = 0;

                    // The upward sweep includes the mid-vernier row itself. The downward sweep
                    // starts one row below it.
                    mAmpIndex = midVNode;

                    // Runs to the last row of the tables.
                    for (; mAmpIndex < mAT3Array.Count; mAmpIndex++)
                    {


                        DateTime stampTime = DateTime.Now;


                        // Level of this row, the same mapping used in the log lines.
                        currdBLevel = (mAmpIndex + mRefDacBase);


                        // Once a row ends unleveled or with attenuators maxed, every later row
                        // copies the row below it through the else branch.
                        if ( mUnleveled == false && mAttensMaxed == false)
                        {
                            if (loopcount == 0)
                            {
                                // First row: the attenuation found at mid vernier, plus the amount
                                // by which the mid-vernier power exceeds this row's level. With no
                                // rounding difference this adds 0.
                                odBLevel = (mHetband ?  initOLcalState.first3AttensdB() : initOLcalState.TotalAttendB()) + (mMidVPowerArray[mFreqIndex] - currdBLevel);
                            }
                            else
                            {
                                // Each later row is 1 dB higher in level, so the start target is 1
                                // dB less attenuation than the previous row used. The open-loop
                                // offset is re-applied because the closed-loop step replaced it.
                                odBLevel = (mHetband ? initOLcalState.first3AttensdB() : initOLcalState.TotalAttendB()) - 1;

                                mModOffset.ApplySetting(mModOffsetArrayOpenLoop[mFreqIndex]);
                            }


                            // Snaps the target to whole AT3 counts by rounding to the nearest
                            // count. For example, 20.3 dB at 0.5 dB per count becomes 41 counts,
                            // which is 20.5 dB.
                            odBLevel = Convert.ToInt32(odBLevel / initOLcalState.AT3.dBperBit) * initOLcalState.AT3.dBperBit;
                            // RefDac value for this row and column.
                            mRefDac.ApplySetting(mRefDacArray[mAmpIndex][mFreqIndex]);
                            rsp = 0;




                            perfMeasString = "";


                            // Up to 20 tries: pick a state for the target, apply it, measure the
                            // integrator, then move the target by the residual.
                            do
                            {
                                rsp++;

                                dBradius = rsp < 6 ? routLimit : IFLimit + (rsp - 6) * .02;

                                // FindBestState can set mAttensMaxed through the ref argument, and
                                // that ends the search.
                                initOLcalState = mAlcutils.FindBestState(odBLevel, initOLcalState, mFreqIndex, ref mAttensMaxed);
                                mAlcutils.ApplyAttenState(initOLcalState);

                                // Settling time grows with the try count: 30 ms, plus 50 ms after
                                // try 8, plus 100 ms more after try 14.
                                MiscUtils.sleep(30);

                                if (rsp > 8)
                                    MiscUtils.sleep(50);

                                if (rsp > 14)
                                    MiscUtils.sleep(100);

                                measVInt = MiscUtils.pround(mALCIntAbus.MakeMeas(), -4);
                                // The integrator voltage becomes a dB residual through the current
                                // gain estimate.
                                residual_dB = MiscUtils.pround(measVInt * mIntNodeGain_dbPerVolt, -4);

                                mUnleveled = mDut.unleveled;

                                string measString = string.Format("Open: {0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}", mRefDacBase + mAmpIndex, mRefDac.ReadSetting(), mAlcutils.AT1.SettingValue, mAlcutils.AT2.SettingValue, mAlcutils.AT3.SettingValue, mAlcutils.T1.SettingValue, mAlcutils.T2.SettingValue, measVInt, residual_dB);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, measString);
                                perfMeasString = perfMeasString + measString + "\n";

                                // The search stops when the residual is inside the radius, or when
                                // the device reports unleveled or maxed attenuators.
                                if (Math.Abs(residual_dB) < dBradius || mAttensMaxed || mUnleveled)
                                {
                                    break;
                                }

                                // Secant estimate of the gain: change in target dB divided by
                                // change in volts. For example, 0.5 dB over 0.1 V gives 5, which
                                // is also the upper clip.
                                if (rsp > 1 && odBLevel != lastLevelIntV)
                                    mIntNodeGain_dbPerVolt = MiscUtils.clip((odBLevel - lastLevelIntV) / (measVInt - prevMeasVInt), .75, 5);

                                lastLevelIntV = odBLevel;
                                prevMeasVInt = measVInt;
                                // Moves the target by the residual rounded to whole AT3 counts.
                                // For example, 0.8 dB at 0.5 dB per count becomes 2 counts, so 1
                                // dB is subtracted.
                                odBLevel -= Convert.ToInt32(residual_dB / prevState.AT3.dBperBit) * prevState.AT3.dBperBit;

                                // A residual below half a count leaves the target unchanged, so
                                // further tries would repeat the same state.
                                if (odBLevel == lastLevelIntV)
                                    break;

                            } while (rsp < 20 );

                            // Running out of tries is fatal only when the row is neither unleveled
                            // nor maxed and the residual is over 0.7 dB. The full try log is
                            // written before the throw, and nothing has been written to the device
                            // yet.
                            if ( rsp >= 20 && !mUnleveled && !mAttensMaxed &&  (Math.Abs(residual_dB) > .7))
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, perfMeasString);
                                throw new Exception("Error in Open Loop cal:  Could not find totAttenOL after 20 tries");
                            }

                            // The attenuation of the mid-vernier row is the starting point for the
                            // first row of the downward sweep.
                            if (loopcount == 0)
                                currOpenLoopHatch_dB = mHetband ? initOLcalState.first3AttensdB() : initOLcalState.TotalAttendB();
                            // Open-loop cells are written for the cell selected by mAmpIndex and
                            // mFreqIndex.
                            storeToOpenLoopCal(residual_dB);

                            //++Closed Loop Cal Section ++
                            //need to copy now:

                            mModOffset.ApplySetting(mModOffsetArray[mFreqIndex]);


                            // Closed-loop state: the open-loop result with AT3 lowered by 5 dB
                            // worth of counts and floored at 0. For example, 30 counts at 0.5 dB
                            // per count becomes 20.
                            prevState.CopySettings(initOLcalState);
                            prevState.AT3.setting = Math.Max(0, initOLcalState.AT3.setting - 5 / initOLcalState.AT3.dBperBit);
                            mAlcutils.ApplyAttenState(prevState); // -5dB on AT3

                            // A short settle follows, then a single reading. No search is done for
                            // the closed-loop point.
                            MiscUtils.sleep(5);

                            measVInt = MiscUtils.pround(mALCIntAbus.MakeMeas(), -4);
                            residual_dB = measVInt * mIntNodeGain_dbPerVolt;

                            storeToClosedLoopCal(residual_dB);

                            if (doPerformance)
                            {
                                TimeSpan store2 = DateTime.Now - stampTime;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("RefDac timestamp: {0} mS", store2.TotalMilliseconds));
                            }

                            // The boost is this row's level. When the attenuators are maxed it is
                            // lowered by the attenuation still missing, the target minus what was
                            // reached. For example, 10 + (3 - 5) gives 8.
                            if (mAttensMaxed)
                                mIQBoostArray[mFreqIndex] = (mRefDacBase + mAmpIndex) + (odBLevel - (mHetband ? initOLcalState.first3AttensdB() : initOLcalState.TotalAttendB()));
                            else
                                mIQBoostArray[mFreqIndex] = (mRefDacBase + mAmpIndex);

                            // The boost is floored at 10. It is rewritten for each searched upward
                            // row, so the last such row sets the column's value.
                            mIQBoostArray[mFreqIndex] = Math.Max(mIQBoostArray[mFreqIndex], 10);

                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", mRefDacBase + mAmpIndex, mRefDac.ReadSetting(), mAlcutils.AT1.SettingValue, mAlcutils.AT2.SettingValue, mAlcutils.AT3.SettingValue, mAlcutils.T1.SettingValue, mAlcutils.T2.SettingValue, residual_dB));

                            if (doPerformance)
                            {
                                TimeSpan store3 = DateTime.Now - stampTime;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("End of Amp timestamp: {0} mS", store3.TotalMilliseconds));
                            }




                        }
                        else
                        {
                            // Copies from the row below. Row midVNode is always searched, so
                            // mAmpIndex - 1 is never below it here.
                            mAT12TopsArrayOpenLoop[mAmpIndex][mFreqIndex] = mAT12TopsArrayOpenLoop[mAmpIndex - 1][mFreqIndex];
                            mAT3ArrayOpenLoop[mAmpIndex][mFreqIndex] = mAT3ArrayOpenLoop[mAmpIndex - 1][mFreqIndex];

                            mAT12TopsArray[mAmpIndex][mFreqIndex] = mAT12TopsArray[mAmpIndex - 1][mFreqIndex];
                            mAT3Array[mAmpIndex][mFreqIndex] = mAT3Array[mAmpIndex - 1][mFreqIndex];
                        }
                        loopcount += 1;
                    }//end of going up in power

                    // Resets the counters and flags so that the downward sweep starts a fresh
                    // search at midVNode - 1.
                    loopcount = 0;


                    mAttensMaxed = false;
                    mUnleveled = false;
                    mAmpIndex = midVNode - 1;




                    // Walks down to row 0. If the mid-vernier row is 0, this loop does nothing.
                    for (; mAmpIndex >= 0; mAmpIndex--)
                    {


                        DateTime stampTime = DateTime.Now;

                        // Only mUnleveled selects the copy branch here. mAttensMaxed instead ends
                        // the try loop early.
                        if (mUnleveled == false)
                        {
                            if (loopcount == 0)
                            {
                                // One row lower in level means 1 dB more attenuation than the
                                // mid-vernier row used.
                                odBLevel = currOpenLoopHatch_dB + 1;
                            }
                            else
                            {
                                // Each later row adds 1 dB to the attenuation found for the
                                // previous row.
                                odBLevel = (mHetband ? initOLcalState.first3AttensdB() : initOLcalState.TotalAttendB()) + 1;

                            }

                            odBLevel = Convert.ToInt32(odBLevel / initOLcalState.AT3.dBperBit) * initOLcalState.AT3.dBperBit;



                            mModOffset.ApplySetting(mModOffsetArrayOpenLoop[mFreqIndex]);

                            mRefDac.ApplySetting(mRefDacArray[mAmpIndex][mFreqIndex]);
                            rsp = 0;

                            perfMeasString = "";

                            do
                            {
                                rsp++;

                                dBradius = rsp < 6 ? routLimit : IFLimit + (rsp - 6) * .02;

                                initOLcalState= mAlcutils.FindBestState(odBLevel, initOLcalState, mFreqIndex, ref mAttensMaxed);

                                mAlcutils.ApplyAttenState(initOLcalState);


                                // The first settle is shorter here than in the upward sweep, at 10
                                // ms against 30 ms. The added waits after tries 8 and 14 are the
                                // same.
                                MiscUtils.sleep(10);

                                if (rsp > 8)
                                    MiscUtils.sleep(50);

                                if (rsp > 14)
                                    MiscUtils.sleep(100);



                                measVInt = MiscUtils.pround(mALCIntAbus.MakeMeas(), -4);
                                residual_dB = MiscUtils.pround(measVInt * mIntNodeGain_dbPerVolt, -4);


                                mUnleveled = mDut.unleveled;

                                string measString = string.Format("Open: {0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}", mRefDacBase + mAmpIndex, mRefDac.ReadSetting(), mAlcutils.AT1.SettingValue, mAlcutils.AT2.SettingValue, mAlcutils.AT3.SettingValue, mAlcutils.T1.SettingValue, mAlcutils.T2.SettingValue, measVInt, residual_dB);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, measString);
                                perfMeasString = perfMeasString + measString + "\n";
                                // Maxed attenuators do not break here. The while condition ends
                                // the loop after the target update instead.
                                if (Math.Abs(residual_dB) < dBradius || mUnleveled)
                                {
                                    break;
                                }

                                if (rsp > 1 && odBLevel != lastLevelIntV)
                                    mIntNodeGain_dbPerVolt = MiscUtils.clip((odBLevel - lastLevelIntV) / (measVInt - prevMeasVInt), .75, 5);





                                lastLevelIntV = odBLevel;
                                prevMeasVInt = measVInt;
                                odBLevel -= Convert.ToInt32(residual_dB / prevState.AT3.dBperBit) * prevState.AT3.dBperBit;


                                if (odBLevel == lastLevelIntV)
                                    break;

                            } while (rsp < 20 && (mAttensMaxed == false));

                            // Rows 0 to 4 never throw on a failed search, and their last result is
                            // stored as it stands.
                            if (rsp >= 20 && !mUnleveled && (mAmpIndex > 4) && (Math.Abs(residual_dB) > .7))
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, perfMeasString);
                                throw new Exception("Error in Open Loop cal:  Could not find totAttenOL after 20 tries");
                            }

                            if (loopcount == 0)
                                currOpenLoopHatch_dB = initOLcalState.TotalAttendB();

                            // Stores the open-loop result for this lower row.
                            storeToOpenLoopCal(residual_dB);

                            //++Closed Loop Cal Section ++
                            //need to copy now:

                            mModOffset.ApplySetting(mModOffsetArray[mFreqIndex]);


                            // The same 5 dB step down on AT3 as in the upward sweep, here without
                            // the floor at zero.
                            prevState.CopySettings(initOLcalState);
                            prevState.AT3.setting = initOLcalState.AT3.setting - 5 / initOLcalState.AT3.dBperBit;
                            mAlcutils.ApplyAttenState(prevState); // -5dB on AT3

                            MiscUtils.sleep(5);

                            measVInt = MiscUtils.pround(mALCIntAbus.MakeMeas(), -4);
                            residual_dB = measVInt * mIntNodeGain_dbPerVolt;


                            // The downward sweep never changes mIQBoostArray.
                            storeToClosedLoopCal(residual_dB);

                            if (doPerformance)
                            {
                                TimeSpan store2 = DateTime.Now - stampTime;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("RefDac timestamp: {0} mS", store2.TotalMilliseconds));
                            }

                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", mRefDacBase + mAmpIndex, mRefDac.ReadSetting(), mAlcutils.AT1.SettingValue, mAlcutils.AT2.SettingValue, mAlcutils.AT3.SettingValue, mAlcutils.T1.SettingValue, mAlcutils.T2.SettingValue, residual_dB));

                            if (doPerformance)
                            {
                                TimeSpan store3 = DateTime.Now - stampTime;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("End of Amp timestamp: {0} mS", store3.TotalMilliseconds));
                            }
                        }
                        else
                        {
                            // Copies from the row above, which the previous iteration filled.
                            mAT12TopsArrayOpenLoop[mAmpIndex][mFreqIndex] = mAT12TopsArrayOpenLoop[mAmpIndex + 1][mFreqIndex];
                            mAT3ArrayOpenLoop[mAmpIndex][mFreqIndex] = mAT3ArrayOpenLoop[mAmpIndex + 1][mFreqIndex];

                            mAT12TopsArray[mAmpIndex][mFreqIndex] = mAT12TopsArray[mAmpIndex + 1][mFreqIndex];
                            mAT3Array[mAmpIndex][mFreqIndex] = mAT3Array[mAmpIndex + 1][mFreqIndex];

                        }
                        loopcount += 1;
                    }//end of going down in power
                    #endregion //big loop starting at top
                    

                    // Remembers the frequency so that an adjacent duplicate entry copies this
                    // column instead of being calibrated again.
                    freq_MHz = mRfChainIndexArray[mFreqIndex];

                    // Checked once per calibrated column, between columns.
                    PauseService.Check(this);

                    // One progress step for each calibrated column.
                    IncrementProgress();
                }
                else
                {
                    // A frequency that is skipped inherits every row and the boost of the column
                    // to its left. Column 0 keeps its zeros.
                    if (mFreqIndex > 0)
                        mIQBoostArray[mFreqIndex] = mIQBoostArray[mFreqIndex - 1];
                    // The row count comes from mRefDacArray, which must match the row count of the
                    // result tables.
                    for (mAmpIndex = 0; mAmpIndex < mRefDacArray.Count; mAmpIndex++)
                    {
                        if (mFreqIndex > 0)
                        {
                            mAT12TopsArrayOpenLoop[mAmpIndex][mFreqIndex] = mAT12TopsArrayOpenLoop[mAmpIndex][mFreqIndex - 1];
                            mAT3ArrayOpenLoop[mAmpIndex][mFreqIndex] = mAT3ArrayOpenLoop[mAmpIndex][mFreqIndex - 1];

                            mAT12TopsArray[mAmpIndex][mFreqIndex] = mAT12TopsArray[mAmpIndex][mFreqIndex - 1];
                            mAT3Array[mAmpIndex][mFreqIndex] = mAT3Array[mAmpIndex][mFreqIndex - 1];

                        }
                    }
                }

            }




            // All five tables are written together, after the last column. A throw inside the
            // sweep leaves the device cal unwritten.
            mDut.WriteCalArray(mNames.AlcBoostArrayName, mIQBoostArray);
            mDut.WriteCalArray(mNames.AT12AttenName, mAT12TopsArray);
            mDut.WriteCalArray(mNames.AT3AttenName, mAT3Array);

            mDut.WriteCalArray(mNames.AT12AttenOpenLoopName, mAT12TopsArrayOpenLoop);
            mDut.WriteCalArray(mNames.AT3AttenOpenLoopName, mAT3ArrayOpenLoop);

            // Pass, unless some column was unleveled at mid vernier.
            return Status;
        }//end of UserRun
        #endregion //UserRun

        #region ALCAttens/DriveIntV

        /// <summary>
        /// Packs the inverted AT1, AT2, T1 and T2 values into one word with MergeALCAttens and
        /// stores it, along with the inverted AT3 value, at [mAmpIndex][mFreqIndex] of the
        /// open-loop tables. The values read are whatever mAlcutils currently holds.
        /// </summary>
        private void storeToOpenLoopCal(double residual_db)
        {

            //need to do this since the det attens are inverted (i.e. 0777 is min, 0000 is max, but the linearized state matrix
            //is based off of the fact that increased settings = greater attenuation.
            //invert them the same way they invert them in the driver.

            int loopTops = MergeALCAttens(Convert.ToInt32(mAlcutils.AT1.InvSettingValue), Convert.ToInt32(mAlcutils.AT2.InvSettingValue), Convert.ToInt32(mAlcutils.T1.InvSettingValue), Convert.ToInt32(mAlcutils.T2.InvSettingValue));
            

            // The row and column come only from the cursor fields.
            mAT12TopsArrayOpenLoop[mAmpIndex][mFreqIndex] = loopTops;
            mAT3ArrayOpenLoop[mAmpIndex][mFreqIndex] = mAlcutils.AT3.InvSettingValue;
        }

        /// <summary>
        /// The same packing as storeToOpenLoopCal, read from the closed-loop state just applied and
        /// written to the closed-loop tables at the cursor cell.
        /// </summary>
        private void storeToClosedLoopCal(double residual_db)
        {
            //need to do this since the det attens are inverted (i.e. 0777 is min, 0000 is max, but the linearized state matrix
            //is based off of the fact that increased settings = greater attenuation.
            //invert them the same way they invert them in the driver.


            int loopTops = MergeALCAttens(Convert.ToInt32(mAlcutils.AT1.InvSettingValue), Convert.ToInt32(mAlcutils.AT2.InvSettingValue), Convert.ToInt32(mAlcutils.T1.InvSettingValue), Convert.ToInt32(mAlcutils.T2.InvSettingValue));


            mAT12TopsArray[mAmpIndex][mFreqIndex] = loopTops;
            mAT3Array[mAmpIndex][mFreqIndex] = mAlcutils.AT3.InvSettingValue;
        }

        /// <summary>
        /// Sets the iteration's measurement delay and takes a first reading. minimizeOffset then
        /// adjusts AT3, and the last measured voltage is returned as dB through the current gain
        /// estimate.
        /// </summary>
        double DriveIntVto0(int settlingTime_mS)
        {
            MiscUtils.sleep(1);
            mIntV_iteration.MeasDelay_ms = settlingTime_mS;
            mIntV_iteration.MakeMeas();
            int initStep;
            int totTrys;
            IterationRoutines.minimizeOffset(mIntV_iteration, out initStep, out totTrys);

            // Any result with more than one try is logged.
            if (totTrys > 1)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "DriveIntVto0 failed after 5 times");
            return mIntV_iteration.MeasValue * mIntNodeGain_dbPerVolt;
        }

        /// <summary>
        /// Reverses MergeALCAttens. The value is left-padded to 10 binary digits and sliced 3, 3,
        /// 2, 2 from the left into AT1, AT2, tops1 and tops2. For example, 694, which is
        /// 1010110110, gives 5, 3, 1 and 2.
        /// </summary>
        void ParseALCAttens(int calValue, out int AT1, out int AT2, out int tops1, out int tops2)
        {
            string calValueInBinaryBefore = Convert.ToString(calValue, 2);

            string calValueInBinaryAfter = calValueInBinaryBefore;
            while (calValueInBinaryAfter.Length < 10)
            {
                calValueInBinaryAfter = "0" + calValueInBinaryAfter;
            }

            // A value of 1024 or more has more than 10 digits and throws here. A negative value
            // prints as 32 digits and also throws.
            if (calValueInBinaryAfter.Length != 10)
            {
                throw new Exception("int too big in SlugALCUtilities.ParseALCAttens");
            }


            tops2 = Convert.ToInt16(calValueInBinaryAfter.Substring(8, 2), 2);
            tops1 = Convert.ToInt16(calValueInBinaryAfter.Substring(6, 2), 2);
            AT2 = Convert.ToInt16(calValueInBinaryAfter.Substring(3, 3), 2);
            AT1 = Convert.ToInt16(calValueInBinaryAfter.Substring(0, 3), 2);
        }

        /// <summary>
        /// Builds AT1 as 3 bits, AT2 as 3 bits, tops1 as 2 bits and tops2 as 2 bits, most
        /// significant first. For example, 5, 3, 1 and 2 give 1010110110, which is 694.
        /// </summary>
        int MergeALCAttens(int AT1, int AT2, int tops1, int tops2)
        {
            // AT1 is not padded because it leads. Leading zeros do not change the value, so for
            // example 0 gives the prefix 0.
            string AT1InBinaryBefore = Convert.ToString(AT1, 2);
            if (AT1InBinaryBefore.Length > 3)
            {
                throw new Exception("int AT1 is too big in MergeALCAttens");
            }


            string AT2InBinaryBefore = Convert.ToString(AT2, 2);
            string AT2InBinaryAfter = AT2InBinaryBefore;
            while (AT2InBinaryAfter.Length < 3)
            {
                AT2InBinaryAfter = "0" + AT2InBinaryAfter;
            }

            // Padding only lengthens the string, so a length other than 3 means the value needs
            // more than 3 bits.
            if (AT2InBinaryAfter.Length != 3)
                throw new Exception("int AT2 is too big in MergeALCAttens");

            string tops1InBinaryBefore = Convert.ToString(tops1, 2);
            string tops1InBinaryAfter = tops1InBinaryBefore;
            while (tops1InBinaryAfter.Length < 2)
            {
                tops1InBinaryAfter = "0" + tops1InBinaryAfter;
            }

            if (tops1InBinaryAfter.Length != 2)
                throw new Exception("int tops1 is too big in MergeALCAttens");

            string tops2InBinaryBefore = Convert.ToString(tops2, 2);
            string tops2InBinaryAfter = tops2InBinaryBefore;
            while (tops2InBinaryAfter.Length < 2)
            {
                tops2InBinaryAfter = "0" + tops2InBinaryAfter;
            }

            if (tops2InBinaryAfter.Length != 2)
                throw new Exception("int tops2 is too big in MergeALCAttens");

            string calValueInBinary = AT1InBinaryBefore + AT2InBinaryAfter + tops1InBinaryAfter + tops2InBinaryAfter;

            // At most 10 binary digits, so the result fits in Int16 and is always 1023 or less.
            return Convert.ToInt16(calValueInBinary, 2);
        }
        #endregion //ALCAttens/DriveIntV

 
    }
}
