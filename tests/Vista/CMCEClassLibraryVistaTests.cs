/*
 * Tests the Vista library's own behaviour: the channel and guide list formats, looking up the
 * current program by service id, and how scheduling, restoring a series and deleting report their
 * results. Failures come back as the string "false" instead of being thrown. The start and end
 * signals are waited on through Host.Wait, using the Host.NextSchedule and Host.NextScheduleGo
 * handles.
 */
using System;
using System.Data;
using System.Linq;
using StandIns;
using Tests;
using Xunit;

namespace MCEClassLibraryTests
{
    /// <summary>
    /// The Vista part's own tests.
    /// </summary>
    public partial class CMCEClassLibraryTests
    {
        static bool NextScheduleSignalled(int milliseconds)
        {
            return Host.Wait(Host.NextSchedule, milliseconds);
        }

        static bool NextScheduleGoSignalled(int milliseconds)
        {
            return Host.Wait(Host.NextScheduleGo, milliseconds);
        }

        [Fact]
        public void ChannelListGivesEveryLineupChannelWithTheNumberForAMissingCallSign()
        {
            // Each record is call sign, position and channel number. The second channel has no
            // call sign, so its number, 4, stands in its place.
            Assert.Equal("ONE,1,2;4,2,4;NEWS,3,7;NEWSHD,4,8;QUIET,5,9;", library.GetMCEchannellist());
        }

        [Fact]
        public void GuideListingGivesTheEntriesOverlappingTheWindowWithQuotesTripled()
        {
            // The window runs from one minute to 100 minutes from now, passed as Unix seconds in
            // text form.
            long now = Records.UnixSeconds(DateTime.Now);

            string[][] entries = Records.Of(library.GetMCEEPG("1", (now + 60).ToString(), (now + 100 * 60).ToString()));

            // Each quote inside a field comes out tripled, so Say "Hi" is listed as Say """Hi""".
            Assert.Equal(new[] { "Morning News", "Quiz Hour", "Say \"\"\"Hi\"\"\"" }, entries.Select(e => e[0]));
            Assert.Equal(new[] { "A talk show with \"\"\"guests\"\"\"", "Pilot", "Talk" }, entries[2].Skip(3));
            // A field with no value holds a single space.
            Assert.Equal(new[] { " ", "News" }, entries[0].Skip(4));
        }

        [Fact]
        public void ProgramOnNowGivesChannelTitleAndStart()
        {
            string channelNumber, title, startTime;

            Assert.True(library.GetCurrentProgramData("4", out channelNumber, out title, out startTime));
            // The argument is the services id. Channel 8 is NEWSHD, and the start comes back in
            // the same UTC form that UtcAt writes.
            Assert.Equal(new[] { "8", "Say \"Hi\"", UtcAt(Records.GuideStart(2, 4, 0)) }, new[] { channelNumber, title, startTime });
            Assert.False(library.GetCurrentProgramData("5", out channelNumber, out title, out startTime));

            // Moving every id up by 40 shows the lookup goes by services.id, not by identifier:
            // "44" now finds the same channel 8.
            Host.UpdateGuide("update services set id = identifier + 40");
            Assert.True(library.GetCurrentProgramData("44", out channelNumber, out title, out startTime));
            Assert.Equal(new[] { "8", "Say \"Hi\"" }, new[] { channelNumber, title });
        }

        [Fact]
        public void ManualRecordingIsScheduledOrFails()
        {
            Assert.Equal("", library.AddMCESchedule("2", UtcAt(DateTime.UtcNow.AddHours(6)), "30", "0"));
            // Channel 99 is not in the lineup, so the result is the string "false" rather than an
            // exception.
            Assert.Equal("false", library.AddMCESchedule("99", UtcAt(DateTime.UtcNow.AddHours(6)), "30", "0"));
            // The days value 127 is binary 1111111, all seven weekday bits, so the recording
            // repeats daily.
            Assert.Equal("", library.AddMCESchedule("9", UtcAt(DateTime.UtcNow.AddHours(8)), "30", "127"));

            string[][] schedules = Schedules();
            // One single recording plus seven daily occurrences gives 8 schedules.
            Assert.Equal(8, schedules.Length);
            // With no guide title for the manual recording, field 3 is a single space.
            Assert.Equal(new[] { "ONE", " ", "WillOccur" }, new[] { schedules[0][0], schedules[0][3], schedules[0][6] });
            Assert.Equal(30, Records.Minutes(schedules[0]));
        }

