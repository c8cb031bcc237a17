// Stand-in for Media Center's scheduler (Microsoft.MediaCenter.TV.Scheduling) over the shared
// recorder core, with start times in UTC. The Vista and Windows 7 stand-ins both compile this
// file; each names its states and results, and its few differences, in its own Scheduler class.
using System;
using System.Collections.Generic;
using System.Xml;
using StandIns;

namespace Microsoft.MediaCenter.TV.Scheduling
{
    public class ScheduleEventChange
    {
        public string ScheduleEventId;
        public ScheduleEventStates PreviousState;
        public ScheduleEventStates NewState;
    }

    public class ScheduleEventChangedEventArgs : EventArgs
    {
        public ScheduleEventChange[] Changes;
    }

    public partial class EventSchedule
    {
        public delegate void EventStateChangedEventHandler(object sender, ScheduleEventChangedEventArgs e);

        EventStateChangedEventHandler stateChanged;

        /// <summary>
        /// Raised on the recorder's thread for every state change of any schedule event.
        /// </summary>
        public event EventStateChangedEventHandler ScheduleEventStateChanged
        {
            add
            {
                if (stateChanged == null)
                {
                    Recorder.StateChanged += OnRecorderStateChanged;
                }
                stateChanged += value;
            }
            remove
            {
                stateChanged -= value;
                if (stateChanged == null)
                {
                    Recorder.StateChanged -= OnRecorderStateChanged;
                }
            }
        }

        void OnRecorderStateChanged(StateChange[] changes)
        {
            ScheduleEventChangedEventArgs args = new ScheduleEventChangedEventArgs();
            args.Changes = new ScheduleEventChange[changes.Length];
            for (int i = 0; i < changes.Length; ++i)
            {
                args.Changes[i] = new ScheduleEventChange();
                args.Changes[i].ScheduleEventId = changes[i].Recording.Id.ToString();
                args.Changes[i].PreviousState = Scheduler.State(changes[i].PreviousState);
                args.Changes[i].NewState = Scheduler.State(changes[i].NewState);
            }
            EventStateChangedEventHandler handler = stateChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        public CreateScheduleRequestResult CreateScheduleRequest(XmlReader request, ConflictResolutionPolicy policy, string originatorId, out ScheduleRequest scheduleRequest)
        {
            scheduleRequest = null;
            RecordingRequest created;
            try
            {
                created = Recorder.Submit(request, false, Scheduler.ChecksConflicts(policy), originatorId);
            }
            catch (Exception ex)
            {
                return Scheduler.Failed(ex);
            }
            scheduleRequest = new ScheduleRequest(created);
            return Scheduler.Result(created.Recordings.Exists(delegate (Recording recording) { return recording.State == RecordingState.Conflict; }));
        }

        /// <summary>
        /// The events overlapping the window whose state is in the mask.
        /// </summary>
        public ICollection<ScheduleEvent> GetScheduleEvents(DateTime startTime, DateTime endTime, ScheduleEventStates states)
        {
            List<ScheduleEvent> events = new List<ScheduleEvent>();
            foreach (Recording recording in Recorder.All())
            {
                if (recording.StartTime < endTime && recording.EndTime > startTime && (Scheduler.State(recording.State) & states) != 0)
                {
                    events.Add(new ScheduleEvent(recording));
                }
            }
            return events;
        }

        public ScheduleEvent GetScheduleEventWithId(string id)
        {
            int number;
            Recording recording = int.TryParse(id, out number) ? Recorder.Find(number) : null;
            return recording != null ? new ScheduleEvent(recording) : Scheduler.Unknown(id);
        }
    }

    public class ScheduleEvent
    {
        readonly Recording recording;

        internal ScheduleEvent(Recording recording)
        {
            this.recording = recording;
        }

        public string Id { get { return recording.Id.ToString(); } }
        public ScheduleEventStates State { get { return Scheduler.State(recording.State); } }
        public DateTime StartTime { get { return recording.StartTime; } }
        public DateTime EndTime { get { return recording.EndTime; } }

        public ScheduleRequest GetScheduleRequest()
        {
            return new ScheduleRequest(recording.Request);
        }

        public void Cancel()
        {
            Recorder.Cancel(recording);
        }

        public ICollection<ScheduleEvent> GetConflictingScheduleEvents()
        {
            return recording.Conflicts.ConvertAll(delegate (Recording conflict) { return new ScheduleEvent(conflict); });
        }

        public object GetExtendedProperty(string name)
        {
            switch (name)
            {
                case "ServiceID": return recording.ServiceId;
                case "ChannelID": return recording.ChannelNumber;
                case "Title": return recording.Title;
                case "Description": return recording.Description;
                case "FileName": return recording.FileName;
                default: return null;
            }
        }
    }

    public class ScheduleRequest
    {
        readonly RecordingRequest request;

        internal ScheduleRequest(RecordingRequest request)
        {
            this.request = request;
        }

        public string OriginatorId { get { return request.OriginatorId; } }

        public ICollection<ScheduleEvent> GetScheduleEvents()
        {
            return new List<Recording>(request.Recordings).ConvertAll(delegate (Recording recording) { return new ScheduleEvent(recording); });
        }

        /// <summary>
        /// Cancels every event of the request and drops them all from the schedule.
        /// </summary>
        public void Cancel()
        {
            Recorder.CancelRequest(request);
        }

        public object GetExtendedProperty(string name)
        {
            return name == "RequestType" ? (request.IsRecurring ? "Series" : "OneTime") : null;
        }
    }
}
