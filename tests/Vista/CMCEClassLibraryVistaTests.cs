using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MCEClassLibrary;
using StandIns;
using Tests;
using Xunit;

namespace VistaTests
{
    public class CMCEClassLibraryVistaTests : IDisposable
    {
        const string QuietChannelIndex = "4";
        CMCEClassLibrary library;
        bool tracking;

        public CMCEClassLibraryVistaTests()
        {
            Host.Setup("1", "1");
            library = new CMCEClassLibrary();
        }

        // A library that tracks a one-click recording may still be waiting to signal its start;
        // it is given time to do so before the next test.
        public void Dispose()
        {
            Recorder.Reset();
            if (tracking)
            {
                Thread.Sleep(2500);
            }
        }

        static string UtcAt(DateTime time)
        {
            return time.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        // UTC start of the n-th guide entry of a program on a service, as Vista's requests take it.
        string GuideStart(int program, int service, int n)
        {
            DataSet entries = library.SqlCommand("select starttime from scheduleentries where program=" + program + " and service=" + service + " order by starttime");
            return UtcAt((DateTime)entries.Tables[0].Rows[n][0]);
        }

        void WaitUntilRecording()
        {
            for (int i = 0; i < 50 && library.GetRecordingScheduleId() == null; ++i)
            {
                Thread.Sleep(100);
            }
        }

        string[][] Schedules()
        {
            return Records.Of(new CMCEClassLibrary().GetMCESchedule("", "")).OrderBy(s => s[1]).ToArray();
        }

        [Fact]
        public void ChannelListGivesEveryLineupChannelWithTheNumberForAMissingCallSign()
        {
            Assert.Equal("ONE,1,2;4,2,4;NEWS,3,7;NEWSHD,4,8;QUIET,5,9;", library.GetMCEchannellist());
        }

        [Fact]
        public void GuideListingGivesTheEntriesOverlappingTheWindowWithQuotesTripled()
        {
            long now = Records.UnixSeconds(DateTime.Now);

            string[][] entries = Records.Of(library.GetMCEEPG("1", (now + 60).ToString(), (now + 100 * 60).ToString()));

            Assert.Equal(new[] { "Morning News", "Quiz Hour", "Say \"\"\"Hi\"\"\"" }, entries.Select(e => e[0]));
            Assert.Equal(new[] { "A talk show with \"\"\"guests\"\"\"", "Pilot", "Talk" }, entries[2].Skip(3));
            Assert.Equal(new[] { " ", "News" }, entries[0].Skip(4));
        }

        [Fact]
        public void ProgramOnNowGivesChannelTitleAndStart()
        {
            string channelNumber, title, startTime;

            Assert.True(library.GetCurrentProgramData("4", out channelNumber, out title, out startTime));
            Assert.Equal(new[] { "8", "Say \"Hi\"", GuideStart(2, 4, 0) }, new[] { channelNumber, title, startTime });
            Assert.False(library.GetCurrentProgramData("5", out channelNumber, out title, out startTime));
        }

        [Fact]
        public void ManualRecordingIsScheduledOrFails()
        {
            Assert.Equal("", library.AddMCESchedule("2", UtcAt(DateTime.UtcNow.AddHours(6)), "30", "0"));
            Assert.Equal("false", library.AddMCESchedule("99", UtcAt(DateTime.UtcNow.AddHours(6)), "30", "0"));
            Assert.Equal("", library.AddMCESchedule("9", UtcAt(DateTime.UtcNow.AddHours(8)), "30", "127"));

            string[][] schedules = Schedules();
            Assert.Equal(8, schedules.Length);
            Assert.Equal(new[] { "ONE", " ", "WillOccur" }, new[] { schedules[0][0], schedules[0][3], schedules[0][6] });
            Assert.Equal(30, Records.Minutes(schedules[0]));
        }

        [Fact]
        public void ManualRecordingOverlappingAnotherReturnsItsRecordsAndLeavesNoRequest()
        {
            DateTime start = DateTime.UtcNow.AddHours(6);
            library.AddMCESchedule("2", UtcAt(start), "60", "0");
            string[] first = Schedules()[0];

            string[][] conflicts = Records.Of(library.AddMCESchedule("9", UtcAt(start.AddMinutes(30)), "60", "0"));

            Assert.Equal(new[] { first.Take(6) }, conflicts.Select(c => c.AsEnumerable()));
            Assert.Single(Schedules());
        }

        [Fact]
        public void GuideRecordingMatchesTitleAndStart()
        {
            Assert.Equal("", library.AddMCEEpgSchedule("2", GuideStart(3, 1, 0), "Quiz Hour", "0"));
            Assert.Equal("false", library.AddMCEEpgSchedule("2", GuideStart(3, 1, 0), "Weather", "0"));

            string[][] schedules = Schedules();
            Assert.Single(schedules);
            Assert.Equal(new[] { "Quiz Hour", "Questions and answers" }, new[] { schedules[0][3], schedules[0][4] });
        }

        [Fact]
        public void GuideRecordingRestoresACancelledOccurrenceOfASeries()
        {
            Assert.Equal("", library.AddMCEEpgSchedule("2", GuideStart(3, 1, 0), "Quiz Hour", "1"));
            string[][] series = Schedules();
            Assert.Equal(3, series.Length);
            Assert.True(library.DeleteMCESchedule(series[1][5]));
            Assert.True(library.DeleteMCESchedule(series[2][5]));
            Assert.Single(Schedules());

            Assert.Equal("", library.AddMCEEpgSchedule("2", GuideStart(3, 1, 1), "Quiz Hour", "1"));

            Assert.Equal(new[] { series[0][1], series[1][1] }, Schedules().Select(s => s[1]));
        }

        [Fact]
        public void ScheduleListGivesTheStateOfEachSchedule()
        {
            library.AddMCESchedule("4", UtcAt(DateTime.UtcNow), "30", "0");
            library.AddMCEEpgSchedule("8", GuideStart(1, 4, 0), "Morning News", "0");
            WaitUntilRecording();

            string[][] schedules = Schedules();

            Assert.Equal(new[] { "IsOccurring", "WillOccur" }, schedules.Select(s => s[6]));
            Assert.Equal(new[] { "4", "NEWSHD" }, schedules.Select(s => s[0]));
            Assert.Equal("Football Live", schedules[0][3]);
        }

        [Fact]
        public void DeleteCancelsOneOccurrenceOrTheWholeRequestWithTheLastLiveOne()
        {
            DateTime start = DateTime.UtcNow.AddHours(6);
            int days = (1 << (int)start.DayOfWeek) | (1 << (int)start.AddDays(1).DayOfWeek);
            library.AddMCESchedule("9", UtcAt(start), "30", days.ToString());
            string[][] series = Schedules();
            Assert.Equal(2, series.Length);

            Assert.True(library.DeleteMCESchedule(series[0][5]));
            Assert.True(library.DeleteMCESchedule(series[0][5]));
            Assert.Single(Schedules());
            Assert.True(library.DeleteMCESchedule(series[1][5]));

            Assert.Empty(Schedules());
            Assert.False(library.DeleteMCESchedule(series[1][5]));
            Assert.False(library.DeleteMCESchedule(series[0][5]));
        }

        [Fact]
        public void RecordCurrentProgramRecordsTheChannelForRecordDuration()
        {
            tracking = true;
            Host.SetSetting("RecordDuration", "20");
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));