        [Fact]
        public void GuideRecordingMatchesTitleAndStart()
        {
            Assert.Equal("", library.AddMCEEpgSchedule("2", UtcAt(Records.GuideStart(3, 1, 0)), "Quiz Hour", "0"));
            // The start matches Quiz Hour but the title does not, so the guide recording is
            // refused.
            Assert.Equal("false", library.AddMCEEpgSchedule("2", UtcAt(Records.GuideStart(3, 1, 0)), "Weather", "0"));

            string[][] schedules = Schedules();
            Assert.Single(schedules);
            Assert.Equal(new[] { "Quiz Hour", "Questions and answers" }, new[] { schedules[0][3], schedules[0][4] });
        }

        [Fact]
        public void GuideRecordingRestoresACancelledOccurrenceOfASeries()
        {
            Assert.Equal("", library.AddMCEEpgSchedule("2", UtcAt(Records.GuideStart(3, 1, 0)), "Quiz Hour", "1"));
            string[][] series = Schedules();
            // The series flag "1" is expected to give three Quiz Hour occurrences on service 1.
            Assert.Equal(3, series.Length);
            Assert.True(library.DeleteMCESchedule(series[1][5]));
            Assert.True(library.DeleteMCESchedule(series[2][5]));
            Assert.Single(Schedules());

            Assert.Equal("", library.AddMCEEpgSchedule("2", UtcAt(Records.GuideStart(3, 1, 1)), "Quiz Hour", "1"));

            // Adding the series again at the second entry's start brings back only that
            // occurrence; the third stays cancelled.
            Assert.Equal(new[] { series[0][1], series[1][1] }, Schedules().Select(s => s[1]));
        }

        [Fact]
        public void DeleteCancelsOneOccurrenceOrTheWholeRequestWithTheLastLiveOne()
        {
            DateTime start = DateTime.UtcNow.AddHours(6);
            // This sets the bits for the start's weekday and the day after. A Tuesday start (day
            // 2) gives 4 | 8 = 12, a Saturday start gives 64 | 1 = 65, and either way there are
            // two occurrences.
            int days = (1 << (int)start.DayOfWeek) | (1 << (int)start.AddDays(1).DayOfWeek);
            library.AddMCESchedule("9", UtcAt(start), "30", days.ToString());
            string[][] series = Schedules();
            Assert.Equal(2, series.Length);

            Assert.True(library.DeleteMCESchedule(series[0][5]));
            // Deleting an occurrence that is already cancelled still returns true while its
            // request lives.
            Assert.True(library.DeleteMCESchedule(series[0][5]));
            Assert.Single(Schedules());
            // This cancels the last live occurrence, which removes the whole request, so both ids
            // are unknown afterwards.
            Assert.True(library.DeleteMCESchedule(series[1][5]));

            Assert.Empty(Schedules());
            Assert.False(library.DeleteMCESchedule(series[1][5]));
            Assert.False(library.DeleteMCESchedule(series[0][5]));
        }

        [Fact]
        public void RawGuideLookUpsReadTheGuide()
        {
            DataSet entry = library.SqlCommand("select starttime from scheduleentries where program = 1 and service = 1");
            DateTime start = (DateTime)entry.Tables[0].Rows[0][0];

            Assert.Equal("Morning News", library.GetTitle("1", start));
            Assert.Equal("Headlines of the day", library.GetDescription("1", start));
            // The title is found only at an entry's exact start; one minute later the result is
            // empty.
            Assert.Equal("", library.GetTitle("1", start.AddMinutes(1)));
        }
    }
}
