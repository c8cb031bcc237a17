// Stand-in for the Vista scheduler's names (Microsoft.MediaCenter.TV.Scheduling): its states,
// results and policies, and how it differs from the Windows 7 one.
using System;
using StandIns;

namespace Microsoft.MediaCenter.TV.Scheduling
{
    [Flags]
    public enum ScheduleEventStates
    {
        Requested = 1,
        Scheduled = 2,
        Completed = 4,
        Cancelled = 8,
        Aborted = 16,
        Executing = 32,
        Finalizing = 64,
        Invalid = 128
    }

    public enum CreateScheduleRequestResult
    {
        Succeeded,
        SucceededWithConflicts,
        Failed
    }

    public enum ConflictResolutionPolicy
    {
        Standard,
        Force
    }

    static class Scheduler
    {
        internal static ScheduleEventStates State(RecordingState state)
        {
            switch (state)
            {
                case RecordingState.Recording: return ScheduleEventStates.Scheduled;
                case RecordingState.Finished: return ScheduleEventStates.Completed;
                case RecordingState.Cancelled: return ScheduleEventStates.Cancelled;
                default: return ScheduleEventStates.Requested;
            }
        }

        internal static bool ChecksConflicts(ConflictResolutionPolicy policy)
        {
            return policy != ConflictResolutionPolicy.Force;
        }

        internal static CreateScheduleRequestResult Result(bool inConflict)
        {
            return inConflict ? CreateScheduleRequestResult.SucceededWithConflicts : CreateScheduleRequestResult.Succeeded;
        }

        internal static CreateScheduleRequestResult Failed(Exception ex)
        {
            return CreateScheduleRequestResult.Failed;
        }

        internal static ScheduleEvent Unknown(string id)
        {
            throw new ArgumentException("No schedule event " + id);
        }
    }
}
