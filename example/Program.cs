/*
 * Parses leading "--data" and "--verbosity" options, then runs each remaining argument as an
 * operation ID of the calibration module, optionally followed by ":v1,v2" values that are passed
 * as its vars. A single Executive, and so one bench, serves every ID in argument order, so the
 * unit's latches and cal arrays carry over from one operation to the next. With no IDs it only
 * lists the operations.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceCalibration;
using TestHost;

/// <summary>
/// Does the host's part: runs operations of the module by ID on one simulated bench.
/// Usage: Example.exe [--data FOLDER] [--verbosity LEVEL] ID[:v1,v2,...] ...
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // The unit reads its latches.csv and cal-array CSV files from this folder; "--data"
        // replaces it.
        string dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "data", "unit");
        int argIndex = 0;
        for (; argIndex < args.Length && args[argIndex].StartsWith("--"); argIndex += 2)
        {
            if (args[argIndex] == "--data")
                dataFolder = args[argIndex + 1];
            else if (args[argIndex] == "--verbosity")
                LoggingUtils.Verbosity = (LogVerbosityEnum)Enum.Parse(typeof(LogVerbosityEnum), args[argIndex + 1], true);
            else
                throw new ArgumentException("Unknown option " + args[argIndex]);
        }

        int exitCode = 0;
        using (Executive executive = new Executive(new CRFSourceCalibrationModule(), dataFolder))
        {
            if (argIndex == args.Length)
            {
                foreach (var operation in executive.Operations.OrderBy(o => o.Key))
                    Console.WriteLine(operation.Key + " " + Name(operation.Value));
                return 0;
            }
            for (; argIndex < args.Length; argIndex++)
            {
                // "12:1,2" gives ID 12 with vars {"1","2"} as strings, and "12" alone gives null
                // vars.
                string[] parts = args[argIndex].Split(new[] { ':' }, 2);
                int id = int.Parse(parts[0]);
                object[] vars = parts.Length > 1 ? parts[1].Split(',') : null;
                // An unknown ID prints "?" here, and its Run then throws, so it ends up in the
                // catch below.
                string name = executive.Operations.ContainsKey(id) ? Name(executive.Operations[id]) : "?";
                try
                {
                    // A Fail outcome is printed but leaves the exit code at 0; only a thrown
                    // exception sets it to 1.
                    Console.WriteLine(id + " " + name + ": " + executive.Run(id, vars));
                }
                catch (Exception e)
                {
                    Console.WriteLine(id + " " + name + ": " + e.Message);
                    exitCode = 1;
                }
            }
        }
        return exitCode;
    }

    static string Name(Type operation)
    {
        return ((CalTestAlgorithmAttribute)Attribute.GetCustomAttribute(operation, typeof(CalTestAlgorithmAttribute))).Name;
    }
}
