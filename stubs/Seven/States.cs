// Stand-in for the Windows 7 scheduler's names (Microsoft.MediaCenter.TV.Scheduling): its states,
// results, policy and exceptions, its list of requests, and how it differs from the Vista one.
using System;
using System.Collections.Generic;
using StandIns;

namespace Microsoft.MediaCenter.TV.Scheduling
{
    [Flags]
    public enum ScheduleEventStates
    {
        WillOccur = 1,
        IsOccurring = 2,
        HasOccurred = 4,
        Deleted = 8,
        Conflict = 16,
        Alternate = 32
    }

    public enum CreateScheduleRequestResult
    {
        Success,
        Conflict
    }

    public enum ConflictResolutionPolicy
    {
        AskUser
    }

    public class EventScheduleException : Exception
    {
        public EventScheduleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ExtendedPropertyExceededLimitException : Exception
    {
    }

    public partial class EventSchedule
    {
        public ICollection<ScheduleRequest> GetScheduleRequests()
        {
            return Recorder.AllRequests().ConvertAll(delegate (RecordingRequest request) { return new ScheduleRequest(request); });
        }
    }

    static class Scheduler
    {
        internal static ScheduleEventStates State(RecordingState state)
        {
            switch (state)
            {
                case RecordingState.Pending: return ScheduleEventStates.WillOccur;
                case RecordingState.Recording: return ScheduleEventStates.IsOccurring;
                case RecordingState.Finished: return ScheduleEventStates.HasOccurred;
                case RecordingState.Cancelled: return ScheduleEventStates.Deleted;
                default: return ScheduleEventStates.Conflict;
            }
        }

        internal static bool ChecksConflicts(ConflictResolutionPolicy policy)
        {
            return true;
        }

        internal static CreateScheduleRequestResult Result(bool inConflict)
        {
            return inConflict ? CreateScheduleRequestResult.Conflict : CreateScheduleRequestResult.Success;
        }

        internal static CreateScheduleRequestResult Failed(Exception ex)
        {
            throw new EventScheduleException(ex.Message, ex);
        }

        internal static ScheduleEvent Unknown(string id)
        {
            return null;
        }
    }
}
