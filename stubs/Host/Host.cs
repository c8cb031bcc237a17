// Plays the host's side for the examples and tests: what the streaming program's installer and
// Media Center set up (registry values, request folders, the installed guide) and the streamer's
// two named kernel32 events, which it creates before it creates a library and then waits on.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Mono.Data.Sqlite;

namespace StandIns
{
    public static class Host
    {
        public const string SettingsKey = @"SOFTWARE\NordeVel\NordeVel Live";
        public static IntPtr NextSchedule;
        public static IntPtr NextScheduleGo;
        static string guide;

        [DllImport("kernel32.dll")]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, [MarshalAs(UnmanagedType.LPStr)] string lpName);

        [DllImport("kernel32.dll")]
        static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// A fresh host: settings with these two values only, the sample guide built anew around
        /// now, the Vista and Windows 7 request folder, an empty schedule and unsignalled events.
        /// </summary>
        public static void Setup(string waitRecordTime, string recordDuration)
        {
            Recorder.Reset();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
                key.SetValue("WaitRecordTime", waitRecordTime);
                key.SetValue("RecordDuration", recordDuration);
            }

            guide = Path.Combine(Path.GetTempPath(), "guide-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".db");
            File.Delete(guide);
            UpdateGuide(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guide.sql")));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG"))
            {
                key.SetValue("currentEpg", guide);
            }

            Directory.CreateDirectory(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NordeVel"), "NordeVel Live"));

            NextSchedule = CreateEvent(IntPtr.Zero, false, false, @"Global\MCENextSchedule");
            NextScheduleGo = CreateEvent(IntPtr.Zero, false, false, @"Global\MCENextScheduleGo");
            Wait(NextSchedule, 0);
            Wait(NextScheduleGo, 0);
        }

        /// <summary>
        /// Runs SQL on the installed guide, as a guide download would change it.
        /// </summary>
        public static void UpdateGuide(string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + guide + ";Version=3"))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Makes the folder of a library's request file where the library keeps its path in a
        /// field (the XP part); the others use the folder that Setup makes.
        /// </summary>
        public static void CreateRequestFolder(object library)
        {
            FieldInfo field = library.GetType().GetField("RecordRequestXMLpath", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(((string)field.GetValue(library)).Replace('\\', '/')));
            }
        }

        /// <summary>
        /// Waits on one of the streamer's kernel32 events; true when it was signalled.
        /// </summary>
        public static bool Wait(IntPtr namedEvent, int milliseconds)
        {
            return WaitForSingleObject(namedEvent, (uint)milliseconds) == 0;
        }

        public static string Setting(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                return (string)key.GetValue(name);
            }
        }

        public static void SetSetting(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey, true))
            {
                key.SetValue(name, value);
            }
        }
    }
}
