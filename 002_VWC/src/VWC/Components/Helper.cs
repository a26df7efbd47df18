/*
 * Small static helpers for zero-padded timestamps and directory creation.
 */
using System;
using System.IO;

namespace VWC.Components
{
    internal class Helper
    {
        public static string GetDateTimeString(DateTime dt)
        {
            // Builds a stamp usable in file names; e.g. month 3, day 2, time 9:05:07 yields
            // YYYY-03-02_09-05-07.
            return dt.Year + "-" + addZeroIfNeeded(dt.Month) + "-" + addZeroIfNeeded(dt.Day) + "_" +
                            addZeroIfNeeded(dt.Hour) + "-" + addZeroIfNeeded(dt.Minute) + "-" + addZeroIfNeeded(dt.Second);
        }

        public static string addZeroIfNeeded(int val) {
            // Pads only values below 10, so 7 gives 07 and 12 stays 12.
            if (val < 10)
                return "0" + val;
            return val.ToString();
        }

        public static void EnsureDirExists(string dir)
        {
            if (!File.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

        }

    }
}
