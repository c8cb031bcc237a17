/*
 * Wraps the Media Center scheduling and guide libraries for COM callers, so they can add, delete
 * and list recordings, read the channel lineup and guide data, and poll for the recording that is
 * running or about to start. Results go back as strings of quoted fields, with each record ended
 * by a semicolon. Each record request is built by writing a clicktorecord XML document to one
 * fixed file under the common application data folder, then reading that file back into
 * EventSchedule.CreateScheduleRequest. The id of the current live-streaming event and the registry
 * values LiveStreaming, CurrentRecordPath and CurrentRecordError are shared between the add
 * methods, the polling method and the state-change handler. The handler signals two named global
 * events when that event starts, fails or finishes. Adding schedules, recording the current
 * program, polling and the state-change handler all lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Microsoft.Win32;
using System.Runtime.InteropServices;
using Microsoft.MediaCenter.TV.Scheduling;
using System.Threading;
using System.Diagnostics;

namespace MCEClassLibrary
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach the object only through the interfaces it
    /// implements, here ICLMCEHandle, and create it by the ProgId or Guid given.
    /// </summary>
    [ProgId("MCEClassLibrary.CMCEClassLibrary"),
    Guid("BF18C405-D7EA-4678-9C0F-B6ABCB1DC500"), 
     ClassInterface(ClassInterfaceType.None)]
    public class CMCEClassLibrary : ICLMCEHandle
    {
        /// <summary>
        /// One scheduler instance serves every query and cancel here, and the constructor
        /// subscribes to its state-change event; GetNearestScheduleEvent is the one method that
        /// builds its own.
        /// </summary>
        protected EventSchedule _EventSchedule = new EventSchedule();
        /// <summary>
        /// Used in two ways: as the originator id of requests made by AddMCESchedule, which
        /// ClearLiveStreamingSchedule matches on, and as the registry value name whose "1" or "0"
        /// marks live streaming on or off.
        /// </summary>
        protected const string _LiveStreamingTag = "LiveStreaming";
        protected string _Id;
        /// <summary>
        /// Id of the event created by the last successful AddMCESchedule; the state-change handler
        /// compares each change against it, and it is set back to null when that event fails,
        /// completes or is stopped, or when RecordCurrentProgram hands over to an event that is
        /// already running.
        /// </summary>
        protected string _CurrentScheduleEventId;
        /// <summary>
        /// Length of every look-ahead window in days, for example now through now plus 21 days in
        /// GetMCESchedule, GetApproachingSchedule and GetNearestScheduleEvent.
        /// </summary>
        protected double _MaxEpgRange = 21.0f;
        protected IntPtr _NextScheduleEvent = IntPtr.Zero;
        protected IntPtr _NextScheduleEvent2 = IntPtr.Zero;
        /// <summary>
        /// Named, auto-reset events: each Set releases one waiter from any process that opens the
        /// same name and then resets, so a signal is not kept for a second waiter.
        /// </summary>
        protected EventWaitHandle _TriggerStreamingEventHandle;
        protected EventWaitHandle _TriggerReRequestEventHandle;

        /// <summary>
        /// Caches of title and description per event id, filled on the first lookup in
        /// GetScheduleEventExtraInformation and never cleared, so the first value read for an id is
        /// what later calls return.
        /// </summary>
        protected Dictionary<string, string> _ScheduleEventIdToTitle = (new Dictionary<string, string>());
        protected Dictionary<string, string> _ScheduleEventIdToDescription = (new Dictionary<string, string>());

        /// <summary>
        /// Guide data for GetMCEEPG and GetCurrentProgramData comes only through this provider.
        /// </summary>
        internal IEPGProvider _EPGProvider = new FijiEPGProvider();
        /// <summary>
        /// Seconds that TriggerStreaming sleeps before signalling when an event has just started;
        /// read once, in the constructor.
        /// </summary>
        protected int _WaitForRecordingTime;

        public CMCEClassLibrary()
        {
            // The current local time as text serves only to tell instances apart in the trace
            // output.
            _Id = DateTime.Now.ToString();
            Trace.WriteLine("[CMCEClassLibrary][CMCEClassLibrary] Build = Fiji, Id = " + _Id);

            // Subscribed before the named events exist; the handler calls TriggerStreaming and
            // TriggerReRequest, which use them.
            _EventSchedule.ScheduleEventStateChanged += new EventSchedule.EventStateChangedEventHandler(OnScheduleEventStateChanged);
            // The "Global\" prefix puts the event in the global namespace, so processes in other
            // sessions open the same object by this name.
            _TriggerStreamingEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\MCENextSchedule");
            _TriggerReRequestEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\MCENextScheduleGo");

            // Precondition: the registry key under HKLM must already exist, because the key that
            // OpenSubKey returns is used without a null check, so a missing key makes the
            // constructor throw.
            _WaitForRecordingTime = GetWaitForRecordingTime();
            Trace.WriteLine("[CMCEClassLibrary][CMCEClassLibrary] WaitForRecordingTime = " + _WaitForRecordingTime + " sec(s)");
        }

        /// <summary>
        /// Only writes a trace line; it releases neither the event handles nor the scheduler
        /// subscription.
        /// </summary>
        ~CMCEClassLibrary()
        {
            Trace.WriteLine("[CMCEClassLibrary][~CMCEClassLibrary] Build = Fiji, Id = " + _Id);
        }

        /// <summary>
        /// Delete a ScheduleEvent with Specific Id
        /// </summary>
        /// <param name="scheduleEventId">Id of ScheduleEvent you want to delete</param>
        /// <returns>true for success</returns>
        /// <seealso cref="AddMCESchedule"/>
        public bool
        DeleteMCESchedule(String scheduleEventId)
        {
            Trace.WriteLine("[CMCEClassLibrary][DeleteMCESchedule] ScheduleEventId = " + scheduleEventId);
            Boolean bRet = false;
            try
            {
                // Any exception from the lookup, from the request or from a cancel ends up in the
                // catch, and the method then returns false.
                var scheduleEvent = _EventSchedule.GetScheduleEventWithId(scheduleEventId);
                var request = scheduleEvent.GetScheduleRequest();
                // Starts by assuming the whole request can be dropped; any other event of the same
                // request that is not in the Conflict or Alternate state clears this flag.
                Boolean cancelRequest = true;

                foreach (ScheduleEvent s in request.GetScheduleEvents())
                {
                    if ((s.State != ScheduleEventStates.Conflict) &&
                        (s.State != ScheduleEventStates.Alternate) &&
                        (s.Id != scheduleEvent.Id))
                    {
                        cancelRequest = false;
                    }
                }

                // Example: a request with events A, B and C, where B is a Conflict and C an
                // Alternate; deleting A cancels A and the request, but if C had been WillOccur
                // only A would be cancelled.
                if (cancelRequest)
                {
                    Trace.WriteLine("[CMCEClassLibrary][DeleteMCESchedule] Whole ScheduleRequest is deleted");
                    scheduleEvent.Cancel();
                    request.Cancel();
                }
                else
                {
                    Trace.WriteLine("[CMCEClassLibrary][DeleteMCESchedule] One of ScheduleEvents is deleted");
                    scheduleEvent.Cancel();
                }

                Trace.WriteLine("[CMCEClassLibrary][DeleteMCESchedule] OK");
                bRet = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[CMCEClassLibrary][DeleteMCESchedule] Failed, " + e.Message);
                bRet = false;
            }
            return (bRet);
        }

        /// <summary>
        /// Overwrites the shared request file on each call, so the caller must read it back before
        /// any other write; AddMCESchedule does both steps inside its lock.
        /// </summary>
        static void CreateManualRecordRequestXML(string channelNumber, string startTime, string duration, string repeatMode)
        {
            Trace.WriteLine("[CMCEClassLibrary][CreateManualRecordRequestXML] ChannelNumber = " + channelNumber + ", StartTime(UTC) = " + startTime + ", Duration = " + duration);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = ("   ");
            settings.NewLineOnAttributes = true;

            // The same fixed path is written by both XML builders and read by both request
            // creators, so two writers at once would overwrite each other's document.
            String RecordRequestXMLpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData ) + "\\NordeVel\\NordeVel Live\\example.xml";
            // Convert.ToInt32 gives 0 for a null string and throws for text that is not a number,
            // which the caller does not catch.
            int irepeatMode = Convert.ToInt32(repeatMode);
            XmlWriter writer = XmlWriter.Create(RecordRequestXMLpath, settings);

            writer.WriteStartDocument();
            writer.WriteStartElement("clickToRecord", "urn:schemas-microsoft-com:ehome:clicktorecord");
            writer.WriteStartElement("body");
            //manual recording
            writer.WriteStartElement("programRecord");
            writer.WriteAttributeString("programDuration", duration);
            // Only values from 1 through 127, numbers that fit in seven bits, add daysOfWeek and
            // mark the request recurring; 0, negatives and larger values give a single recording.
            if ((irepeatMode > 0) && (irepeatMode <= 127))
            {
                writer.WriteAttributeString("daysOfWeek", repeatMode);
                writer.WriteAttributeString("isRecurring", "true");
            }
            writer.WriteStartElement("service");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:service#mappedChannelNumber");
            writer.WriteAttributeString("match", "exact");
            // The channel key asks for an exact match on the mapped channel number, so the text
            // has to equal the lineup's channel number, such as "7" rather than "07".
            writer.WriteString(channelNumber);
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("airing");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:airing#starttime");
            // The start time goes in exactly as the caller gave it; RecordCurrentProgram passes
            // UTC in the form yyyy-MM-ddTHH:mm:00.
            writer.WriteString(startTime);
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }

        /// <summary>
        /// Add a Manual ScheduleEvent
        /// </summary>
        /// <param name="channelNumber">Number of Channel</param>
        /// <param name="startTime">StartTime(UTC)</param>
        /// <param name="duration">Duration, unit is 60 sec</param>
        /// <returns>Empty string for success, otherwise the conflicting ScheduleEvents</returns>
        /// <seealso cref="DeleteMCESchedule"/>
        public String
        AddMCESchedule(string channelNumber, string startTime, string duration, string repeatMode)
        {
            // Logged before the lock is taken, so a "Pre-IN" with no "IN" after it in the trace
            // shows a caller waiting on the lock.
            Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] Pre-IN");
            String strResult = "";

            // Lock
            lock (this)
            {
                Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] IN");

                // Writes the shared file, and the FileStream below reads it back; both run under
                // the lock so no other locked method can replace the file in between.
                CreateManualRecordRequestXML(channelNumber, startTime, duration, repeatMode);

                FileStream myFileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\NordeVel\\NordeVel Live\\example.xml", FileMode.Open, FileAccess.Read);

                XmlReader mXmlFile;
                mXmlFile = XmlReader.Create(myFileStream);
                ScheduleRequest createdRequest = null;
                CreateScheduleRequestResult mResult;
                try
                {
                    // AskUser leaves a conflicting request in place with a non-success result, so
                    // the else branch can read the conflicts and then cancel everything.
                    mResult = _EventSchedule.CreateScheduleRequest(
                                                          mXmlFile,  // XmlReader with manual Record XML configuration.
                                                          ConflictResolutionPolicy.AskUser,
                                                          _LiveStreamingTag,  // String originatorId
                                                          out createdRequest);

                    Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] CreateScheduleRequestResult = " + mResult);
                }
                finally
                {
                    mXmlFile.Close();
                    myFileStream.Close();
                }
                // On success the empty strResult is returned; on any other result the caller
                // receives the conflicting events as records instead.
                if (mResult == CreateScheduleRequestResult.Success)
                {
                    ICollection<ScheduleEvent> ScheduleEvents = createdRequest.GetScheduleEvents();

                    // Only the first event is used even when there are more, since the loop below
                    // breaks after one.
                    if (ScheduleEvents.Count != 1)
                    {
                        Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] Warning! GetScheduleEvents() return more than one ScheduleEvent(s), Count = " + ScheduleEvents.Count);
                    }

                    foreach (ScheduleEvent mEvent in ScheduleEvents)
                    {
                        // Once stored, this id is what the state-change handler watches for the
                        // start, error, completion and stop transitions.
                        _CurrentScheduleEventId = mEvent.Id;
                        Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] CurrentScheduleEventId = " + _CurrentScheduleEventId);

                        // MCE only record one schedule (just a limit of MCE)
                        RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        // Opens the key writable; as in the constructor, a missing key would throw
                        // here.
                        myKey.SetValue(_LiveStreamingTag, "1");
                        myKey.Close();
                        Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] LiveStreaming = 1");

                        break;
                    }
                }
                else
                {
                    {
                        // Reads createdRequest without a null check, so this branch relies on the
                        // scheduler returning a request even when the result is not Success.
                        foreach (ScheduleEvent mEvent in createdRequest.GetScheduleEvents())
                        {
                            foreach (ScheduleEvent conflictingEvent in mEvent.GetConflictingScheduleEvents())
                            {
                                string title, description, channelName;
                                // Reuses the channelNumber parameter as the out target, so from
                                // here on it holds the conflicting event's channel number and not
                                // the caller's value.
                                if (GetScheduleEventExtraInformation(conflictingEvent, out title, out description, out channelNumber, out channelName))
                                {
                                    // Applies the same escaping as ConvertToEscapeString, each
                                    // quote becoming three, for example ab"c becomes ab"""c, and
                                    // an empty string becomes a single space.
                                    title = title.Replace("\"", "\"\"\"");
                                    if (title.Length == 0)
                                    {
                                        title = " ";
                                    }

                                    description = description.Replace("\"", "\"\"\"");
                                    if (description.Length == 0)
                                    {
                                        description = " ";
                                    }

                                    DateTime startTimeLocal = conflictingEvent.StartTime.ToLocalTime();
                                    DateTime endTimeLocal = conflictingEvent.EndTime.ToLocalTime();

                                    Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] " + channelNumber + " " + channelName + ", " + startTimeLocal + " - " + endTimeLocal);
                                    // Six quoted fields per conflicting event: channel name, start
                                    // and end as file-time numbers, title, description and event
                                    // id, then a semicolon; unlike GetMCESchedule there is no
                                    // state field.
                                    strResult += "\"" + channelName + "\",\"" + startTimeLocal.ToFileTime().ToString() + "\",\"" + endTimeLocal.ToFileTime().ToString() + "\",\"" + title + "\",\"" + description + "\",\"" + conflictingEvent.Id + "\";";
                                }
                            }
                            // Each event is cancelled after its conflicts are read, because
                            // cancelling first could drop the conflict list.
                            mEvent.Cancel();
                        }
                        // Cancelling the request as well leaves nothing of the failed attempt in
                        // the schedule.
                        createdRequest.Cancel();
                        Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] Cancel ScheduleRequest");
                    }
                }
                Trace.WriteLine("[CMCEClassLibrary][AddMCESchedule] OUT");
            }
            return strResult;
        }

        /// <summary>
        /// Writes the same shared file as CreateManualRecordRequestXML, but this request picks the
        /// airing by channel, program title and start time and has no duration.
        /// </summary>
        protected void CreateEPGRecordRequestXML(string id, string StartTime, string ProgramTitle, string RepeatMode)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = ("   ");
            settings.NewLineOnAttributes = true;

            String RecordRequestXMLpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\NordeVel\\NordeVel Live\\example.xml";
            // Convert.ToInt16 throws OverflowException for values above 32767 or below -32768, and
            // this call has no catch around it.
            int irepeatMode = System.Convert.ToInt16(RepeatMode);
            XmlWriter writer = XmlWriter.Create(RecordRequestXMLpath, settings);

            writer.WriteStartDocument();
            writer.WriteStartElement("clickToRecord", "urn:schemas-microsoft-com:ehome:clicktorecord");
            writer.WriteStartElement("body");
            //epg recording (programRecord)
            writer.WriteStartElement("programRecord");
            // Any positive repeat mode marks the request recurring, without a daysOfWeek
            // attribute.
            if (irepeatMode > 0)
            {
                writer.WriteAttributeString("isRecurring", "true");
            }
            writer.WriteStartElement("service");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:service#mappedChannelNumber");
            writer.WriteAttributeString("match", "exact");
            // The id parameter is matched as the mapped channel number, not as a service id.
            writer.WriteString(id);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("program");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:program#title");
            writer.WriteAttributeString("match", "exact");
            // The title key also requires an exact match, so a title that differs in any way from
            // the guide entry matches no airing.
            writer.WriteString(ProgramTitle);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("airing");
            writer.WriteStartElement("key");
            writer.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:airing#starttime");
            writer.WriteString(StartTime);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndDocument();
            writer.Close();
        }

        public String
        AddMCEEpgSchedule(string id, string startTime, string programTitle, string repeatMode)
        {
            // Plain overload for COM callers: uses AskUser and discards the request.
            ScheduleRequest request = null;
            return AddMCEEpgSchedule(id, startTime, programTitle, repeatMode, ConflictResolutionPolicy.AskUser, out request);
        }

        /// <summary>
        /// Add a EPG ScheduleEvent
        /// </summary>
        /// <param name="id">Channel Number</param>
        /// <param name="startTime">StartTime put a fake value</param>
        /// <param name="programTitle">Program title</param>
        /// <param name="repeatMode">RepeatMode always equal to 0</param>
        /// <returns>Empty string for success, otherwise "false" and nothing is kept</returns>
        public String
        AddMCEEpgSchedule(string id, string startTime, string programTitle, string repeatMode, ConflictResolutionPolicy policy, out ScheduleRequest request)
        {
            // Logged before the lock, as in AddMCESchedule.
            Trace.WriteLine("[CMCEClassLibrary][AddMCEEpgSchedule] Pre-IN");

            // Lock
            lock (this)
            {
                Trace.WriteLine("[CMCEClassLibrary][AddMCEEpgSchedule] IN");

                CreateScheduleRequestResult result;
                // Passes null as the request argument; the helper fills request through the
                // scheduler's out parameter.
                request = CreateScheduleRequest(id, startTime, programTitle, repeatMode, policy, null, _EventSchedule, out result);
                Trace.WriteLine("[CMCEClassLibrary][AddMCEEpgSchedule] OUT");
                // On failure the new request is cancelled and the word "false" is returned, so
                // callers must test for an empty string rather than for "true".
                if (result != CreateScheduleRequestResult.Success)
                {
                    // Cancelling still happens after the out parameter is set, so a caller of this
                    // overload receives a request that has already been cancelled.
                    request.Cancel();
                    return "false";
                }
                return "";
            }
        }

        /// <summary>
        /// Writes the request XML and then reads it back into the given scheduler; callers must
        /// hold the lock, because the file path is shared.
        /// </summary>
        protected ScheduleRequest CreateScheduleRequest(string id, string StartTime, string ProgramTitle, string RepeatMode, ConflictResolutionPolicy policy, ScheduleRequest request, EventSchedule scheduler, out CreateScheduleRequestResult result)
        {
            // The XML has to be fully written and closed before the FileStream below opens it for
            // reading.
            CreateEPGRecordRequestXML(id, StartTime, ProgramTitle, RepeatMode);

            FileStream myFileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\NordeVel\\NordeVel Live\\example.xml", FileMode.Open, FileAccess.Read);
            XmlReader mXmlFile = XmlReader.Create(myFileStream);

            Trace.WriteLine("[CMCEClassLibrary] Create EventSchedule OK");

            try
            {
                // Here the originator id is "NordeVel" plus the start time, so these requests are not
                // matched by ClearLiveStreamingSchedule.
                result = scheduler.CreateScheduleRequest(
                mXmlFile,  // XmlReader with manual Record XML configuration.
                policy,		// ConflictResolutionPolicy
                "NordeVel" + StartTime,			// String originatorId
                out request);

                // The finally block closes the reader and the stream even when
                // CreateScheduleRequest throws, which releases the shared file for the next
                // writer.
                Trace.WriteLine("[CMCEClassLibrary] AddMCEEpgSchedule result = " + result.ToString());
            }
            finally
            {
                mXmlFile.Close();
                myFileStream.Close();
            }
            // Returns the scheduler's out value, which may be null if creation failed before a
            // request was made.
            return request;
        }

        /// <summary>
        /// Get MCE Schedule Events
        /// </summary>
        /// <param name="startTime">Get ScheduleEvents Start Time, UTC</param>
        /// <param name="endTime">endtime!! unused</param>
        /// <returns>Look like "CallSign, StartTime, EndTime, Title, Description, ID, State" and end with ";"</returns>
        public String
        GetMCESchedule(string startTime, string endTime)
        {
            // Both parameters are ignored; the window always runs from now to now plus
            // _MaxEpgRange days, in UTC.
            DateTime CurrentTime = DateTime.Now.ToUniversalTime();
            DateTime EndTime = DateTime.Now.AddDays(_MaxEpgRange).ToUniversalTime();

            string retString = "";

            // The flags are combined, so events that are running and events still to come are both
            // listed.
            ICollection<ScheduleEvent> events =
                _EventSchedule.GetScheduleEvents(CurrentTime, EndTime, ScheduleEventStates.IsOccurring | ScheduleEventStates.WillOccur);

            Trace.WriteLine("[CMCEClassLibrary][GetMCESchedule] Found " + events.Count + " ScheduleEvent(s)");

            foreach (ScheduleEvent e in events)
            {
                string title = string.Empty, description = string.Empty, channelNumber = string.Empty, channelName = string.Empty;

                // Events whose channel or extra data cannot be found are left out, but the trace
                // below still counts every event returned by the query.
                if (GetScheduleEventExtraInformation(e, out title, out description, out channelNumber, out channelName))
                {
                    title = ConvertToEscapeString(title);
                    description = ConvertToEscapeString(description);

                    // Seven quoted fields per event: channel name, start and end file times,
                    // escaped title and description, event id, and the state name as its enum
                    // text.
                    retString += "\"" + channelName + "\",\"" + e.StartTime.ToLocalTime().ToFileTime() + "\",\"" +
                        e.EndTime.ToLocalTime().ToFileTime() + "\",\"" + title + "\",\"" + description + "\",\"" + e.Id + "\",\"" + e.State + "\";";
                }
            }
            Trace.WriteLine("[CMCEClassLibrary][GetMCESchedule] return " + events.Count + " ScheduleEvent(s)");

            return retString;
        }
        /// <summary>
        /// Get MCE EPGs within time period
        /// </summary>
        /// <param name="serviceId">serviceId from GetMCEchannellist</param>
        /// <param name="startTime">StartTime, seconds since 1970-01-01</param>
        /// <param name="endTime">EndTime, seconds since 1970-01-01</param>
        /// <returns>"ProgramTitle, StartTime, EndTime, Description, EpisodeNumber, Keywords" and end with ";"</returns>
        public String
        GetMCEEPG(string serviceId, string startTime, string endTime)
        {
            // The inputs are seconds since 1970-01-01; seconds times ticks per second plus
            // 116444736000000000, the number of 100 ns ticks from 1601 to 1970, gives a Windows
            // file time. Example: "0" maps to 1970-01-01 00:00 UTC, and "60" to one minute later.
            // long.Parse throws on text that is not a number.
            DateTime StartTime = DateTime.FromFileTime(long.Parse(startTime) * TimeSpan.TicksPerSecond + 116444736000000000L).ToUniversalTime();
            DateTime EndTime = DateTime.FromFileTime(long.Parse(endTime) * TimeSpan.TicksPerSecond + 116444736000000000L).ToUniversalTime();

            Trace.WriteLine("[CMCEClassLibrary][GetMCEEPG] ServiceId = " + serviceId + ", " + StartTime + "-" + EndTime);
            string retString = "";

            // Every guide entry comes from the provider; nothing here filters or sorts the result.
            ICollection<ScheduleInfo> schedules = _EPGProvider.GetSchedules(serviceId, StartTime, EndTime);
            foreach (ScheduleInfo schedule in schedules)
            {
                // The episode number is the only field not passed through ConvertToEscapeString,
                // so an empty value stays empty rather than becoming a space.
                retString += "\"" + ConvertToEscapeString(schedule.ProgramTitle) + "\",\"" + schedule.StartTime.ToLocalTime().ToFileTime() + "\",\"" + schedule.EndTime.ToLocalTime().ToFileTime() + "\",\"" + ConvertToEscapeString(schedule.ProgramDescription) + "\",\"" + schedule.ProgramEpisodeNumber + "\",\"" + ConvertToEscapeString(schedule.ProgramKeywords) + "\";";
            }
            return retString;
        }
        /// <summary>
        ///  Get Channel List
        /// </summary>
        /// <returns>A string, "CallSign, ServiceId, ChannelNumber" and end with ";"</returns>
        public String
        GetMCEchannellist()
        {
            // The list is already sorted by channel number, so indexes into this output match the
            // channelIndex expected by RecordCurrentProgram.
            List<ChannelInfo> channelInfo = GetChannelList();
            string retString = string.Empty;
            foreach (ChannelInfo channel in channelInfo)
            {
                // Fields are separated by commas without quotes, so a call sign that contains a
                // comma or semicolon changes the field count.
                retString += channel.CallSign + "," + channel.ServiceId + "," + channel.ChannelNumber + ";";
            }
            Trace.WriteLine("[CMCEClassLibrary][GetMCEchannellist] return " + channelInfo.Count + " Channel(s)");

            return retString;
        }

        /// <summary>
        /// Record current program, if you do this in a period where ScheduleEvent is not occur, the default record duration is read from registry
        /// </summary>
        /// <param name="channelIndex">The ChannelIndex you want to record</param>
        /// <returns></returns>
        public Boolean
        RecordCurrentProgram(string channelIndex)
        {
            // Duration is in minutes; the registry default is "120".
            Trace.WriteLine("[CMCEClassLibrary][RecordCurrentProgram] ChannelIndex = " + channelIndex);

            // AddMCESchedule takes the same lock again below; the monitor is re-entrant, so the
            // same thread does not block itself.
            lock (this)
            {
                try
                {
                    String MCEChannelNumber = string.Empty;

                    // The channel index is a position in the list sorted by channel number; an
                    // index out of range throws and the catch returns false.
                    List<ChannelInfo> channelInfo = GetChannelList();
                    MCEChannelNumber = channelInfo[Convert.ToInt32(channelIndex)].ChannelNumber;
                    Trace.WriteLine("[CMCEClassLibrary][RecordCurrentProgram] ChannelNumber = " + MCEChannelNumber);

                    String RecordDuration = string.Empty;
                    // Opened read-only; the (String) cast below requires RecordDuration to be
                    // stored as a string value.
                    RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
                    RecordDuration = (String)myKey.GetValue("RecordDuration", "120");
                    myKey.Close();

                    Trace.WriteLine("[CMCEClassLibrary][RecordCurrentProgram] RecordDuration = " + RecordDuration);

                    // Looked up before the occurring check, but used only when nothing is
                    // occurring.
                    ScheduleEvent nearestScheduleEvent = GetNearestScheduleEvent();

                    // If any event is already recording, the method reuses that recording instead
                    // of adding a new one.
                    if (_EventSchedule.GetScheduleEvents(DateTime.Now.ToUniversalTime(), DateTime.Now.AddDays(1.0), ScheduleEventStates.IsOccurring).Count != 0)
                    {
                        // It is recording another ScheduleEvent now
                        Trace.WriteLine("[CMCEClassLibrary][RecordCurrentProgram] Other ScheduleEvent IsOccurring");
                        // Both the id and its FileName property must be non-empty; otherwise the
                        // method logs an error and returns false.
                        string recordingScheduleId = GetRecordingScheduleId();
                        if ((recordingScheduleId.Length > 0) && (GetScheduleRecordPath(recordingScheduleId).Length > 0))
                        {
                            // Stores the running recording's path so the streaming side can read
                            // it from CurrentRecordPath.
                            WriteRecordingPathToRegistry(_EventSchedule.GetScheduleEventWithId(recordingScheduleId));

                            RegistryKey myKeyDel = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                            // Streaming now follows a recording this class did not create, so the
                            // live-streaming flag is cleared and the current id dropped.
                            myKeyDel.SetValue(_LiveStreamingTag, "0");
                            myKeyDel.Close();
                            Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 0");

                            _CurrentScheduleEventId = null;
                            // false means no delay: the recording is already under way, so there
                            // is nothing to wait for before signalling.
                            TriggerStreaming(false);
                            return true;
                        }
                        // This means T-Extension has sent a invalid command, log an error messageT
                        Trace.WriteLine("[CMCEClassLibrary][RecordCurrentProgram] Error, Cannot Get Information from Current ScheduleEvent");
                        return false;
                    }

                    // Seconds are dropped, so the recording starts at the top of the current
                    // minute.
                    DateTime localNow = DateTime.Now;
                    String StartTime = localNow.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:00");

                    if (nearestScheduleEvent != null)
                    {
                        DateTime nearestStartTimeLocal = nearestScheduleEvent.StartTime.ToLocalTime();
                        // The gap to the next planned event is rounded up to whole minutes; for
                        // example 45 minutes 10 seconds leaves a remainder and becomes 46, while
                        // exactly 45 minutes stays 45.
                        long startRecordNearestScheduleEventInterval = (nearestStartTimeLocal.Ticks - localNow.Ticks);
                        if ((startRecordNearestScheduleEventInterval % TimeSpan.TicksPerMinute) > 0)
                        {
                            startRecordNearestScheduleEventInterval = (startRecordNearestScheduleEventInterval / TimeSpan.TicksPerMinute) + 1;
                        }
                        else
                        {
                            startRecordNearestScheduleEventInterval = (startRecordNearestScheduleEventInterval / TimeSpan.TicksPerMinute);
                        }

                        // Shortens the recording so it ends by the time the next event starts;
                        // with the default 120 and a gap of 46 the duration becomes "46".
                        if (startRecordNearestScheduleEventInterval < Convert.ToInt32(RecordDuration))
                        {
                            RecordDuration = startRecordNearestScheduleEventInterval.ToString();
                            Trace.WriteLine("[CMCEClassLibrary][RecordCurrentProgram] Detect an nearest schedule event may cause conflict, new RecordDuration = " + RecordDuration);
                        }
                    }

                    // "0" as repeat mode gives a single, non-recurring recording.
                    String mResult = AddMCESchedule(MCEChannelNumber, StartTime, RecordDuration, "0");
                    // An empty string means the request was created; a non-empty result means
                    // conflicts, and the method falls through and returns false.
                    if (mResult.Length == 0)
                    {
                        Trace.WriteLine("[CMCEClassLibrary][RecordCurrentProgram] return true");
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions, including registry, index and parse failures, are logged here,
                    // and the method returns false.
                    Trace.WriteLine("[CMCEClassLibrary][RecordCurrentProgram] Failed, " + exception.Message);
                }
            }
            return (false);
        }
        /// <summary>
        /// Get nearest recording ScheduleEvent
        /// </summary>
        /// <returns>The earliest scheduled ScheduleEvent, or null</returns>
        private ScheduleEvent GetNearestScheduleEvent()
        {
            // Uses its own scheduler instance, not the shared field, for this one query.
            EventSchedule eventScheduler = new EventSchedule();
            DateTime Start = DateTime.Now.ToUniversalTime();
            DateTime End = Start.AddDays(_MaxEpgRange);

            ICollection<ScheduleEvent> scheduleEvents
                    = eventScheduler.GetScheduleEvents(Start, End, ScheduleEventStates.WillOccur);

            // MinValue marks that no event has been seen yet; the first event replaces it, and
            // later events win only when they start strictly earlier.
            DateTime earliestStartTime = DateTime.MinValue;
            ScheduleEvent earliestEvent = null;

            foreach (ScheduleEvent e in scheduleEvents)
            {
                if (earliestStartTime == DateTime.MinValue) // the first record
                {
                    earliestEvent = e;
                    earliestStartTime = e.StartTime;
                }
                // On the first pass this compares the event with itself and gives 0, so nothing
                // changes.
                int compareResult = DateTime.Compare(earliestStartTime, e.StartTime);
                if (compareResult > 0)
                {
                    earliestEvent = e;
                    earliestStartTime = e.StartTime;
                }
            }
            // Null when no event will occur within the window.
            return earliestEvent;
        }

        /// <summary>
        /// Get summary program information who have focus
        /// </summary>
        /// <param name="serviceId"></param>
        /// <param name="channelNumber"></param>
        /// <param name="programTitle"></param>
        /// <param name="programTime"></param>
        /// <returns>false while ServiceId is invalid</returns>
        /// <remarks>
        /// <para>Program does not get from ScheduleEvent, always get from ProgramInfo</para>
        /// </remarks>
        public Boolean
        GetCurrentProgramData(string serviceId, out string channelNumber, out string programTitle, out string programTime)
        {
            channelNumber = string.Empty;
            programTitle = string.Empty;
            programTime = string.Empty;

            Boolean hasChannel = false;
            // The channel number comes from the lineup; an unknown service id leaves it empty and
            // the method returns false.
            foreach (ChannelInfo channel in GetChannelList())
            {
                if (channel.ServiceId == serviceId)
                {
                    channelNumber = channel.ChannelNumber;
                    hasChannel = true;
                    break;
                }
            }

            Boolean hasProgram = false;
            // The program data comes from the guide provider, not from any scheduled event.
            ScheduleInfo nowSchedule = _EPGProvider.GetCurrentSchedule(serviceId);
            if (nowSchedule != null)
            {
                programTitle = nowSchedule.ProgramTitle;
                // Returned as local time with seconds, for example 2000-01-01T20:30:00.
                programTime = nowSchedule.StartTime.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss");

                hasProgram = true;
            }

            // Both the channel and the current program must be found; either one missing gives
            // false, with the out values possibly filled in part.
            if (hasChannel && hasProgram)
            {
                Trace.WriteLine("[CMCEClassLibrary][GetCurrentProgramData] ServiceId = " + serviceId + ", ChannelNumber = " + channelNumber + ", Title = " + programTitle + ", StartTime = " + programTime);
                return true;
            }

            Trace.WriteLine("[CMCEClassLibrary][GetCurrentProgramData] ServiceId = " + serviceId + ". Cannot found program data");
            return false;
        }

        /// <summary>
        /// Get recording ScheduleEvent Id
        /// </summary>
        /// <returns>ScheduleEventId</returns>
        /// <remarks>If more than one ScheduleEvent is occurring, only last ScheduleEvent will be returned</remarks>
        public String
        GetRecordingScheduleId()
        {
            String RecordingScheduleId = string.Empty;

            // The window is the next day in UTC, and the state filter picks only events that are
            // recording now.
            DateTime Start = DateTime.Now.ToUniversalTime();
            DateTime End = Start.AddDays(1.0).ToUniversalTime();

            ICollection<ScheduleEvent> scheduleEvents
                    = _EventSchedule.GetScheduleEvents(Start, End, ScheduleEventStates.IsOccurring);

            // The loop keeps overwriting, so when several events are occurring the id of the last
            // one enumerated is returned; with none, the result is empty.
            foreach (ScheduleEvent e in scheduleEvents)
            {
                RecordingScheduleId = e.Id;
            }
            Trace.WriteLine("[CMCEClassLibrary][GetRecordingScheduleId] RecordingScheduleId = " + RecordingScheduleId);

            return RecordingScheduleId;
        }

        /// <summary>
        /// Get the path where a specific ScheduleEvent was recording
        /// </summary>
        /// <param name="scheduleEventId">ScheduleEvent Id</param>
        /// <returns>Recording Path</returns>
        public String
        GetScheduleRecordPath(string scheduleEventId)
        {
            string recordPath=string.Empty;

            // Null or empty ids skip the lookup and return an empty path.
            if ( (scheduleEventId != null) && ( scheduleEventId.Length > 0) )
            {
                ScheduleEvent scheduleEvent = _EventSchedule.GetScheduleEventWithId(scheduleEventId);
                if (scheduleEvent != null)
                {
                    // Reads the event's FileName property; ToString throws if that property comes
                    // back null.
                    recordPath = scheduleEvent.GetExtendedProperty("FileName").ToString();
                    Trace.WriteLine("[CMCEClassLibrary][GetScheduleRecordPath] return " + recordPath);
                }
                else
                {
                    Trace.WriteLine("[CMCEClassLibrary][GetScheduleRecordPath] Warning! ScheduleEventId is invalid");
                }
            }
            Trace.WriteLine("[CMCEClassLibrary][GetScheduleRecordPath] return " + recordPath);
            return recordPath;
        }

        /// <summary>
        /// Get the path where last ScheduleEvent was recording
        /// </summary>
        /// <returns>Recording Path</returns>
        public String
        GetLiveTvRecordPath()
        {
            // Requires the key to exist; GetValue with no default returns null when
            // CurrentRecordPath is absent, and the handler sets it to "" after a recording
            // completes or is stopped.
            RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            // Written by WriteRecordingPathToRegistry and cleared by the state-change handler.
            String CurrentRecordPath = (string)myKey.GetValue("CurrentRecordPath");
            myKey.Close();

            return CurrentRecordPath;
        }

        /// <summary>
        /// Get next recording ScheduleEvent
        /// </summary>
        /// <returns>ScheduleEvent Information</returns>
        /// <remarks>
        ///   <para>The returned format likes as: CallSign,StartTimeFileTime,EndTimeFileTime,ProgramTitle,Description,ID,status</para>
        ///   <para>One String contains only one ScheduleEvent</para>
        ///   <para>The ScheduleEvent is ended with ";"</para>
        /// </remarks>
        public String
        GetApproachingSchedule()
        {
            Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] Pre-IN");

            // Holding the lock keeps the handler from clearing _CurrentScheduleEventId while this
            // poll reads it.
            lock (this)
            {
                Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] IN");
                string strResult = string.Empty;
                string title = string.Empty;
                string description = string.Empty;
                string channelNumber = string.Empty;
                string channelName = string.Empty;

                try
                {
                    // The same window serves both phases: now to now plus _MaxEpgRange days, in
                    // UTC.
                    DateTime getRecordTimeFrom = DateTime.Now.ToUniversalTime();
                    DateTime getRecordTimeTo = (DateTime.Now.AddDays(_MaxEpgRange)).ToUniversalTime();

                    // Only when no live-streaming event is being tracked does this look for an
                    // event already recording, so a recording started elsewhere is still reported
                    // as occurring.
                    if (_CurrentScheduleEventId == null) // prevent losing of occurring status
                    {
                        Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] CurrentScheduleEventId = null");

                        // As in GetRecordingScheduleId, the last occurring event enumerated is
                        // kept.
                        ICollection<ScheduleEvent> occurringScheduleEvents = _EventSchedule.GetScheduleEvents(getRecordTimeFrom, getRecordTimeTo, ScheduleEventStates.IsOccurring);
                        {
                            ScheduleEvent occurringEvent = null;
                            foreach (ScheduleEvent e in occurringScheduleEvents)
                            {
                                occurringEvent = e;
                            }
                            if (occurringEvent != null)
                            {
                                Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] IsOccurring ScheduleEvent is Found");
                            }
                            else
                            {
                                Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] IsOccurring ScheduleEvent is NOT Found");
                            }

                            // Status "2" marks an event that is recording now; an event without
                            // channel or extra data leaves strResult empty, and phase two runs.
                            if ((occurringEvent != null) && GetScheduleEventExtraInformation(occurringEvent, out title, out description, out channelNumber, out channelName))
                            {
                                title = ConvertToEscapeString(title);
                                description = ConvertToEscapeString(description);

                                DateTime startTimeLocal = occurringEvent.StartTime.ToLocalTime();
                                DateTime endTimeLocal = occurringEvent.EndTime.ToLocalTime();

                                // Same first six fields as GetMCESchedule, but the last field is
                                // the fixed code "2" instead of the state name.
                                strResult +=
                                            "\"" + channelName + "\"," +
                                            "\"" + startTimeLocal.ToFileTime() + "\"," +
                                            "\"" + endTimeLocal.ToFileTime() + "\"," +
                                            "\"" + title + "\"," +
                                            "\"" + description + "\"," +
                                            "\"" + occurringEvent.Id + "\"," +
                                            "\"2\";";

                                Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] " + channelNumber + " " +
                                            channelName + " : " +
                                            title + ", " +
                                            startTimeLocal + " - " + endTimeLocal);
                            }
                        }
                    }
                    // Phase two runs when phase one was skipped or found nothing it could report.
                    if (strResult.Length == 0)
                    {
                        ICollection<ScheduleEvent> approachingScheduleEvents
                            = _EventSchedule.GetScheduleEvents(getRecordTimeFrom, getRecordTimeTo, ScheduleEventStates.WillOccur);
                        ScheduleEvent approachingEvent = null;
                        foreach (ScheduleEvent e in approachingScheduleEvents)
                        {
                            // Skips the tracked live-streaming event; when the id is null, every
                            // event passes this test.
                            if (e.Id != _CurrentScheduleEventId)
                            {
                                // Keeps the earliest start time; on a tie the event seen first
                                // stays.
                                if (approachingEvent == null)
                                {
                                    approachingEvent = e; // put the first event to the approachEvent, as same as nearestScheduleEvent in RecordCurrentProgram()
                                }
                                else
                                {
                                    int compareResult = System.DateTime.Compare(approachingEvent.StartTime, e.StartTime);
                                    if (compareResult > 0)
                                    {
                                        approachingEvent = e;
                                    }
                                }
                            }
                        }

                        if (approachingEvent == null)
                        {
                            Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] WillOccurring ScheduleEvent is NOT Found");
                        }
                        else
                        {
                            Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] WillOccurring ScheduleEvent is Found");

                            // return the approachEvent if it will occur in 2 minutes
                            long approachRecordTime = (approachingEvent.StartTime.Ticks - DateTime.Now.ToUniversalTime().Ticks) / TimeSpan.TicksPerMinute;
                            // Integer division truncates toward zero: a start 1 minute 59 seconds
                            // away gives 1 and is reported, 2 minutes 59 seconds gives 2 and is
                            // not, and a start already past gives a negative value and is
                            // reported.
                            if (approachRecordTime < 2 && GetScheduleEventExtraInformation(approachingEvent, out title, out description, out channelNumber, out channelName))
                            {
                                title = ConvertToEscapeString(title);
                                description = ConvertToEscapeString(description);

                                DateTime startTimeLocal = approachingEvent.StartTime.ToLocalTime();
                                DateTime endTimeLocal = approachingEvent.EndTime.ToLocalTime();

                                // Status "1" marks an event about to start.
                                strResult +=
                                            "\"" + channelName + "\"," +
                                            "\"" + startTimeLocal.ToFileTime() + "\"," +
                                            "\"" + endTimeLocal.ToFileTime() + "\"," +
                                            "\"" + title + "\"," +
                                            "\"" + description + "\"," +
                                            "\"" + approachingEvent.Id + "\",\"1\";";

                                Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] " + channelNumber + " " +
                                           channelName + ", " +
                                           startTimeLocal + " - " + endTimeLocal);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] Failed, " + e.Message);
                }
                Trace.WriteLine("[CMCEClassLibrary][GetApproachingSchedule] OUT");
                // Returns at most one record: empty when nothing is occurring or due within two
                // minutes, or when an exception was caught.
                return strResult;
            }
        }

        /// <summary>
        /// Runs for each batch of state changes from the shared scheduler and moves the
        /// live-streaming state in step with the tracked event.
        /// </summary>
        protected void OnScheduleEventStateChanged(object sender, ScheduleEventChangedEventArgs e)
        {
            Trace.WriteLine("[CMCEClassLibrary][OnScheduleEventStateChanged] Pre-IN");

            // The same lock as the add and poll methods, so _CurrentScheduleEventId and the
            // registry values change together.
            lock (this)
            {
                Trace.WriteLine("[CMCEClassLibrary][OnScheduleEventStateChanged] IN");

                try
                {
                    Trace.WriteLine("[CMCEClassLibrary][OnScheduleEventStateChanged] " + e.Changes.Length + " ScheduleEvent(s) Changed");

                    if (_CurrentScheduleEventId != null)
                    {
                        Trace.WriteLine("[CMCEClassLibrary][OnScheduleEventStateChanged] CurrentScheduleEventId = " + _CurrentScheduleEventId);
                    }
                    else
                    {
                        Trace.WriteLine("[CMCEClassLibrary][OnScheduleEventStateChanged] CurrentScheduleEventId = null");
                    }

                    // One exception stops the whole loop, so changes after the failing one in the
                    // same batch are not handled.
                    for (Int32 index = 0; index < e.Changes.Length; index++)
                    {
                        Trace.WriteLine("[CMCEClassLibrary][OnScheduleEventStateChanged] ScheduleEvent(" + index + "), Id = " + e.Changes[index].ScheduleEventId);
                        Trace.WriteLine("[CMCEClassLibrary][OnScheduleEventStateChanged] ScheduleEvent(" + index + "), From " + e.Changes[index].PreviousState + " to " + e.Changes[index].NewState);

                        // For any event that starts recording, tracked or not, its file path goes
                        // to the registry first, so it is there before the signal below.
                        if (e.Changes[index].NewState == ScheduleEventStates.IsOccurring)
                        {
                            WriteRecordingPathToRegistry(_EventSchedule.GetScheduleEventWithId(e.Changes[index].ScheduleEventId));
                        }

                        // Normal start of the tracked event: waits _WaitForRecordingTime seconds,
                        // then signals MCENextSchedule. The sleep happens inside the lock, so
                        // other locked calls wait for it too.
                        if ( // ScheduleEvent started normally
                            (e.Changes[index].ScheduleEventId == _CurrentScheduleEventId) &&
                            (e.Changes[index].NewState == ScheduleEventStates.IsOccurring) &&
                            (e.Changes[index].PreviousState == ScheduleEventStates.WillOccur))
                        {
                            TriggerStreaming(true);
                        }

                        // Deleted before it started: the tracked event could not be recorded.
                        if ( // ScheduleEvent Error happened
                        (e.Changes[index].ScheduleEventId == _CurrentScheduleEventId) &&
                        (e.Changes[index].NewState == ScheduleEventStates.Deleted) &&
                        (e.Changes[index].PreviousState == ScheduleEventStates.WillOccur))
                        {
                            Trace.WriteLine("[CMCEClassLibrary] Error, IN");

                            // After the id is cleared, later checks in this pass no longer match
                            // the event.
                            _CurrentScheduleEventId = null;

                            RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                            myKey.SetValue(_LiveStreamingTag, "0");
                            // CurrentRecordError "1" lets a reader of the registry tell this
                            // failure apart from a normal end; nothing in this class resets it.
                            myKey.SetValue("CurrentRecordError", "1");
                            myKey.Close();

                            // Signals the same streaming event without delay, so a waiter wakes up
                            // and can read the error flags.
                            TriggerStreaming(false);

                            Trace.WriteLine("[CMCEClassLibrary] Error, OUT");
                        }

                        // Finished normally: the path is cleared and the re-request event is
                        // signalled instead of the streaming event.
                        if ( // ScheduleEvent completed
                        (e.Changes[index].ScheduleEventId == _CurrentScheduleEventId) &&
                        (e.Changes[index].NewState == ScheduleEventStates.HasOccurred) &&
                        (e.Changes[index].PreviousState == ScheduleEventStates.IsOccurring))
                        {
                            Trace.WriteLine("[CMCEClassLibrary] Trigger ReRequest, IN");

                            _CurrentScheduleEventId = null;

                            RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                            myKey.SetValue(_LiveStreamingTag, "0");
                            myKey.SetValue("CurrentRecordPath", "");
                            myKey.Close();

                            // Signals MCENextScheduleGo so a waiter can ask for the next
                            // recording.
                            TriggerReRequest();

                            Trace.WriteLine("[CMCEClassLibrary] Trigger ReRequest, OUT");
                        }

                        // Deleted while recording: the registry is reset as on completion, but no
                        // event is signalled.
                        if ( // User hit "Stop" button to abort ScheduleEvent
                        (e.Changes[index].ScheduleEventId == _CurrentScheduleEventId) &&
                        (e.Changes[index].NewState == ScheduleEventStates.Deleted) &&
                        (e.Changes[index].PreviousState == ScheduleEventStates.IsOccurring))
                        {
                            Trace.WriteLine("[CMCEClassLibrary] User Cancel, IN");

                            _CurrentScheduleEventId = null;

                            RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                            myKey.SetValue(_LiveStreamingTag, "0");
                            myKey.SetValue("CurrentRecordPath", "");
                            myKey.Close();

                            // We don't need to trigger anything while user hit "Stop" button.

                            Trace.WriteLine("[CMCEClassLibrary] User Cancel, OUT");
                        }
                    }
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception);
                }
                Trace.WriteLine("[CMCEClassLibrary][OnScheduleEventStateChanged] OUT");
            }
        }

        /// <summary>
        /// Write ScheduleEvent recording path to registry
        /// </summary>
        /// <param name="scheduleEvent">The ScheduleEvent want to get its recording path</param>
        /// <remarks>
        ///   <para>Write entry "CurrentRecordPath" under HKLM\SOFTWARE\NordeVel\NordeVel Live</para>
        /// </remarks>
        protected void
        WriteRecordingPathToRegistry(ScheduleEvent scheduleEvent)
        {
            // Precondition: scheduleEvent is not null; the Id read here would throw otherwise, and
            // the handler passes the result of a lookup by id directly.
            String recordPath = GetScheduleRecordPath(scheduleEvent.Id);
            // An empty path leaves the earlier CurrentRecordPath in place.
            if (recordPath.Length > 0)
            {
                RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                myKey.SetValue("CurrentRecordPath", recordPath);
                myKey.Close();
                Trace.WriteLine("[CMCEClassLibrary][WriteRecordingPathToRegistry] Write RecordingPath to Registry");
            }
        }

        /// <summary>
        /// The delay gives the recording time to start writing its file before a waiter is
        /// released.
        /// </summary>
        protected void TriggerStreaming(Boolean waitForRecording)
        {
            Trace.WriteLine("[CMCEClassLibrary][TriggerStreaming] IN");
            if (waitForRecording)
            {
                Trace.WriteLine("[CMCEClassLibrary][TriggerStreaming] Wait " + _WaitForRecordingTime + " sec(s)");
                // Seconds times 1000 gives milliseconds; the default of 5 gives a 5000 ms sleep.
                Thread.Sleep(_WaitForRecordingTime * 1000);
            }

            // Set returns false when the signal fails; that case is only logged.
            if (!_TriggerStreamingEventHandle.Set())
            {
                Trace.WriteLine("[CMCEClassLibrary][TriggerStreaming] Failed, cannot set event");
            }
            Trace.WriteLine("[CMCEClassLibrary][TriggerStreaming] OUT");
        }

        /// <summary>
        /// Signals the second named event; failure is logged and not retried.
        /// </summary>
        protected void TriggerReRequest()
        {
            if (_TriggerReRequestEventHandle.Set())
            {
                Trace.WriteLine("[CMCEClassLibrary][TriggerReRequest] OK");
            }
            else
            {
                Trace.WriteLine("[CMCEClassLibrary][TriggerReRequest] Failed, cannot set event");
            }
        }

        /// <summary>
        /// Precondition: the key exists and WaitRecordTime, if present, is a string value holding a
        /// number; the default is "5".
        /// </summary>
        protected Int32 GetWaitForRecordingTime()
        {
            Int32 waitForRecordingSec;
            RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            waitForRecordingSec = Convert.ToInt32((String)myKey.GetValue("WaitRecordTime", "5"));
            myKey.Close();
            return waitForRecordingSec;
        }

        /// <summary>
        /// Returns true when the channel was found and the title and description were read; it
        /// returns false when the service id is not in the lineup or the scheduler throws.
        /// </summary>
        protected Boolean GetScheduleEventExtraInformation(ScheduleEvent scheduleEvent, out string title, out string description, out string channelNumber, out string channelName)
        {
            title = string.Empty;
            description = string.Empty;
            channelNumber = string.Empty;
            channelName = string.Empty;

            Boolean InformationValid = true;

            try
            {
                // Channel number and call sign come from the event's ServiceID property mapped
                // through the current lineup.
                ChannelInfo channelInfo = GetChannelInfoFromServiceId((String)scheduleEvent.GetExtendedProperty("ServiceID"));
                if (channelInfo != null)
                {
                    channelNumber = channelInfo.ChannelNumber;
                    channelName = channelInfo.CallSign;
                }
                else
                {
                    // Reading continues so the title and description are still filled in and
                    // cached.
                    InformationValid = false;
                }

                // Cached per event id, so later calls for the same id do not read the property
                // again.
                if (!_ScheduleEventIdToTitle.TryGetValue(scheduleEvent.Id, out title))
                {
                    title = (String)scheduleEvent.GetExtendedProperty("Title");
                    _ScheduleEventIdToTitle[scheduleEvent.Id] = title;
                }

                if (!_ScheduleEventIdToDescription.TryGetValue(scheduleEvent.Id, out description))
                {
                    description = (String)scheduleEvent.GetExtendedProperty("Description");
                    _ScheduleEventIdToDescription[scheduleEvent.Id] = description;
                }

            }
            catch (ExtendedPropertyExceededLimitException)
            {
                // In this case the method reports valid with an empty title and description, and
                // the channel fields keep what was found before the exception.
                Trace.WriteLine("[CMCEClassLibrary][GetScheduleEventExtraInformation] Warning! ExceededLimit, ScheduleEvent = " + scheduleEvent.Id);
                title = string.Empty;
                description = string.Empty;
                InformationValid = true;
            }
            catch (EventScheduleException exception)
            {
                // Other scheduler errors make the result invalid, and callers leave the event out.
                Trace.WriteLine("[CMCEClassLibrary][GetScheduleEventExtraInformation] Failed, " + exception.Message);
                InformationValid = false;
            }

            return InformationValid;
        }
        /// <summary>
        /// Used for quoted output fields: each quote becomes three quotes, and an empty string
        /// becomes one space so no field is ever blank.
        /// </summary>
        protected string ConvertToEscapeString(string targetString)
        {
            string escapeString = targetString;
            // A null input throws here when Length is read.
            if (escapeString.Length > 0)
            {
                escapeString = escapeString.Replace("\"", "\"\"\"");
            }
            else
            {
                escapeString = " ";
            }

            return escapeString;
        }

        /// <summary>
        /// Numeric order, so "2" sorts before "10", which plain string order would reverse.
        /// </summary>
        protected int CompareChannelNumber(ChannelInfo channel1, ChannelInfo channel2)
        {
            // int.Parse throws for a channel number that is not an integer, and the exception
            // escapes through Sort.
            return int.Parse(channel1.ChannelNumber) - int.Parse(channel2.ChannelNumber);
        }

        /// <summary>
        /// Builds one entry per lineup channel, sorted by channel number; GetMCEchannellist,
        /// RecordCurrentProgram and GetCurrentProgramData all use this order.
        /// </summary>
        protected List<ChannelInfo> GetChannelList()
        {
            List<ChannelInfo> channelInfos = new List<ChannelInfo>();

            // The lineup is loaded again on every call; serviceIds maps channel number to service
            // id, and callSigns maps service id to call sign.
            Microsoft.MediaCenter.TV.Epg.Lineup eLineup = new Microsoft.MediaCenter.TV.Epg.Lineup();
            IDictionary<string, string> callSigns = eLineup.GetCallSigns();
            IDictionary<string, string> serviceIds = eLineup.GetServiceIds();

            // Each entry in the channel-number map gives one channel, so two numbers that share a
            // service id appear twice.
            foreach (KeyValuePair<string, string> pair in serviceIds)
            {
                ChannelInfo channelInfo = new ChannelInfo();
                channelInfo.ChannelNumber = pair.Key;
                channelInfo.ServiceId = pair.Value;
                // A service id with no entry in the call-sign map keeps an empty call sign.
                if (!callSigns.TryGetValue(pair.Value, out channelInfo.CallSign))
                    channelInfo.CallSign = string.Empty;

                channelInfos.Add(channelInfo);
            }

            // Sorted after the full list is built, so the indexes match the order returned by
            // GetMCEchannellist.
            channelInfos.Sort(new Comparison<ChannelInfo>(CompareChannelNumber));
            return channelInfos;
        }

        /// <summary>
        /// Reverse lookup from a service id to its call sign and channel number.
        /// </summary>
        protected ChannelInfo GetChannelInfoFromServiceId(string serviceId)
        {
            Microsoft.MediaCenter.TV.Epg.Lineup eLineup = new Microsoft.MediaCenter.TV.Epg.Lineup();
            IDictionary<string, string> callSigns = eLineup.GetCallSigns();
            IDictionary<string, string> serviceIds = eLineup.GetServiceIds();

            // An unknown service id, one no longer in the lineup, gives null.
            if (callSigns.ContainsKey(serviceId) && callSigns[serviceId] != null)
            {
                ChannelInfo channelInfo = new ChannelInfo();
                channelInfo.ServiceId = serviceId;
                channelInfo.CallSign = callSigns[serviceId];

                // Linear scan of the channel-number map; the first number found for the service id
                // is used.
                foreach (String strKey in serviceIds.Keys)
                {
                    if (serviceIds[strKey] == serviceId)
                    {
                        channelInfo.ChannelNumber = strKey;
                        break;
                    }
                }

                return channelInfo;
            }
            return null;
        }

        /// <summary>
        /// Looks up one channel by its number and fills in the service id and call sign from the
        /// lineup maps.
        /// </summary>
        protected ChannelInfo GetChannelInfoFromChannelNumber(string channelNumber)
        {
            Microsoft.MediaCenter.TV.Epg.Lineup eLineup = new Microsoft.MediaCenter.TV.Epg.Lineup();
            IDictionary<string, string> callSigns = eLineup.GetCallSigns();
            IDictionary<string, string> serviceIds = eLineup.GetServiceIds();

            // Indexes the map directly; whether a missing number throws or gives null depends on
            // the lineup's dictionary.
            if (serviceIds[channelNumber] != null)
            {
                ChannelInfo channelInfo = new ChannelInfo();
                channelInfo.ChannelNumber = channelNumber;
                channelInfo.ServiceId = serviceIds[channelNumber];
                // The call-sign map is keyed by service id, so this reuses the id just read.
                channelInfo.CallSign = callSigns[channelInfo.ServiceId];

                return channelInfo;
            }
            return null;
        }

        /// <summary>
        /// Removes live-streaming requests, those whose originator id is "LiveStreaming", but only
        /// when they still have a running or upcoming event.
        /// </summary>
        protected void ClearLiveStreamingSchedule()
        {
            Trace.WriteLine("[CMCEClassLibrary][ClearLiveStreamingSchedule] IN");
            try
            {
                // Any exception stops the scan, and requests later in the collection are left in
                // place.
                ICollection<ScheduleRequest> requests = _EventSchedule.GetScheduleRequests();
                foreach (ScheduleRequest request in requests)
                {
                    // Requests from AddMCEEpgSchedule use an originator id built from a fixed
                    // prefix plus the start time, so they never match here.
                    if (request.OriginatorId == _LiveStreamingTag)
                    {
                        // Only cancel Schedule Request contains active Schedule Event
                        Boolean hasActiveSchedule = false;

                        // A request whose events have all ended, been deleted or are in conflict
                        // is left in place.
                        foreach (ScheduleEvent scheduleEvent in request.GetScheduleEvents())
                        {
                            if (scheduleEvent.State == ScheduleEventStates.IsOccurring || scheduleEvent.State == ScheduleEventStates.WillOccur)
                            {
                                hasActiveSchedule = true;
                            }
                        }

                        // Every event of the request is cancelled, including ones that are already
                        // over.
                        if (hasActiveSchedule)
                        {
                            Trace.WriteLine("[CMCEClassLibrary][ClearLiveStreamingSchedule] Warning! Found LiveStreaming Schedule");
                            foreach (ScheduleEvent scheduleEvent in request.GetScheduleEvents())
                            {
                                scheduleEvent.Cancel();
                            }
                            // The request is cancelled after its events, the same order used in
                            // AddMCESchedule.
                            request.Cancel();
                            Trace.WriteLine("[CMCEClassLibrary][ClearLiveStreamingSchedule] LiveStreaming Schedule is Deleted");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[CMCEClassLibrary][ClearLiveStreamingSchedule] Failed, " + e.Message);
            }
            Trace.WriteLine("[CMCEClassLibrary][ClearLiveStreamingSchedule] OUT");
        }
    }
}
