/*
 * Abstracts guide lookups by service id, so FijiEPGProvider and NullEPGProvider can be used
 * interchangeably.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Store;

namespace MCEClassLibrary
{
    interface IEPGProvider
    {
        List<ScheduleInfo> GetSchedules(string serviceId, DateTime startTime, DateTime endTime);
        ScheduleInfo GetCurrentSchedule(string serviceId);
    }
}
