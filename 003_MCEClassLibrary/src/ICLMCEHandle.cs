/*
 * Declares the COM-visible, late-bound (IDispatch) contract that COM clients use to drive Media
 * Center scheduling, guide and channel lookups, and recording paths. Times, durations and most
 * results cross the boundary as strings, while delete, record and current-program calls report a
 * bool.
 */
using System;
using System.Runtime.InteropServices;

namespace MCEClassLibrary
{
    /// <summary>
    /// Interface for accessing the Media Center SDK
    /// </summary>
    [Guid("96C24F6B-8E33-4bb2-99A2-F386C9F8B230"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICLMCEHandle
    {
        /// <summary>
        /// Only this member has an explicit dispatch id; the others get ids assigned automatically.
        /// </summary>
        [DispId(1)]
        bool DeleteMCESchedule(string scheduleEventId);

        string AddMCESchedule(string channelNumber, string startTime, string duration, string repeatMode);

        string AddMCEEpgSchedule(string id, string StartTime, string ProgramTitle, string RepeatMode);

        string GetMCESchedule(string startTime, string endTime);

        string GetMCEEPG(string serviceId, string startTime, string endTime);

        string GetMCEchannellist();

        bool RecordCurrentProgram(string channelIndex);

        bool GetCurrentProgramData(string serviceId, out string channelNumber, out string programTitle, out string programTime);

        string GetRecordingScheduleId();

        string GetScheduleRecordPath(string scheduleEventId);

        string GetLiveTvRecordPath();

        string GetApproachingSchedule();
    }
}
