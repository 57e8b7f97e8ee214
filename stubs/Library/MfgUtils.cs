// Stands in for the manufacturing utility library's logging and numeric helpers.
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>
    /// Log levels, from the least to the most verbose.
    /// </summary>
    public enum LogVerbosityEnum
    {
        SuperSilent, Silent, Error, CalFailOnly, PassFail, Pass, Minimal, Brief, Status, Normal,
        INFORMATIONAL, Medium, High, Verbose, AllInfo, Debug, Debugging
    }

    public static class LoggingUtils
    {
        /// <summary>
        /// The most verbose level that is written.
        /// </summary>
        public static LogVerbosityEnum Verbosity = LogVerbosityEnum.Normal;

        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum level, string text)
        {
            if (level <= Verbosity)
                Console.WriteLine(text);
        }

        public static void logErrorMessage(string source, string message)
        {
            Console.WriteLine(source + ": " + message);
        }
    }

    public static class MiscUtils
    {
        public static void sleep(int ms) { throw new NotImplementedException(); }
        public static double pround(double value, int digits) { throw new NotImplementedException(); }
        public static double clip(double value, double low, double high) { throw new NotImplementedException(); }
        public static int clip(int value, int low, int high) { throw new NotImplementedException(); }
        public static double applyResolution(double value, double resolution) { throw new NotImplementedException(); }
        public static double linearInterpolate(double x, double x1, double y1, double x2, double y2) { throw new NotImplementedException(); }
        public static int findIndexLowerBound(List<double> array, double value) { throw new NotImplementedException(); }
        public static double getCalArrayElementUsingIndex(double index, List<double> values, List<double> indexArray, bool extrapolate) { throw new NotImplementedException(); }
        public static void FillArrayWithNewIndex(out List<double> result, List<double> oldArray, List<double> newIndex, List<double> values, List<double> valuesIndex, double lowerBound, double upperBound, bool extrapolate) { throw new NotImplementedException(); }
        public static bool CheckLimits(double value, double low, double high) { throw new NotImplementedException(); }
        public static void Scale(List<double> array, double factor) { throw new NotImplementedException(); }
    }
}
