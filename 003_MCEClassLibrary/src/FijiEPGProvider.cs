/*
 * Reads program guide data from the Media Center object store and turns it into ScheduleInfo
 * records. Both public methods first resolve a service id to a Service by scanning every service
 * in a newly opened store, then map each ScheduleEntry through GetScheduleInfo. An unknown id
 * gives an empty list or null instead of an exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Store;

namespace MCEClassLibrary
{
    class FijiEPGProvider : IEPGProvider
    {
        public List<ScheduleInfo> GetSchedules(string serviceId, DateTime startTime, DateTime endTime)
        {
            List<ScheduleInfo> scheduleList = new List<ScheduleInfo>();
            Service service = GetServiceFromId(serviceId);
            // An unknown service id falls through to an empty list, never null.
            if (service != null)
            {
                foreach (ScheduleEntry schedule in service.GetScheduleEntriesBetween(startTime, endTime))
                {
                    scheduleList.Add(GetScheduleInfo(schedule));
                }
            }

            return scheduleList;
        }

        public ScheduleInfo GetCurrentSchedule(string serviceId)
        {
            ScheduleInfo scheduleInfo = null;
            Service service = GetServiceFromId(serviceId);
            if (service != null)
            {
                // The store is queried with the current time converted to UTC; null comes back
                // when no entry is found for that moment.
                ScheduleEntry scheduleEntry = service.GetScheduleEntryAt(DateTime.Now.ToUniversalTime());
                if (scheduleEntry != null)
                {
                    scheduleInfo = GetScheduleInfo(scheduleEntry);
                }
            }

            return scheduleInfo;
        }

        protected Service GetServiceFromId(string serviceId)
        {
            Service service = null;
            // A new store handle and service collection are created on every lookup, so each call
            // repeats a full linear scan.
            Services listOfServices = new Services(ObjectStore.Open());
            foreach (Service currentService in listOfServices)
            {
                // This is exact, case-sensitive string equality, and the first matching service
                // wins.
                if (currentService.GetUIdValue() == serviceId)
                {
                    service = currentService;

                    break;
                }
            }

            return service;
        }

        protected ScheduleInfo GetScheduleInfo(ScheduleEntry scheduleEntry)
        {
            ScheduleInfo scheduleInfo = new ScheduleInfo();
            scheduleInfo.ProgramTitle = scheduleEntry.Program.Title;
            scheduleInfo.ProgramDescription = scheduleEntry.Program.Description;
            scheduleInfo.ProgramEpisodeNumber = scheduleEntry.Program.EpisodeNumber;
            scheduleInfo.StartTime = scheduleEntry.StartTime;
            scheduleInfo.EndTime = scheduleEntry.EndTime;
            // Each keyword is appended with a trailing comma; for example, News and Sport give
            // "News,Sport,".
            foreach(Keyword keyword in scheduleEntry.Program.Keywords)
            {
                scheduleInfo.ProgramKeywords += keyword.Word + ",";
            }

            // This drops that final comma, giving "News,Sport"; with no keywords the field stays
            // empty and is left as it is.
            if (scheduleInfo.ProgramKeywords != string.Empty)
            {
                scheduleInfo.ProgramKeywords = scheduleInfo.ProgramKeywords.Substring(0,scheduleInfo.ProgramKeywords.Length - 1);
            }

            return scheduleInfo;
        }
    }
}
