/*
 * Tests the Windows 7 library's own behaviour: the episode and keyword fields in guide lists,
 * start times in local time, failures raised as EventScheduleException, deletes that remove a
 * whole request, and cancelling a running one-click recording. The start and end signals are
 * watched through two auto-reset named events.
 */
using System;
using System.Linq;
using System.Threading;
using MCEClassLibrary;
using StandIns;
using Tests;
using Xunit;

namespace MCEClassLibraryTests
{
    /// <summary>
    /// The Windows 7 part's own tests; its named events are EventWaitHandles.
    /// </summary>
    public partial class CMCEClassLibraryTests
    {
        /// <summary>
        /// Field initializers run before the constructor body, so both events are drained before
        /// Host.Setup and before the library is made.
        /// </summary>
        readonly EventWaitHandle nextSchedule = Unsignalled("Global\\MCENextSchedule");
        readonly EventWaitHandle nextScheduleGo = Unsignalled("Global\\MCENextScheduleGo");

        /// <summary>
        /// Opens the named event, or creates it unsignalled, and then calls WaitOne(0). That
        /// consumes any signal left over from an earlier test, so only new signals count.
        /// </summary>
        static EventWaitHandle Unsignalled(string name)
        {
            EventWaitHandle namedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, name);
            namedEvent.WaitOne(0);
            return namedEvent;
        }

        /// <summary>
        /// Each successful wait resets the auto-reset event, so a signal is counted once.
        /// </summary>
        bool NextScheduleSignalled(int milliseconds)
        {
            return nextSchedule.WaitOne(milliseconds);
        }

        bool NextScheduleGoSignalled(int milliseconds)
        {
            return nextScheduleGo.WaitOne(milliseconds);
        }

        [Fact]
        public void ChannelListGivesTheLineupInChannelOrder()
        {
            // The second channel has no call sign, and it is left empty here, unlike the Vista
            // list, which puts the number in its place.
            Assert.Equal("ONE,1,2;,2,4;NEWS,3,7;NEWSHD,4,8;QUIET,5,9;", library.GetMCEchannellist());
        }

        [Fact]
        public void GuideListingGivesEachEntryWithEpisodeNumberAndKeywords()
        {
            long now = Records.UnixSeconds(DateTime.Now);

            string[][] entries = Records.Of(library.GetMCEEPG("1", (now + 60).ToString(), (now + 100 * 60).ToString()));

            Assert.Equal(new[] { "Morning News", "Quiz Hour", "Say \"\"\"Hi\"\"\"" }, entries.Select(e => e[0]));
            // Field 4 is the episode number, and field 5 joins the keywords with commas.
            Assert.Equal(new[] { "Questions and answers", "3", "Sports,Quiz" }, entries[1].Skip(3));
            Assert.Equal(new[] { "A talk show with \"\"\"guests\"\"\"", "1", "Talk" }, entries[2].Skip(3));
            // Field 1 is the start as a file time, which Records.Time reads as local time, so it
            // is compared with the guide's UTC start converted to local.
            Assert.Equal(Records.GuideStart(1, 1, 0).ToLocalTime(), Records.Time(entries[0][1]));
            // An entry with no keywords, the single one between 220 and 230 minutes from now,
            // shows a single space in field 5.
            Assert.Equal(" ", Records.Of(library.GetMCEEPG("1", (now + 220 * 60).ToString(), (now + 230 * 60).ToString())).Single()[5]);
        }

