// Stand-in for Media Center's recorder: the one core that the XP, Vista and Windows 7 scheduling
// stand-ins share. It turns click-to-record requests into recordings over the guide file, keeps
// them for the whole process, checks them against its single tuner and moves their states with
// the clock on its own thread. It records no video: a recording's file is an empty file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

namespace StandIns
{
    public enum RecordingState
    {
        Pending,
        Recording,
        Finished,
        Cancelled,
        Conflict
    }

    public class Recording
    {
        public int Id;
        public RecordingRequest Request;
        public string ChannelNumber;
        public string ServiceId;
        public string CallSign;
        public DateTime StartTime;
        public DateTime EndTime;
        public string Title = string.Empty;
        public string Description = string.Empty;
        public string FileName;
        public RecordingState State;
        public List<Recording> Conflicts = new List<Recording>();
    }

    public class RecordingRequest
    {
        public string OriginatorId;
        public bool IsRecurring;
        public List<Recording> Recordings = new List<Recording>();
    }

    public class StateChange
    {
        public Recording Recording;
        public RecordingState PreviousState;
        public RecordingState NewState;
    }

    public static class Recorder
    {
        const string RequestNamespace = "urn:schemas-microsoft-com:ehome:clicktorecord";
        static readonly object Gate = new object();
        static readonly List<RecordingRequest> Requests = new List<RecordingRequest>();
        static readonly List<StateChange> Changes = new List<StateChange>();
        static int lastId;
        static Thread clock;

        /// <summary>
        /// Raised on the recorder's thread with the changes since the last time it was raised.
        /// </summary>
        public static event Action<StateChange[]> StateChanged;

        /// <summary>
        /// Creates a request from clickToRecord XML. Start times are local when localTimes is set,
        /// else UTC. With checkConflicts, a recording overlapping one that will record or is
        /// recording is created in conflict. Throws when no channel or guide entry matches.
        /// </summary>
        public static RecordingRequest Submit(XmlReader xml, bool localTimes, bool checkConflicts, string originatorId)
        {
            XmlDocument document = new XmlDocument();
            document.Load(xml);
            XmlElement record = (XmlElement)document.GetElementsByTagName("programRecord", RequestNamespace)[0];
            if (record == null)
            {
                throw new ArgumentException("The request has no programRecord");
            }
            string channelNumber = Key(record, "service");
            string title = Key(record, "program");
            DateTime startTime = DateTime.Parse(Key(record, "airing"), CultureInfo.InvariantCulture);
            startTime = localTimes ? DateTime.SpecifyKind(startTime, DateTimeKind.Local).ToUniversalTime() : DateTime.SpecifyKind(startTime, DateTimeKind.Utc);

            DataTable services = GuideFile.Query("select services.identifier, services.id, services.callsign from servicelineups, services where services.identifier = servicelineups.service and servicelineups.isavailable = 1 and servicelineups.displayednumber = @p0", channelNumber);
            if (services.Rows.Count == 0)
            {
                throw new ArgumentException("No channel " + channelNumber);
            }
            DataRow service = services.Rows[0];
            DataTable entries = GuideFile.Query("select scheduleentries.starttime, scheduleentries.endtime, programs.title, programs.description from scheduleentries, programs where programs.identifier = scheduleentries.program and scheduleentries.service = @p0 order by scheduleentries.starttime", service[0]);

            RecordingRequest request = new RecordingRequest();
            request.OriginatorId = originatorId;
            request.IsRecurring = record.GetAttribute("isRecurring") == "true";
            List<DateTime[]> airings = title == null ? ManualAirings(record, startTime, localTimes, request.IsRecurring) : GuideAirings(entries, title, startTime, request.IsRecurring);

            lock (Gate)
            {
                foreach (DateTime[] airing in airings)
                {
                    Recording recording = new Recording();
                    recording.Id = ++lastId;
                    recording.Request = request;
                    recording.ChannelNumber = channelNumber;
                    recording.ServiceId = service[1].ToString();
                    recording.CallSign = service[2].ToString();
                    recording.StartTime = airing[0];
                    recording.EndTime = airing[1];
                    foreach (DataRow entry in entries.Rows)
                    {
                        if (GuideFile.Utc(entry[0]) <= recording.StartTime && GuideFile.Utc(entry[1]) > recording.StartTime)
                        {
                            recording.Title = entry[2].ToString();
                            recording.Description = entry[3].ToString();
                        }
                    }
                    foreach (Recording other in AllLocked())
                    {
                        if (checkConflicts && (other.State == RecordingState.Pending || other.State == RecordingState.Recording) && other.StartTime < recording.EndTime && recording.StartTime < other.EndTime)
                        {
                            recording.Conflicts.Add(other);
                        }
                    }
                    recording.State = recording.Conflicts.Count > 0 ? RecordingState.Conflict : RecordingState.Pending;
                    request.Recordings.Add(recording);
                    if (request.Recordings.Count == 1)
                    {
                        Requests.Add(request);
                    }
                }
                StartClock();
            }
            return request;
        }

        static string Key(XmlElement record, string part)
        {
            XmlNodeList parts = record.GetElementsByTagName(part, RequestNamespace);
            return parts.Count == 0 ? null : parts[0].InnerText.Trim();
        }

