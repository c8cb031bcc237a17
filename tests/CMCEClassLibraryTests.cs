/*
 * Runs the tests shared by the Vista and Windows 7 builds. Each test schedules through one library
 * and reads the outcome back through the static observer's GetMCESchedule list, which Records.Of
 * splits into records. xUnit makes a new instance for each test, so each test starts with
 * Host.Setup and a fresh library, and Dispose then clears the shared recorder with Recorder.Reset.
 * The record fields read here are: 0 call sign, 1 and 2 start and end as file times, 3 title, 4
 * description, 5 schedule id, and 6 state.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MCEClassLibrary;
using StandIns;
using Tests;
using Xunit;

namespace MCEClassLibraryTests
{
    /// <summary>
    /// The tests that run alike against the Vista and the Windows 7 CMCEClassLibrary; each test
    /// project adds its part's own tests and its way of waiting on the streamer's events.
    /// </summary>
    public partial class CMCEClassLibraryTests : IDisposable
    {
        /// <summary>
        /// Passed to RecordCurrentProgram as it stands; where that call makes a new recording, the
        /// tests expect it on QUIET.
        /// </summary>
        const string QuietChannelIndex = "4";
        CMCEClassLibrary library;
        /// <summary>
        /// Set true by each test that starts a recording; only Dispose reads it.
        /// </summary>
        bool tracking;

        public CMCEClassLibraryTests()
        {
            Host.Setup("1", "1");
            library = new CMCEClassLibrary();
        }

        // A library that tracks a recording that has started (the one-click recording, and on
        // Windows 7 any manual recording it added) may still be waiting to signal its start; it is
        // given time to do so before the next test.
        public void Dispose()
        {
            Recorder.Reset();
            if (tracking)
            {
                Thread.Sleep(2500);
            }
        }

        /// <summary>
        /// This is the start argument the library takes: the time to the whole second in 24-hour
        /// form, with no zone designator. The caller must therefore already hold a UTC time, and
        /// fractions of a second are dropped.
        /// </summary>
        static string UtcAt(DateTime time)
        {
            return time.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about five seconds, and stops as soon as the library
        /// reports a recording id. If no id comes, it simply returns, and the assertions that
        /// follow find the empty id.
        /// </summary>
        void WaitUntilRecording()
        {
            for (int i = 0; i < 50 && string.IsNullOrEmpty(library.GetRecordingScheduleId()); ++i)
            {
                Thread.Sleep(100);
            }
        }

        // The schedules in order of start, as a library that has listed none of them before sees
        // them (a library keeps each record it lists). One library serves every test, so that
        // the libraries handling each state change stay few.
        static CMCEClassLibrary observer;

        /// <summary>
        /// Start times are file-time digit strings of equal length for present-day times, so
        /// ordering them as strings gives the same order as ordering them as numbers.
        /// </summary>
        static string[][] Schedules()
        {
            observer = observer ?? new CMCEClassLibrary();
            return Records.Of(observer.GetMCESchedule("", "")).OrderBy(s => s[1]).ToArray();
        }

        [Fact]
        public void ManualRecordingOverlappingAnotherReturnsItsRecordsAndLeavesNothingNew()
        {
            // The first argument of AddMCESchedule is the channel number, the third field of the
            // channel list: 2 is ONE, 8 is NEWSHD and 9 is QUIET.
            DateTime start = DateTime.UtcNow.AddHours(6);
            library.AddMCESchedule("2", UtcAt(start), "60", "0");
            string[] first = Schedules()[0];

            // This 60-minute slot starts at +30 min, so it overlaps the first one over +30 to +60
            // min.
            string[][] conflicts = Records.Of(library.AddMCESchedule("9", UtcAt(start.AddMinutes(30)), "60", "0"));

            // Exactly one conflict record is expected, equal to the first six fields of the
            // existing schedule, so the state field is left out of the comparison.
            Assert.Equal(new[] { first.Take(6) }, conflicts.Select(c => c.AsEnumerable()));
            Assert.Single(Schedules());
        }

        [Fact]
        public void ScheduleListGivesTheStateOfEachSchedule()
        {
            tracking = true;
            // This recording starts now, so it becomes the running one; the guide recording takes
            // the first Morning News entry on service 4.
            library.AddMCESchedule("2", UtcAt(DateTime.UtcNow), "30", "0");
            library.AddMCEEpgSchedule("8", UtcAt(Records.GuideStart(1, 4, 0)), "Morning News", "0");
            WaitUntilRecording();

            string[][] schedules = Schedules();

            // The running manual recording sorts first. It is expected to carry the title of the
            // guide entry it falls in, which is why both titles read Morning News.
            Assert.Equal(new[] { "IsOccurring", "WillOccur" }, schedules.Select(s => s[6]));
            Assert.Equal(new[] { "ONE", "NEWSHD" }, schedules.Select(s => s[0]));
            Assert.Equal(new[] { "Morning News", "Morning News" }, schedules.Select(s => s[3]));

            // Service 4 is taken out of the lineup, and the list is still expected to lead with
            // the ONE recording.
            Host.UpdateGuide("update servicelineups set isavailable = 0 where service = 4");
            Assert.Equal("ONE", Schedules()[0][0]);
        }

        [Fact]
        public void RecordCurrentProgramRecordsTheChannelForRecordDuration()
        {
            tracking = true;
            // RecordDuration is read in minutes, as the 20-minute span checked below shows.
            Host.SetSetting("RecordDuration", "20");
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));

            string[] recording = Schedules().Single();
            Assert.Equal("QUIET", recording[0]);
            Assert.Equal(20, Records.Minutes(recording));
            // Writing a new one-click recording is expected to set LiveStreaming to 1.
            Assert.Equal("1", Host.Setting("LiveStreaming"));
            Assert.False(library.RecordCurrentProgram("9"));
        }

        [Fact]
        public void RecordCurrentProgramIsShortenedBeforeTheNextSchedule()
        {
            tracking = true;
            Host.SetSetting("RecordDuration", "120");
            // This is a local time, converted to UTC only for the request. Records.Time also gives
            // local time, so the end read back compares with it directly.
            DateTime next = DateTime.Now.AddMinutes(10);
            library.AddMCESchedule("8", UtcAt(next.ToUniversalTime()), "30", "0");
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));

            string[][] schedules = Schedules();
            Assert.Equal(new[] { "QUIET", "NEWSHD" }, schedules.Select(s => s[0]));
            DateTime end = Records.Time(schedules[0][2]);
            // With RecordDuration at 120, an unshortened recording would end about two hours out.
            // Instead it must end within the two minutes up to the next schedule: if next is 10
            // minutes away, the end falls after minute 8 and no later than minute 10.
            Assert.True(end <= next && end > next.AddMinutes(-2), "ends at " + end);
        }

        [Fact]
        public void RecordCurrentProgramStreamsTheRecordingAlreadyRunning()
        {
            tracking = true;
            library.AddMCESchedule("4", UtcAt(DateTime.UtcNow), "30", "0");
            WaitUntilRecording();
            Thread.Sleep(500);
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));

            // A wait of zero only checks the signal, so the start signal must already be set when
            // RecordCurrentProgram returns.
            Assert.True(NextScheduleSignalled(0));
            Assert.Equal("0", Host.Setting("LiveStreaming"));
            // Here the live path is the running recording's own file, and no second schedule is
            // added.
            Assert.Equal(library.GetScheduleRecordPath(library.GetRecordingScheduleId()), library.GetLiveTvRecordPath());
            Assert.Single(Schedules());
        }

        [Fact]
        public void RecordingInProgressGivesItsIdAndPaths()
        {
            tracking = true;
            // Before anything is scheduled, no recording id is reported.
            Assert.True(string.IsNullOrEmpty(library.GetRecordingScheduleId()));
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
            tracking = true;
            // A second library adds the schedules while the first reports them, so the approaching
            // schedule is expected to follow the shared recorder rather than the schedules made
            // through the reporting library.
            CMCEClassLibrary other = new CMCEClassLibrary();
            other.AddMCESchedule("2", UtcAt(DateTime.UtcNow.AddHours(6)), "30", "0");
            // A recording six hours off is outside the two-minute window, so nothing is
            // approaching.
            Assert.Equal("", library.GetApproachingSchedule());
            other.AddMCESchedule("8", UtcAt(DateTime.UtcNow.AddSeconds(90)), "1", "0");
            string[] approaching = Records.Of(library.GetApproachingSchedule()).Single();
            // The +90 s NEWSHD recording sorts before the +6 h one, so it is Schedules()[0]. Field
            // 6 reads 1 for a recording that is about to start.
            Assert.Equal(new[] { "NEWSHD", Schedules()[0][5], "1" }, new[] { approaching[0], approaching[5], approaching[6] });

            other.AddMCESchedule("9", UtcAt(DateTime.UtcNow), "1", "0");
            WaitUntilRecording();

            approaching = Records.Of(library.GetApproachingSchedule()).Single();
            // Once the QUIET recording runs, it takes the place of the upcoming one, and field 6
            // reads 2.
            Assert.Equal(new[] { "QUIET", library.GetRecordingScheduleId(), "2" }, new[] { approaching[0], approaching[5], approaching[6] });
        }

        [Fact]
        public void StateChangesSignalTheOneClickRecordingsStartAfterTheWaitAndItsEnd()
        {
            tracking = true;
            Host.SetSetting("WaitRecordTime", "2");
            Host.SetSetting("RecordDuration", "2");
            // A new library is made after both settings are written.
            library = new CMCEClassLibrary();
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));
            Stopwatch sinceRequest = Stopwatch.StartNew();

            Assert.True(NextScheduleSignalled(5000));
            // WaitRecordTime is 2, so the start is expected about 2 s after the request; the range
            // allows 50 ms early and 2.5 s late.
            Assert.InRange(sinceRequest.ElapsedMilliseconds, 1950, 4500);
            Assert.Equal(library.GetScheduleRecordPath(library.GetRecordingScheduleId()), library.GetLiveTvRecordPath());
            // RecordDuration 2 means the recording runs two minutes, or 120 s, and the 130 s wait
            // leaves 10 s for the end signal.
            Assert.True(NextScheduleGoSignalled(130000));
            Assert.Equal("0", Host.Setting("LiveStreaming"));
            Assert.Equal("", library.GetLiveTvRecordPath());
        }
    }
}