            string[] recording = Schedules().Single();
            Assert.Equal("QUIET", recording[0]);
            Assert.Equal(20, Records.Minutes(recording));
            Assert.Equal("1", Host.Setting("LiveStreaming"));
        }

        [Fact]
        public void RecordCurrentProgramIsShortenedBeforeTheNextSchedule()
        {
            tracking = true;
            Host.SetSetting("RecordDuration", "120");
            DateTime next = DateTime.Now.AddMinutes(10);
            library.AddMCESchedule("4", UtcAt(next.ToUniversalTime()), "30", "0");
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));

            string[][] schedules = Schedules();
            Assert.Equal(new[] { "QUIET", "4" }, schedules.Select(s => s[0]));
            DateTime end = Records.Time(schedules[0][2]);
            Assert.True(end <= next && end > next.AddMinutes(-2), "ends at " + end);
        }

        [Fact]
        public void RecordCurrentProgramStreamsTheRecordingAlreadyRunning()
        {
            library.AddMCESchedule("4", UtcAt(DateTime.UtcNow), "30", "0");
            WaitUntilRecording();
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));

            Assert.Equal("0", Host.Setting("LiveStreaming"));
            Assert.True(Host.Wait(Host.NextSchedule, 0));
            Assert.Equal(library.GetScheduleRecordPath(library.GetRecordingScheduleId()), Host.Setting("currentRecordPath"));
            Assert.Single(Schedules());
        }

        [Fact]
        public void RecordingInProgressGivesItsIdAndPaths()
        {
            Assert.Null(library.GetRecordingScheduleId());
            Assert.Equal("", library.GetScheduleRecordPath(null));
            library.AddMCESchedule("4", UtcAt(DateTime.UtcNow), "30", "0");
            WaitUntilRecording();
            Thread.Sleep(500);

            string id = library.GetRecordingScheduleId();

            Assert.Equal(Schedules()[0][5], id);
            Assert.Contains("Recorded TV", library.GetScheduleRecordPath(id));
            Assert.Equal(library.GetScheduleRecordPath(id), library.GetLiveTvRecordPath());
        }

        [Fact]
        public void ApproachingScheduleIsTheRunningRecordingOrOneStartingWithinTwoMinutes()
        {
            library.AddMCESchedule("2", UtcAt(DateTime.UtcNow.AddHours(6)), "30", "0");
            Assert.Equal("", library.GetApproachingSchedule());
            library.AddMCESchedule("4", UtcAt(DateTime.UtcNow.AddSeconds(90)), "30", "0");
            string[] approaching = Records.Of(library.GetApproachingSchedule()).Single();
            Assert.Equal(new[] { "4", "1" }, new[] { approaching[0], approaching[6] });

            library.AddMCESchedule("9", UtcAt(DateTime.UtcNow), "1", "0");
            WaitUntilRecording();

            approaching = Records.Of(library.GetApproachingSchedule()).Single();
            Assert.Equal(new[] { "QUIET", library.GetRecordingScheduleId(), "2" }, new[] { approaching[0], approaching[5], approaching[6] });
        }

        [Fact]
        public void StateChangesPublishTheOneClickRecordingAndSignalItsStartAndEnd()
        {
            tracking = true;
            Host.SetSetting("WaitRecordTime", "2");
            library = new CMCEClassLibrary();
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));
            Stopwatch sinceRequest = Stopwatch.StartNew();

            Assert.True(Host.Wait(Host.NextSchedule, 5000));
            Assert.InRange(sinceRequest.ElapsedMilliseconds, 1950, 4500);
            Assert.Equal(library.GetScheduleRecordPath(library.GetRecordingScheduleId()), library.GetLiveTvRecordPath());
            Assert.True(Host.Wait(Host.NextScheduleGo, 70000));
            Assert.Equal("0", Host.Setting("LiveStreaming"));
            Assert.Equal("", library.GetLiveTvRecordPath());
        }

        [Fact]
        public void RawGuideLookUpsReadTheGuide()
        {
            DataSet entry = library.SqlCommand("select starttime from scheduleentries where program = 1 and service = 1");
            DateTime start = (DateTime)entry.Tables[0].Rows[0][0];

            Assert.Equal("Morning News", library.GetTitle("1", start));
            Assert.Equal("Headlines of the day", library.GetDescription("1", start));
            Assert.Equal("", library.GetTitle("1", start.AddMinutes(1)));
        }
    }
}
