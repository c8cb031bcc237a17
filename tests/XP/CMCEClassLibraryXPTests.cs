/*
 * Tests for CMCEClassLibraryXP run against a guide, settings and recorder prepared through Host.
 * They cover the channel list, guide listings, the program on now, manual and guide-based
 * scheduling, the schedule list and deletion, one-click recording of the current program, the
 * approaching schedule, the timer's signals and raw SQL. Library results come back as
 * ';'-separated records; Records.Of splits them into fields, where field 5 is the schedule id and
 * field 6 its state. Tests that start a one-click recording set tracking so that Dispose clears
 * the recorder afterwards.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MCEClassLibraryXP;
using StandIns;
using Tests;
using Xunit;

namespace XPTests
{
    public class CMCEClassLibraryXPTests : IDisposable
    {
        /// <summary>
        /// Zero-based position of "QUIET,5,9" in the channel list. RecordCurrentProgram takes a
        /// position in that list, not a channel number.
        /// </summary>
        const int QuietChannelIndex = 3;
        CMCEClassLibraryXP library;
        /// <summary>
        /// Set at the start of each one-click test, before any assertion, so Dispose still cleans
        /// up when the test fails.
        /// </summary>
        bool tracking;

        public CMCEClassLibraryXPTests()
        {
            // Host is set up before the library is built, and the request folder is made only once
            // the library exists, because it needs that instance.
            Host.Setup("1", "1");
            library = new CMCEClassLibraryXP();
            Host.CreateRequestFolder(library);
        }

        // A library that tracks a one-click recording keeps signalling from its timer; the
        // recording is dropped and the timer given time to let go before the next test.
        public void Dispose()
        {
            // Only tracking tests pay the 2.5 s wait.
            if (tracking)
            {
                Recorder.Reset();
                Thread.Sleep(2500);
            }
        }

        // Local start of the n-th guide entry of a program on a service, as XP's requests take it.
        string GuideStart(int program, int service, int n)
        {
            // Converts the guide time to the machine's zone and formats it without an offset. For
            // example, 09:00 UTC on a UTC+1 machine gives "…T10:00:00".
            return LocalAt(Records.GuideStart(program, service, n).ToLocalTime());
        }

        static string LocalAt(DateTime time)
        {
            // Uses a 24-hour clock with seconds and no fraction or offset, so 2:05:07.9 pm becomes
            // "…T14:05:07".
            return time.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        // Runs the calls as on a machine in this time zone.
        static void InTimeZone(string zone, Action calls)
        {
            // Saves the previous TZ value so it can be put back. A null restore removes the
            // variable, so a machine without TZ is left without it.
            string machineZone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", zone);
            // TimeZoneInfo caches the local zone, so the cache is cleared after each change for
            // the new zone to take effect.
            TimeZoneInfo.ClearCachedData();
            try
            {
                calls();
            }
            finally
            {
                // Runs in finally, so a failing assertion inside calls still restores the
                // machine's zone for later tests.
                Environment.SetEnvironmentVariable("TZ", machineZone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        void WaitUntilRecording()
        {
            // Polls at most 50 times at 100 ms, about 5 s in all. On timeout it returns quietly
            // and leaves the test's own assertions to fail.
            for (int i = 0; i < 50 && library.GetRecordingScheduleId() == ""; ++i)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void ChannelListFallsBackToTheNumberAndPrefersTheServiceWithProgramInfo()
        {
            // Empty pieces are dropped, so a trailing ';' adds no entry.
            string[] channels = library.GetMCEchannellist().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // In "4,2,4" the name field holds the number "4" itself.
            Assert.Equal(new[] { "ONE,1,2", "4,2,4", "NEWSHD,4,8", "QUIET,5,9" }, channels);
        }

        [Fact]
        public void GuideListingGivesEachEntryOfTheWindowWithQuotesTripled()
        {
            // The window is passed as Unix seconds in strings; here it runs from now to now +
            // 7200, two hours.
            long now = Records.UnixSeconds(DateTime.Now);

            string[][] entries = Records.Of(library.GetMCEEPG("1", now.ToString(), (now + 2 * 3600).ToString()));

            // The title stored as Say "Hi" comes out with each quote tripled, even after
            // Records.Of has split the fields.
            Assert.Equal(new[] { "Morning News", "Quiz Hour", "Say \"\"\"Hi\"\"\"" }, entries.Select(e => e[0]));
            // An empty field comes back as a single space, not as nothing.
            Assert.Equal(new[] { "Headlines of the day", " ", "News" }, new[] { entries[0][3], entries[0][4], entries[0][5] });
            Assert.Equal("A talk show with \"\"\"guests\"\"\"", entries[2][3]);
            // The first entry began about 30 minutes before now, within a one-minute tolerance, so
            // an entry that started before the window is still listed.
            Assert.Equal(DateTime.Now.AddMinutes(-30).Ticks, Records.Time(entries[0][1]).Ticks, TimeSpan.FromMinutes(1).Ticks);
        }

        [Fact]
        public void GuideListingKeepsEntriesCrossingEitherEdgeOfTheWindow()
        {
            long now = Records.UnixSeconds(DateTime.Now);

            // The window starts one minute from now and ends 45 minutes from now. The two entries
            // crossing its edges are kept.
            string[][] entries = Records.Of(library.GetMCEEPG("1", (now + 60).ToString(), (now + 45 * 60).ToString()));

            Assert.Equal(new[] { "Morning News", "Quiz Hour" }, entries.Select(e => e[0]));
            // A service with no entries gives an empty string, not an empty record.
            Assert.Equal("", library.GetMCEEPG("5", now.ToString(), (now + 3600).ToString()));
        }

        [Fact]
        public void ProgramOnNowGivesChannelTitleAndTimes()
        {
            string channelNumber, title, startTime, endTime;

            // There are two overloads; the one with endTime also reports the end. The start is
            // compared in local time without an offset, through GuideStart.
            Assert.True(library.GetCurrentProgramData("1", out channelNumber, out title, out startTime));
            Assert.Equal(new[] { "2", "Morning News", GuideStart(1, 1, 0) }, new[] { channelNumber, title, startTime });
            Assert.True(library.GetCurrentProgramData("4", out channelNumber, out title, out startTime, out endTime));
            Assert.Equal("8", channelNumber);
            Assert.Equal("Say \"Hi\"", title);
            // The end is parsed and compared with UtcNow; it must fall 44 to 45 minutes ahead.
            Assert.InRange((DateTime.Parse(endTime) - DateTime.UtcNow).TotalMinutes, 44, 45);
            Assert.False(library.GetCurrentProgramData("5", out channelNumber, out title, out startTime));

            // After each id is set to identifier + 40, "41" finds what "1" found, so the lookup
            // follows the id column.
            Host.UpdateGuide("update services set id = identifier + 40");
            Assert.True(library.GetCurrentProgramData("41", out channelNumber, out title, out startTime));
            Assert.Equal(new[] { "2", "Morning News" }, new[] { channelNumber, title });
        }

        [Fact]
        public void ManualRecordingIsScheduledOrFails()
        {
            // Success returns "", and an unknown channel returns "false". The listing then shows
            // only the one schedule that succeeded.
            Assert.Equal("", library.AddMCESchedule("2", LocalAt(DateTime.Now.AddHours(6)), "30", "0"));
            Assert.Equal("false", library.AddMCESchedule("99", LocalAt(DateTime.Now.AddHours(6)), "30", "0"));

            string[][] schedules = Records.Of(library.GetMCESchedule("", ""));
            Assert.Single(schedules);
            Assert.Equal("ONE", schedules[0][0]);
            Assert.Equal(30, Records.Minutes(schedules[0]));
        }

        [Fact]
        public void ManualRecordingWithDaysOfWeekIsASeries()
        {
            // The day value 127 has seven bits set and produces seven schedules.
            Assert.Equal("", library.AddMCESchedule("9", LocalAt(DateTime.Now.AddHours(6)), "30", "127"));

            Assert.Equal(7, Records.Of(library.GetMCESchedule("", "")).Length);
        }

        [Fact]
        public void ManualRecordingOverlappingAnotherReturnsItsRecords()
        {
            DateTime start = DateTime.Now.AddHours(6);
            library.AddMCESchedule("2", LocalAt(start), "60", "0");
            // Field 5 of the first schedule is its id, which the conflict below must report.
            string first = Records.Of(library.GetMCESchedule("", ""))[0][5];

            // The second recording starts 30 minutes into the first's 60 minutes. Instead of "",
            // the call returns the overlapping record.
            string[][] conflicts = Records.Of(library.AddMCESchedule("9", LocalAt(start.AddMinutes(30)), "60", "0"));

            Assert.Single(conflicts);
            Assert.Equal(new[] { "ONE", " ", first }, new[] { conflicts[0][0], conflicts[0][3], conflicts[0][5] });
        }

        [Fact]
        public void GuideRecordingMatchesTitleAndStart()
        {
            Assert.Equal("", library.AddMCEEpgSchedule("2", GuideStart(3, 1, 0), "Quiz Hour", "0"));
            // The same start with a title that does not match the guide entry is refused with
            // "false".
            Assert.Equal("false", library.AddMCEEpgSchedule("2", GuideStart(3, 1, 0), "Morning News", "0"));

            string[][] schedules = Records.Of(library.GetMCESchedule("", ""));
            Assert.Single(schedules);
            Assert.Equal(new[] { "Quiz Hour", "Questions and answers", "WillOccur" }, new[] { schedules[0][3], schedules[0][4], schedules[0][6] });
        }

        [Fact]
        public void GuideRecordingOfASeriesTakesEveryEntryOfTheTitle()
        {
            // With the series flag "1", starting from the second guide entry still yields three
            // Quiz Hour schedules.
            Assert.Equal("", library.AddMCEEpgSchedule("2", GuideStart(3, 1, 1), "Quiz Hour", "1"));

            Assert.Equal(3, Records.Of(library.GetMCESchedule("", "")).Count(s => s[3] == "Quiz Hour"));
        }

        [Fact]
        public void ScheduleListGivesTheStateOfEachSchedule()
        {
            // A manual schedule starting now begins recording. It is then listed first as
            // IsOccurring, with an empty name field and the title "Football Live" taken from the
            // guide.
            library.AddMCESchedule("4", LocalAt(DateTime.Now), "30", "0");
            library.AddMCEEpgSchedule("8", GuideStart(1, 4, 0), "Morning News", "0");
            WaitUntilRecording();

            string[][] schedules = Records.Of(library.GetMCESchedule("", ""));

            Assert.Equal(new[] { "IsOccurring", "WillOccur" }, schedules.Select(s => s[6]));
            Assert.Equal(new[] { "", "NEWSHD" }, schedules.Select(s => s[0]));
            Assert.Equal("Football Live", schedules[0][3]);
        }

        [Fact]
        public void DeleteRemovesTheScheduleAndRefusesAnUnknownId()
        {
            library.AddMCESchedule("2", LocalAt(DateTime.Now.AddHours(6)), "30", "0");
            string id = Records.Of(library.GetMCESchedule("", ""))[0][5];

            // Deletion succeeds once. Repeating it, or giving the unknown id "x", returns false,
            // and an empty list reads as "".
            Assert.True(library.DeleteMCESchedule(id));
            Assert.Equal("", library.GetMCESchedule("", ""));
            Assert.False(library.DeleteMCESchedule(id));
            Assert.False(library.DeleteMCESchedule("x"));
        }

        [Fact]
        public void RecordCurrentProgramRecordsTheProgramOnNowFromTheGuide()
        {
            tracking = true;
            // Service ids other than the guide's row identifiers, on a machine east of UTC.
            Host.UpdateGuide("update services set id = identifier + 40");
            // Tokyo is UTC+9, so local and UTC times fall on clearly different hours.
            InTimeZone("Asia/Tokyo", () =>
            {
                // The channel list is fetched first, because RecordCurrentProgram takes a position
                // in it. Position "0" turns out as ONE.
                library.GetMCEchannellist();

                Assert.True(library.RecordCurrentProgram("0"));

                string[][] schedules = Records.Of(library.GetMCESchedule("", ""));
                Assert.Single(schedules);
                Assert.Equal(new[] { "ONE", "Morning News" }, new[] { schedules[0][0], schedules[0][3] });
                // The schedule takes the guide entry's 60 minutes rather than a fixed length.
                Assert.Equal(60, Records.Minutes(schedules[0]));
            });
        }

        [Fact]
        public void RecordCurrentProgramWithoutGuideRecordsManuallyForRecordDuration()
        {
            tracking = true;
            // With no guide entry on the channel, the recording length comes from RecordDuration,
            // here 20 minutes.
            Host.SetSetting("RecordDuration", "20");
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex.ToString()));

            string[][] schedules = Records.Of(library.GetMCESchedule("", ""));
            Assert.Equal(new[] { "QUIET", "IsOccurring" }, new[] { schedules[0][0], schedules[0][6] });
            Assert.Equal(20, Records.Minutes(schedules[0]));
            // A new one-click recording sets LiveStreaming to "1", and the channel maps back to
            // the same list position.
            Assert.Equal("1", Host.Setting("LiveStreaming"));
            Assert.Equal(QuietChannelIndex, library.GetChannelIndex("4"));
        }

        [Fact]
        public void RecordCurrentProgramIsShortenedBeforeTheNextSchedule()
        {
            tracking = true;
            // RecordDuration asks for 120 minutes, but another schedule starts in 10. The
            // recording must end no later than that start and less than two minutes before it.
            Host.SetSetting("RecordDuration", "120");
            DateTime next = DateTime.Now.AddMinutes(10);
            library.AddMCESchedule("4", LocalAt(next), "30", "0");
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex.ToString()));

            string[] recording = Records.Of(library.GetMCESchedule("", "")).Single(s => s[6] == "IsOccurring");
            DateTime end = Records.Time(recording[2]);
            Assert.True(end <= next && end > next.AddMinutes(-2), "ends at " + end);
        }

        [Fact]
        public void RecordCurrentProgramStreamsTheRecordingAlreadyRunning()
        {
            // The recording is already running and the test waits a further 1.5 s. It expects
            // LiveStreaming "0", NextSchedule signalled with no wait, and the live path set to
            // that recording's path.
            library.AddMCESchedule("4", LocalAt(DateTime.Now), "30", "0");
            WaitUntilRecording();
            Thread.Sleep(1500);
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex.ToString()));

            Assert.Equal("0", Host.Setting("LiveStreaming"));
            Assert.True(Host.Wait(Host.NextSchedule, 0));
            Assert.Equal(library.GetScheduleRecordPath(library.GetRecordingScheduleId()), library.GetLiveTvRecordPath());
        }

        [Fact]
        public void RecordingInProgressGivesItsIdAndPaths()
        {
            // With no recording in progress the id is "". Below, an empty id likewise gives an
            // empty path.
            Assert.Equal("", library.GetRecordingScheduleId());
            library.AddMCESchedule("4", LocalAt(DateTime.Now), "30", "0");
            WaitUntilRecording();
            Thread.Sleep(1500);

            string id = library.GetRecordingScheduleId();

            Assert.Equal(Records.Of(library.GetMCESchedule("", ""))[0][5], id);
            Assert.Contains("Recorded TV", library.GetScheduleRecordPath(id));
            Assert.Equal(library.GetScheduleRecordPath(id), library.GetLiveTvRecordPath());
            Assert.Equal("", library.GetScheduleRecordPath(""));
        }

        [Fact]
        public void ApproachingScheduleIsTheRunningRecordingOrOneStartingWithinTwoMinutes()
        {
            // A schedule 90 s ahead falls within two minutes, so field 6 reads "\"1\"" with its
            // quotes kept.
            library.AddMCESchedule("4", LocalAt(DateTime.Now.AddSeconds(90)), "30", "0");
            Assert.Equal("\"1\"", library.GetApproachingSchedule().Split(',')[6].TrimEnd(';'));
            library.AddMCESchedule("2", LocalAt(DateTime.Now.AddHours(6)), "30", "0");
            // Deleting the first listed schedule, the one 90 s ahead, leaves only the six-hour
            // one, and nothing is approaching.
            library.DeleteMCESchedule(Records.Of(library.GetMCESchedule("", ""))[0][5]);
            Assert.Equal("", library.GetApproachingSchedule());

            library.AddMCESchedule("9", LocalAt(DateTime.Now), "30", "0");
            WaitUntilRecording();

            string[] approaching = Records.Of(library.GetApproachingSchedule())[0];
            // A running recording is reported with state "2" and the running id.
            Assert.Equal(new[] { "QUIET", library.GetRecordingScheduleId(), "2" }, new[] { approaching[0], approaching[5], approaching[6] });
        }

        [Fact]
        public void TimerPublishesTheOneClickRecordingAndSignalsItsStartAndEnd()
        {
            tracking = true;
            Host.SetSetting("WaitRecordTime", "2");
            // WaitRecordTime is set to "2" and a new library is built after it, so the library is
            // created with that setting in place.
            library = new CMCEClassLibraryXP();
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex.ToString()));
            Stopwatch sinceStart = Stopwatch.StartNew();
            string path = library.GetScheduleRecordPath(library.GetRecordingScheduleId());

            Assert.True(Host.Wait(Host.NextSchedule, 5000));
            // NextSchedule arrives 1.95 to 4 s after the start, matching the two seconds set
            // above.
            Assert.InRange(sinceStart.ElapsedMilliseconds, 1950, 4000);
            Assert.Equal(path, library.GetLiveTvRecordPath());
            // The end is signalled within 70 s. After it, streaming is off and both the live path
            // and the recording id are cleared.
            Assert.True(Host.Wait(Host.NextScheduleGo, 70000));
            Assert.Equal("0", Host.Setting("LiveStreaming"));
            Assert.Equal("", library.GetLiveTvRecordPath());
            Assert.Equal("", library.GetRecordingScheduleId());
        }

        [Fact]
        public void SqlCommandRunsRawGuideQueries()
        {
            // The query goes straight to the guide database. The result is read from the first row
            // of the first table.
            DataSet result = library.SqlCommand("select callsign from services where virtualchannelnumber = '8'");

            Assert.Equal("NEWSHD", result.Tables[0].Rows[0][0]);
        }
    }
}
