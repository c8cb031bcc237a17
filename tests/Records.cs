using System;
using System.Linq;
using StandIns;

namespace Tests
{
    /// <summary>
    /// Reads the libraries' lists: quoted fields separated by commas, each record ending with ';'.
    /// Also gives the sample guide's start times.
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

        // UTC start of the n-th guide entry of a program on a service, as the Vista and Windows 7
        // requests take it.
        public static DateTime GuideStart(int program, int service, int n)
        {
            return (DateTime)GuideFile.Query("select starttime from scheduleentries where program = @p0 and service = @p1 order by starttime", program, service).Rows[n][0];
        }

        public static long UnixSeconds(DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }
    }
}
