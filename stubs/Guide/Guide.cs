// Stand-in for Media Center's guide entry point (Microsoft.Ehome.Epg.Guide): it names the guide
// file that the host set under the EPG key. GuideFile reads that file for the other stand-ins.
using System;
using System.Data;
using Microsoft.Win32;
using Microsoft.Ehome.Epg;
using Mono.Data.Sqlite;

namespace Microsoft.Ehome.Epg
{
    public static class Guide
    {
        public static string CurrentEPG { get; private set; }

        public static void Initialize()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG"))
            {
                CurrentEPG = (string)key.GetValue("currentEpg");
            }
        }
    }
}

namespace StandIns
{
    /// <summary>
    /// Reads the current guide file for the stand-ins.
    /// </summary>
    public static class GuideFile
    {

        /// <summary>
        /// Runs a query on the current guide with the values bound as @p0, @p1, ...
        /// </summary>
        public static DataTable Query(string sql, params object[] values)
        {
            Guide.Initialize();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Guide.CurrentEPG + ";Version=3;Read Only=True"))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; ++i)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                DataTable table = new DataTable();
                new SqliteDataAdapter(command).Fill(table);
                return table;
            }
        }

        /// <summary>
        /// The guide stores UTC times without a kind; this marks them as UTC.
        /// </summary>
        public static DateTime Utc(object value)
        {
            return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
        }
    }
}
