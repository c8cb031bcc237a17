using System;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// Reads the libraries' lists: quoted fields separated by commas, each record ending with ';'.
    /// </summary>
    static class Records
    {
        public static string[][] Of(string list)
        {
            return (list ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Substring(1, r.Length - 2).Split(new[] { "\",\"" }, StringSplitOptions.None)).ToArray();
        }

        public static DateTime Time(string fileTime)
        {
            return DateTime.FromFileTime(long.Parse(fileTime));
        }

        public static double Minutes(string[] record)
        {
            return (Time(record[2]) - Time(record[1])).TotalMinutes;
        }

        public static long UnixSeconds(DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }
    }
}