        /// <summary>
        /// programDuration minutes from the start; a recurring request has one airing per day set
        /// in daysOfWeek (bit 0 Sunday) over the next seven days.
        /// </summary>
        static List<DateTime[]> ManualAirings(XmlElement record, DateTime startTime, bool localTimes, bool recurring)
        {
            int minutes = Convert.ToInt32(record.GetAttribute("programDuration"), CultureInfo.InvariantCulture);
            int days = recurring ? Convert.ToInt32(record.GetAttribute("daysOfWeek"), CultureInfo.InvariantCulture) : 0;
            List<DateTime[]> airings = new List<DateTime[]>();
            for (int day = 0; day < (recurring ? 7 : 1); ++day)
            {
                DateTime start = startTime.AddDays(day);
                DayOfWeek dayOfWeek = (localTimes ? start.ToLocalTime() : start).DayOfWeek;
                if (!recurring || (days & (1 << (int)dayOfWeek)) != 0)
                {
                    airings.Add(new DateTime[] { start, start.AddMinutes(minutes) });
                }
            }
            return airings;
        }

        /// <summary>
        /// The guide entry with this title and start; a recurring request takes every entry of the
        /// title on the channel.
        /// </summary>
        static List<DateTime[]> GuideAirings(DataTable entries, string title, DateTime startTime, bool recurring)
        {
            List<DateTime[]> airings = new List<DateTime[]>();
            bool matched = false;
            foreach (DataRow entry in entries.Rows)
            {
                if (entry[2].ToString() == title)
                {
                    DateTime start = GuideFile.Utc(entry[0]);
                    matched |= start == startTime;
                    if (recurring || start == startTime)
                    {
                        airings.Add(new DateTime[] { start, GuideFile.Utc(entry[1]) });
                    }
                }
            }
            if (!matched)
            {
                throw new ArgumentException("No guide entry " + title + " at " + startTime);
            }
            return airings;
        }

        public static List<Recording> All()
        {
            lock (Gate)
            {
                return AllLocked();
            }
        }

        static List<Recording> AllLocked()
        {
            List<Recording> recordings = new List<Recording>();
            foreach (RecordingRequest request in Requests)
            {
                recordings.AddRange(request.Recordings);
            }
            return recordings;
        }

        public static List<RecordingRequest> AllRequests()
        {
            lock (Gate)
            {
                return new List<RecordingRequest>(Requests);
            }
        }

        /// <summary>
        /// The recording with this id, or null.
        /// </summary>
        public static Recording Find(int id)
        {
            return All().Find(delegate (Recording recording) { return recording.Id == id; });
        }

        /// <summary>
        /// Ends a recording; it stays listed in its cancelled state.
        /// </summary>
        public static void Cancel(Recording recording)
        {
            lock (Gate)
            {
                SetState(recording, RecordingState.Cancelled);
                Monitor.PulseAll(Gate);
            }
        }

        /// <summary>
        /// Ends a recording and drops it from the schedule.
        /// </summary>
        public static void Remove(Recording recording)
        {
            lock (Gate)
            {
                Cancel(recording);
                recording.Request.Recordings.Remove(recording);
                if (recording.Request.Recordings.Count == 0)
                {
                    Requests.Remove(recording.Request);
                }
            }
        }

        /// <summary>
        /// Ends every recording of the request and drops them all from the schedule.
        /// </summary>
        public static void CancelRequest(RecordingRequest request)
        {
            lock (Gate)
            {
                foreach (Recording recording in request.Recordings)
                {
                    Cancel(recording);
                }
                Requests.Remove(request);
            }
        }

        /// <summary>
        /// Empties the schedule, as for a new host.
        /// </summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Requests.Clear();
                Changes.Clear();
            }
        }

        static void SetState(Recording recording, RecordingState state)
        {
            if (recording.State != state && recording.State != RecordingState.Cancelled)
            {
                StateChange change = new StateChange();
                change.Recording = recording;
                change.PreviousState = recording.State;
                change.NewState = state;
                recording.State = state;
                Changes.Add(change);
            }
        }

        static void StartClock()
        {
            if (clock == null)
            {
                clock = new Thread(Run);
                clock.IsBackground = true;
                clock.Start();
            }
        }

        /// <summary>
        /// Once a second, or at once after a cancel: pending recordings start at their start,
        /// recordings finish at their end, and the changes are raised outside the lock.
        /// </summary>
        static void Run()
        {
            while (true)
            {
                StateChange[] changes;
                lock (Gate)
                {
                    if (Changes.Count == 0)
                    {
                        Monitor.Wait(Gate, 1000);
                    }
                    DateTime now = DateTime.UtcNow;
                    foreach (Recording recording in AllLocked())
                    {
                        if (recording.State == RecordingState.Pending && recording.StartTime <= now)
                        {
                            recording.FileName = Path.Combine(Path.Combine(Path.GetTempPath(), "Recorded TV"), recording.ChannelNumber + "_" + recording.StartTime.ToString("yyyyMMdd_HHmmss") + ".dvr-ms");
                            Directory.CreateDirectory(Path.GetDirectoryName(recording.FileName));
                            File.Create(recording.FileName).Close();
                            SetState(recording, RecordingState.Recording);
                        }
                        else if (recording.State == RecordingState.Recording && recording.EndTime <= now)
                        {
                            SetState(recording, RecordingState.Finished);
                        }
                    }
                    changes = Changes.ToArray();
                    Changes.Clear();
                }
                Action<StateChange[]> handler = StateChanged;
                if (changes.Length > 0 && handler != null)
                {
                    try
                    {
                        handler(changes);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[Recorder][Run] " + ex);
                    }
                }
            }
        }
    }
}