        [Fact]
        public void ProgramOnNowGivesChannelTitleAndStart()
        {
            string channelNumber, title, startTime;

            Assert.True(library.GetCurrentProgramData("4", out channelNumber, out title, out startTime));
            // The start comes back in local time, not in the UTC form used on Vista.
            Assert.Equal(new[] { "8", "Say \"Hi\"", Records.GuideStart(2, 4, 0).ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss") }, new[] { channelNumber, title, startTime });
            Assert.False(library.GetCurrentProgramData("5", out channelNumber, out title, out startTime));
        }

        [Fact]
        public void ManualRecordingIsScheduledOrFails()
        {
            // On Windows 7 an unknown channel raises EventScheduleException instead of returning
            // "false".
            Assert.Throws<Microsoft.MediaCenter.TV.Scheduling.EventScheduleException>(() => library.AddMCESchedule("99", UtcAt(DateTime.UtcNow.AddHours(6)), "30", "0"));
            Assert.Equal("", library.AddMCESchedule("2", UtcAt(DateTime.UtcNow.AddHours(6)), "30", "0"));
            Assert.Equal("", library.AddMCESchedule("9", UtcAt(DateTime.UtcNow.AddHours(8)), "30", "127"));

            string[][] schedules = Schedules();
            // The same count as on Vista: one single recording plus seven daily occurrences from
            // days 127.
            Assert.Equal(8, schedules.Length);
            Assert.Equal(new[] { "ONE", " ", "WillOccur" }, new[] { schedules[0][0], schedules[0][3], schedules[0][6] });
            Assert.Equal(30, Records.Minutes(schedules[0]));
            // The manual recordings are expected to leave LiveStreaming at 1.
            Assert.Equal("1", Host.Setting("LiveStreaming"));
        }

        [Fact]
        public void GuideRecordingMatchesTitleAndStartAndKeepsNothingInConflict()
        {
            // A title that does not match raises the exception here as well.
            Assert.Throws<Microsoft.MediaCenter.TV.Scheduling.EventScheduleException>(() => library.AddMCEEpgSchedule("2", UtcAt(Records.GuideStart(3, 1, 0)), "Quiz Hr", "1"));
            Assert.Equal("", library.AddMCEEpgSchedule("2", UtcAt(Records.GuideStart(3, 1, 0)), "Quiz Hour", "1"));
            // Late Movie on channel 4 is expected to be refused with "false", and nothing of it
            // stays in the list.
            Assert.Equal("false", library.AddMCEEpgSchedule("4", UtcAt(Records.GuideStart(5, 2, 0)), "Late Movie", "0"));

            string[][] schedules = Schedules();
            Assert.Equal(3, schedules.Length);
            // This keeps fields 0, 3 and 4 of the first Quiz Hour occurrence: the call sign, title
            // and description.
            Assert.Equal(new[] { "ONE", "Quiz Hour", "Questions and answers" }, schedules[0].Take(5).Where((field, i) => i == 0 || i > 2));
        }

        [Fact]
        public void DeleteCancelsAnOccurrenceWithALiveSiblingOrTheWholeRequest()
        {
            DateTime start = DateTime.UtcNow.AddHours(6);
            int days = (1 << (int)start.DayOfWeek) | (1 << (int)start.AddDays(1).DayOfWeek);
            library.AddMCESchedule("9", UtcAt(start), "30", days.ToString());
            library.AddMCESchedule("2", UtcAt(start.AddHours(2)), "30", "0");
            string[][] schedules = Schedules();
            // The ONE recording's request has a single occurrence, while QUIET has two days from
            // the bitmask.
            string single = schedules.Single(s => s[0] == "ONE")[5];
            string occurrence = schedules.First(s => s[0] == "QUIET")[5];

            Assert.True(library.DeleteMCESchedule(occurrence));
            // The ONE recording is the only occurrence of its request, so deleting it removes the
            // whole request.
            Assert.True(library.DeleteMCESchedule(single));

            Assert.Equal(new[] { "QUIET" }, Schedules().Select(s => s[0]));
            // The cancelled occurrence still belongs to a live request, so deleting it again
            // succeeds; the ONE id is gone, so deleting it fails.
            Assert.True(library.DeleteMCESchedule(occurrence));
            Assert.False(library.DeleteMCESchedule(single));
        }

        [Fact]
        public void CancellingTheOneClickRecordingWhileItRecordsClearsLiveStreamingWithoutSignal()
        {
            tracking = true;
            Host.SetSetting("RecordDuration", "20");
            Assert.True(library.RecordCurrentProgram(QuietChannelIndex));
            // This wait consumes the start signal, so the checks below see only a new one.
            Assert.True(nextSchedule.WaitOne(5000));

            Assert.True(library.DeleteMCESchedule(library.GetRecordingScheduleId()));

            // If the first wait succeeds, the second is skipped, but either way the assertion
            // fails. Cancelling must not signal a new start within two seconds, and must not
            // signal an end.
            Assert.False(nextSchedule.WaitOne(2000) || nextScheduleGo.WaitOne(0));
            Assert.Equal("0", Host.Setting("LiveStreaming"));
            Assert.Equal("", library.GetLiveTvRecordPath());
        }
    }
}
