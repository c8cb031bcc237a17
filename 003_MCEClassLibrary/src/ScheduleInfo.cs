/*
 * Carries one program's title, description, episode number, keywords and times; times left unset
 * stay DateTime.MinValue and strings start empty.
 */
using System;

namespace MCEClassLibrary
{
    public class ScheduleInfo
    {
        public int ProgramEpisodeNumber = 0;
        public string ProgramTitle = string.Empty;
        public string ProgramDescription = string.Empty;
        public string ProgramKeywords = string.Empty;
        public DateTime StartTime = DateTime.MinValue;
        public DateTime EndTime = DateTime.MinValue;

        public ScheduleInfo()
        {
        }
    }
}
