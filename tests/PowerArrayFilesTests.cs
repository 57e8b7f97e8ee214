/*
 * Tests the two file operations. Extract (116) writes each unit array to a CSV file and fails when
 * a write throws. Download (115) reads the default CSV files back into the unit, stores them, and
 * stops with FileNotFoundException at the first missing file. CopyDefaults places the default
 * files, and Values reads a file back as the flat list of numbers the unit holds.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Simulation;
using Xunit;

/// <summary>
/// Operations 115 PowerArrayDownload and 116 ExtractPowerCalArrays: the unit's arrays to and from C:\NAME.csv.
/// </summary>
public class PowerArrayFilesTests
{
    /// <summary>
    /// The arrays that 115 downloads.
    /// </summary>
    static readonly string[] mDefaults =
    {
        "FrequencyIndexArrayName", "IQFrequencyIndexArrayName", "RefDacArrayName", "RefDacBaseArrayName",
        "AT3AttenName", "AT3AttenOpenLoopName", "AT12AttenOpenLoopName", "AT12AttenName",
        "RefDacAtNomVernArrayName", "NomVernierPowerArrayName", "LogOffsetDacArrayName", "ModBiasDacArrayName",
        "ModBiasDacArrayOpenLoopName", "ModOffsetNomArrayName", "ModOffsetNomArrayOpenLoopName",
        "IQPrelevelRefArrayName", "BulkRDacArrayName", "DetectorOffsetDacArrayName", "AttenFlatnessArrayName",
        "AttenSelectionArrayName", "AttenBaseArrayName", "AT3DefaultArrayName", "AT1DefaultArrayName",
        "AT2DefaultArrayName", "T2DefaultArrayName", "T1DefaultArrayName", "AlcBoostArrayName", "TCArrayName",
        "VCOIndexArrayName"
    };

    [Fact]
    public void ExtractWritesEachArrayToItsFile()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;

            Assert.Equal(PrimaryOutcome.Pass, executive.Run(116, null));

            // TestBench.Start empties the working folder, so every CSV file here comes from this
            // run.
            string[] files = Directory.GetFiles(".", "*.csv");
            Assert.Equal(34, files.Length);
            foreach (string file in files)
            {
                // The split keeps what follows the last backslash, so a file name carrying the C:\
                // prefix reduces to the bare array name.
                string name = Path.GetFileNameWithoutExtension(file).Split('\\').Last();
                // The two frequency index arrays are written with each value scaled by 1000, so a
                // stored 2000 reads back as 2000000.
                double factor = name == "FrequencyIndexArrayName" || name == "IQFrequencyIndexArrayName" ? 1000 : 1;
                Assert.Equal(unit.CalArray(name).Select(value => value * factor), Values(file));
            }
        }
    }

    [Fact]
    public void ExtractFailsWhenAFileCannotBeWritten()
    {
        using (var executive = TestBench.Start())
        {
            // A folder in the place of the last array's file makes its write throw.
            Directory.CreateDirectory(@"C:\TCArrayName.csv");

            Assert.Equal(PrimaryOutcome.Fail, executive.Run(116, null));
        }
    }

    [Fact]
    public void DownloadLoadsEachDefaultFileIntoTheUnitAndStoresIt()
    {
        using (var executive = TestBench.Start())
        {
            Unit unit = executive.Bench.Unit;
            // The working arrays are emptied and then stored, so matching values afterwards can
            // only have come from the files.
            CopyDefaults(null);
            foreach (string name in mDefaults)
                unit.WriteCalArray(name, new double[0]);
            unit.StoreCal();

            // Download reports Success, not Pass.
            Assert.Equal(PrimaryOutcome.Success, executive.Run(115, null));

            foreach (string name in mDefaults)
            {
                Assert.Equal(Values(@"C:\" + name + ".csv"), unit.CalArray(name));
                // The stored copy has to match as well, which shows the download also stores what
                // it loaded.
                Assert.Equal(unit.CalArray(name), unit.StoredCalArrays[name]);
            }
        }
    }

    [Fact]
    public void DownloadStopsAtAMissingFileAndNamesIt()
    {
        using (var executive = TestBench.Start())
        {
            // Every default file is copied except the one for AttenBaseArrayName, so the download
            // runs until it reaches that array.
            CopyDefaults("AttenBaseArrayName");

            FileNotFoundException error = Assert.Throws<FileNotFoundException>(() => executive.Run(115, null));
            Assert.Contains(@"C:\AttenBaseArrayName.csv", error.Message);
        }
    }

    /// <summary>
    /// Copies the unit data's default arrays into the working folder under their C:\ names, all but one.
    /// </summary>
    static void CopyDefaults(string except)
    {
        // Leaving except null copies every file, since no array name is null.
        foreach (string name in mDefaults.Where(name => name != except))
            File.Copy(Path.Combine(TestBench.UnitData, name + ".csv"), @"C:\" + name + ".csv");
    }

    /// <summary>
    /// Blank lines are skipped, and each line's first field is dropped as its label. The invariant
    /// culture makes the decimal point parse as '.' whatever the machine's locale.
    /// </summary>
    static List<double> Values(string file)
    {
        return File.ReadAllLines(file).Where(line => line != "")
            .SelectMany(line => line.Split(',').Skip(1))
            .Select(field => double.Parse(field, CultureInfo.InvariantCulture)).ToList();
    }
}
