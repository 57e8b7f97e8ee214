using System;
using System.IO;
using System.Linq;
using Agilent.CalTest.Modules.CRFSourceCalibration;
using Simulation;
using TestHost;
using Xunit;

// Operations share the working folder, the console and the log setting, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the host stand-in on a fresh bench built from stubs/data/unit, in the tests' working folder,
/// emptied at each start.
/// </summary>
static class TestBench
{
    public static string UnitData
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "data", "unit"); }
    }

    public static Executive Start()
    {
        string folder = Path.Combine(Path.GetTempPath(), "crfs-test");
        Directory.SetCurrentDirectory(Path.GetTempPath());
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        Directory.SetCurrentDirectory(folder);
        return new Executive(new CRFSourceCalibrationModule(), UnitData);
    }

    /// <summary>
    /// Keeps only the given columns (in ascending order) of every array laid out over the frequency
    /// index, 1-D and 2-D.
    /// </summary>
    public static void KeepColumns(Unit unit, params int[] columns)
    {
        int count = unit.CalArray("FrequencyIndexArrayName").Count;
        foreach (string name in unit.CalArrays.Keys.ToList())
        {
            if (unit.CalArrays[name].Count % count == 0)
                unit.CalArrays[name] = unit.CalArrays[name].Where((value, i) => columns.Contains(i % count)).ToList();
        }
    }
}
