// Stands in for the test bench: the RF source unit, spectrum analyzer and power meter, simulated together.
using System;
using Agilent.Etms.Drivers.Interfaces;

namespace Simulation
{
    /// <summary>
    /// One simulated bench; the analyzer and the meter read the unit's RF output.
    /// </summary>
    public class Bench
    {
        public Bench(string unitDataFolder)
        {
        }
    }

    /// <summary>
    /// An I/O session to one device of a bench.
    /// </summary>
    public class BenchSession : IDirectIO
    {
        public BenchSession(Bench bench, string device)
        {
            Bench = bench;
            Device = device;
        }

        public Bench Bench { get; private set; }
        public string Device { get; private set; }
    }
}
