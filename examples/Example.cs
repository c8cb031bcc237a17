using System;
using MCEClassLibrary;
using StandIns;

namespace Examples
{
    /// <summary>
    /// The short program that each part's example runs against its own library: the host's part,
    /// then the channels, a guide, the program on now, and a recording added, listed and deleted.
    /// </summary>
    static class Example
    {
        public static void Run(Func<ICLMCEHandle> createLibrary, bool utcTimes)
        {
            Host.Setup("5", "120");
            ICLMCEHandle library = createLibrary();
            Host.CreateRequestFolder(library);

            Console.WriteLine("Channels: " + library.GetMCEchannellist());
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Console.WriteLine("Guide of service 1: " + library.GetMCEEPG("1", now.ToString(), (now + 4 * 3600).ToString()));
            string channelNumber, title, startTime;
            library.GetCurrentProgramData("1", out channelNumber, out title, out startTime);
            Console.WriteLine("On now: channel " + channelNumber + ", " + title + " since " + startTime);

            string start = (utcTimes ? DateTime.UtcNow : DateTime.Now).AddHours(6).ToString("yyyy-MM-ddTHH:mm:00");
            Console.WriteLine("Add a 30-minute recording on channel 2 at " + start + (utcTimes ? " UTC" : "") + ": \"" + library.AddMCESchedule("2", start, "30", "0") + "\"");
            string schedules = library.GetMCESchedule("", "");
            Console.WriteLine("Schedules: " + schedules);
            string id = schedules.Split(',')[5].Trim('"');
            Console.WriteLine("Delete " + id + ": " + library.DeleteMCESchedule(id));
            Console.WriteLine("Schedules: \"" + library.GetMCESchedule("", "") + "\"");
        }
    }
}
