/*
 * Guide provider with no data: schedule queries always return an empty list and current-schedule
 * queries return null, the same results FijiEPGProvider gives for an unknown service.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Store;

namespace MCEClassLibrary
{
    class NullEPGProvider : IEPGProvider
    {
        public List<ScheduleInfo> GetSchedules(string serviceId, DateTime startTime, DateTime endTime)
        {
            return new List<ScheduleInfo>(0);
        }

        public ScheduleInfo GetCurrentSchedule(string serviceId)
        {
            return null;
        }
    }
}
