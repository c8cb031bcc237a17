// Stand-in for the Windows 7 guide store (Microsoft.MediaCenter.Store.ObjectStore and the
// Microsoft.MediaCenter.Guide services, entries, programs and keywords) over the guide file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Microsoft.MediaCenter.Store;
using StandIns;

namespace Microsoft.MediaCenter.Store
{
    public class ObjectStore
    {
        public static ObjectStore Open()
        {
            return new ObjectStore();
        }
    }
}

namespace Microsoft.MediaCenter.Guide
{
    public class Services : IEnumerable<Service>
    {
        public Services(ObjectStore store)
        {
        }

        public IEnumerator<Service> GetEnumerator()
        {
            foreach (DataRow row in GuideFile.Query("select identifier, id from services order by identifier").Rows)
            {
                yield return new Service(row[0], row[1].ToString());
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Service
    {
        readonly object identifier;
        readonly string id;

        internal Service(object identifier, string id)
        {
            this.identifier = identifier;
            this.id = id;
        }

        public string GetUIdValue()
        {
            return id;
        }

        /// <summary>
        /// The entries overlapping the UTC window, in order of start.
        /// </summary>
        public IEnumerable<ScheduleEntry> GetScheduleEntriesBetween(DateTime startTime, DateTime endTime)
        {
            List<ScheduleEntry> entries = new List<ScheduleEntry>();
            foreach (DataRow row in GuideFile.Query("select starttime, endtime, identifier, title, description, episodenumber from scheduleentries, programs where programs.identifier = scheduleentries.program and scheduleentries.service = @p0 order by starttime", identifier).Rows)
            {
                ScheduleEntry entry = new ScheduleEntry(row);
                if (entry.StartTime < endTime && entry.EndTime > startTime)
                {
                    entries.Add(entry);
                }
            }
            return entries;
        }

        /// <summary>
        /// The entry covering the UTC time, or null.
        /// </summary>
        public ScheduleEntry GetScheduleEntryAt(DateTime time)
        {
            foreach (ScheduleEntry entry in GetScheduleEntriesBetween(time, time.AddTicks(1)))
            {
                return entry;
            }
            return null;
        }
    }

    public class ScheduleEntry
    {
        public readonly Program Program;
        public readonly DateTime StartTime;
        public readonly DateTime EndTime;

        internal ScheduleEntry(DataRow row)
        {
            StartTime = GuideFile.Utc(row[0]);
            EndTime = GuideFile.Utc(row[1]);
            Program = new Program(row);
        }
    }

    public class Program
    {
        public readonly string Title;
        public readonly string Description;
        public readonly int EpisodeNumber;
        public readonly List<Keyword> Keywords = new List<Keyword>();

        internal Program(DataRow row)
        {
            Title = row[3].ToString();
            Description = row[4].ToString();
            EpisodeNumber = Convert.ToInt32(row[5]);
            foreach (DataRow genre in GuideFile.Query("select genres.name from programgenres, genres where genres.identifier = programgenres.genre and programgenres.identifier = @p0", row[2]).Rows)
            {
                Keywords.Add(new Keyword(genre[0].ToString()));
            }
        }
    }

    public class Keyword
    {
        public readonly string Word;

        internal Keyword(string word)
        {
            Word = word;
        }
    }
}
