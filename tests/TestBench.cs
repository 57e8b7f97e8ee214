using System;
using System.IO;
using Agilent.CalTest.Modules.CRFSourceCalibration;
using TestHost;
using Xunit;

// Operations share the working folder, the console and the log setting, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the host stand-in on a fresh bench built from stubs/data/unit, in a working folder of its own.
/// </summary>
static class TestBench
{
    public static string UnitData
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "data", "unit"); }
    }

    public static Executive Start()
    {
        string folder = Path.Combine(Path.GetTempPath(), "crfs-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Directory.SetCurrentDirectory(folder);
        return new Executive(new CRFSourceCalibrationModule(), UnitData);
    }
}
