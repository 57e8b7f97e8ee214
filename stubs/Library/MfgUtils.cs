// Stands in for the manufacturing utility library's logging and numeric helpers.
using System;
using System.Collections.Generic;
using System.Threading;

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
        public static void sleep(int ms)
        {
            Thread.Sleep(ms);
        }

        /// <summary>
        /// Rounds value to a multiple of 10^digits (0: whole numbers, -3: thousandths).
        /// </summary>
        public static double pround(double value, int digits)
        {
            if (digits <= 0)
                return Math.Round(value, -digits, MidpointRounding.AwayFromZero);
            double unit = Math.Pow(10, digits);
            return Math.Round(value / unit, MidpointRounding.AwayFromZero) * unit;
        }

        public static double clip(double value, double low, double high)
        {
            return Math.Min(Math.Max(value, low), high);
        }

        public static int clip(int value, int low, int high)
        {
            return Math.Min(Math.Max(value, low), high);
        }

        public static double applyResolution(double value, double resolution)
        {
            return Math.Round(value / resolution, MidpointRounding.AwayFromZero) * resolution;
        }

        public static double linearInterpolate(double x, double x1, double y1, double x2, double y2)
        {
            if (x1 == x2)
                return y1;
            return y1 + (x - x1) * (y2 - y1) / (x2 - x1);
        }

        /// <summary>
        /// The segment i (0 to Count-2) whose pair array[i], array[i+1] brackets value, clamped at both ends.
        /// </summary>
        public static int findIndexLowerBound(List<double> array, double value)
        {
            int i = 0;
            while (i < array.Count - 2 && value >= array[i + 1])
                i++;
            return i;
        }

        public static double getCalArrayElementUsingIndex(double index, List<double> values, List<double> indexArray, bool extrapolate)
        {
            int last = indexArray.Count - 1;
            if (!extrapolate && index < indexArray[0])
                return values[0];
            if (!extrapolate && index > indexArray[last])
                return values[last];
            int i = findIndexLowerBound(indexArray, index);
            return linearInterpolate(index, indexArray[i], values[i], indexArray[i + 1], values[i + 1]);
        }

        /// <summary>
        /// For each newIndex point within [lowerBound, upperBound] the value interpolated from values over
        /// valuesIndex; elsewhere oldArray's element (0 where oldArray is null or too short).
        /// </summary>
        public static void FillArrayWithNewIndex(out List<double> result, List<double> oldArray, List<double> newIndex, List<double> values, List<double> valuesIndex, double lowerBound, double upperBound, bool extrapolate)
        {
            List<double> filled = new List<double>();
            for (int i = 0; i < newIndex.Count; i++)
            {
                if (CheckLimits(newIndex[i], lowerBound, upperBound))
                    filled.Add(getCalArrayElementUsingIndex(newIndex[i], values, valuesIndex, extrapolate));
                else if (oldArray != null && i < oldArray.Count)
                    filled.Add(oldArray[i]);
                else
                    filled.Add(0);
            }
            result = filled;
        }

        public static bool CheckLimits(double value, double low, double high)
        {
            return low <= value && value <= high;
        }

        public static void Scale(List<double> array, double factor)
        {
            for (int i = 0; i < array.Count; i++)
                array[i] *= factor;
        }
    }
}
