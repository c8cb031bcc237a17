using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;

using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters;

using Microsoft.MediaCenter;
using Microsoft.MediaCenter.TV;
using Microsoft.MediaCenter.TV.Epg;
using Microsoft.MediaCenter.TV.Scheduling;

using Microsoft.Ehome.Epg;

using System.Runtime.InteropServices;


using Microsoft.Ehome.Epg.Database;
using System.Data;

namespace MCEClassLibrary
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach these
    /// members only through ICLMCEHandle; the ProgId lets script hosts create the object by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("MCEClassLibrary.CMCEClassLibrary")]
    [Guid("8873D73E-E7B9-4455-B121-E7419EA02847")]
    public class CMCEClassLibrary : ICLMCEHandle
    {
        /// <summary>
        /// Holds the id of the schedule event made for a live-stream recording. It is set only when
        /// an Add call succeeds with bIsRequestLiveStream true and no conflicts, and it is cleared
        /// to null when that recording fails, ends or can't be made. OnScheduleEventStateChanged
        /// and GetApproachingSchedule compare event ids against it.
        /// </summary>
        private string CurrentRecord;
        /// <summary>
        /// Number of seconds the handler sleeps after the live recording's event becomes Scheduled,
        /// before it signals MCENextScheduleEvent; read once in the constructor.
        /// </summary>
        private int WaitRecordTime;
        /// <summary>
        /// True only between RecordCurrentProgram setting it and the end of the next Add call,
        /// which resets it to false on every exit path. While it is true,
        /// SearchExistCanceledEventSchedule reports no cancelled series, and a conflict-free result
        /// is recorded in CurrentRecord.
        /// </summary>
        private bool bIsRequestLiveStream;

        [DllImport("Kernel32.dll",
         CharSet = CharSet.Ansi,
         SetLastError = true)]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes,
                                       bool bManualReset,
                                       bool bInitialState,
                                       [MarshalAs(UnmanagedType.LPStr)] string lpName);

        /// <summary>
        /// Signals one of the two handles opened in the constructor; its return value is traced
        /// only in the Invalid-state case of the handler.
        /// </summary>
        [DllImport("Kernel32.dll",
         CharSet = CharSet.Ansi,
         SetLastError = true)]
        static extern bool SetEvent(IntPtr lpEvent);

        /// <summary>
        /// Opens a named event that some other process has already created; when none exists the
        /// call yields IntPtr.Zero and later SetEvent calls on that handle fail without throwing.
        /// </summary>
        [DllImport("Kernel32.dll",
         CharSet = CharSet.Ansi,
         SetLastError = true)]
        static extern IntPtr OpenEvent(IntPtr dwDesiredAccess, bool bInheritHandle, [MarshalAs(UnmanagedType.LPStr)] string lpName);

        /// <summary>
        /// The finalizer only writes a trace line tagged with RandomID, so it can be matched with
        /// the constructor's trace for the same instance.
        /// </summary>
        ~CMCEClassLibrary()
        {
            Trace.WriteLine("[CMCEClassLibrary] ~CMCEClassLibrary() this = " + RandomID);
        }
        /// <summary>
        /// The constructor prepares the caches and scheduler, opens both named events, attaches the
        /// state-change handler, then reads WaitRecordTime. The application's registry key has to
        /// exist: OpenSubKey returns null for a missing key and the following GetValue call then
        /// throws, so the object is never created.
        /// </summary>
        public CMCEClassLibrary()
        {

            MCENextScheduleEvent = IntPtr.Zero;
            MCENextScheduleEvent2 = IntPtr.Zero;

            RandomID = "";
            // Starts as true so that a state change arriving before any Add call doesn't make the
            // handler wait.
            bIsCurrentIDset = true;
            // Each scheduler query in this class covers the span from now (UTC) to this many days
            // ahead; 21 gives a three-week window.
            fEPGRange = 21;

            // The three dictionaries are keyed by schedule event id and are filled on first
            // lookup, then reused for later calls on this instance.
            CachedScheduleEvents = new Dictionary<string, string>();
            Titles = new Dictionary<string, string>();
            Descriptions = new Dictionary<string, string>();
            
            ChannelLists = new ArrayList();
            _EventSchedule = new EventSchedule();
            DateTime dTime = DateTime.Now;
            // RandomID becomes the construction time as text and is used only in trace lines to
            // tell instances apart.
            RandomID = dTime.ToString();

            Trace.WriteLine("[CMCEClassLibrary]::CMCEClassLibrary() this = " + RandomID);
            // Both events are opened before the handler is attached, so a state change that
            // arrives straight away can already signal them.
            MCENextScheduleEvent = OpenEvent((System.IntPtr)1048578, false, "Global\\MCENextSchedule");
            MCENextScheduleEvent2 = OpenEvent((System.IntPtr)1048578, false, "Global\\MCENextScheduleGo");
            try
            {
                // A failure to attach the handler is only traced, so the object still works for
                // queries, but none of the registry or event updates that the handler makes
                // happen.
                _EventSchedule.ScheduleEventStateChanged += new EventSchedule.EventStateChangedEventHandler(this.OnScheduleEventStateChanged);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary]" + ex.Message);
            }
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            // GetValue returns the default "5" when WaitRecordTime is absent; the cast expects a
            // string value.
            string strWaitRecordTime = (string)regKey.GetValue("WaitRecordTime", "5");
            regKey.Close();

            // Convert.ToInt16 turns "5" into 5, which the handler multiplies into a 5000 ms sleep;
            // a non-numeric value throws here and construction fails.
            WaitRecordTime = Convert.ToInt16(strWaitRecordTime);
        }


        /// <summary>
        /// MCENextScheduleEvent is signalled when the live recording starts, becomes Invalid, or
        /// falls back to an existing recording; MCENextScheduleEvent2 is signalled only when the
        /// CurrentRecord event completes.
        /// </summary>
        private System.IntPtr MCENextScheduleEvent;
        private System.IntPtr MCENextScheduleEvent2; //For Update Schedule after Record.
        private String RandomID;
        /// <summary>
        /// Set to false while an Add method is working so the handler waits (up to about three
        /// seconds) for CurrentRecord to be assigned before it compares event ids.
        /// </summary>
        private bool bIsCurrentIDset;

        /// <summary>
        /// Kept as a double because DateTime.AddDays takes one.
        /// </summary>
        private double fEPGRange;
        

        /// <summary>
        /// Keys are schedule event ids and values are the finished seven-field record text that
        /// GetMCESchedule appends for that event.
        /// </summary>
        private Dictionary<string, string> CachedScheduleEvents; // <starttime, title>
        /// <summary>
        /// Title cache filled by GetTitle(ScheduleEvent), including empty results from the guide
        /// fallback.
        /// </summary>
        private Dictionary<string, string> Titles;
        /// <summary>
        /// Description cache filled by GetDescription(ScheduleEvent) in the same way as Titles.
        /// </summary>
        private Dictionary<string, string> Descriptions;
        /// <summary>
        /// Holds ChannelInfo items in the order GetMCEchannellist returned them, so the index a
        /// client sends to RecordCurrentProgram points at the same channel.
        /// </summary>
        private ArrayList ChannelLists;
        protected EventSchedule _EventSchedule;

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal; for example
        /// O'Neil becomes O''Neil, and null passes through as null, which string concatenation
        /// treats as empty.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Cancels either one event or its whole request. The request is cancelled as a whole when
        /// every other event it holds is Aborted or Cancelled, so that no empty series is left
        /// behind. Any exception, including one from looking up the id, is traced and gives false.
        /// </summary>
        public bool DeleteMCESchedule(String id)
        {
            Trace.WriteLine("[CMCEClassLibrary] DeleteMCESchedule id = " + id);

            try
            {
                ScheduleEvent schedule = null;
                schedule = _EventSchedule.GetScheduleEventWithId(id);
                ScheduleRequest request = schedule.GetScheduleRequest();

                // Example: a series of three events where two are Cancelled and the third is this
                // id leaves the flag true, so the request is cancelled; if one other event is
                // still Scheduled the flag turns false and only this event is cancelled.
                Boolean bIsLastLiveEvent = true;
                foreach (ScheduleEvent se in request.GetScheduleEvents())
                {
                    if (se.State != ScheduleEventStates.Aborted && se.State != ScheduleEventStates.Cancelled && se.Id != schedule.Id)
                    {
                        bIsLastLiveEvent = false;
                    }
                }

                if (bIsLastLiveEvent == true)
                {
                    Trace.WriteLine("[CMCEClassLibrary] DeleteMCESchedule - whole series is deleted");
                    request.Cancel(); // Delete whole schedule here
                }
                else
                {
                    Trace.WriteLine("[CMCEClassLibrary] DeleteMCESchedule - one schedule is deleted");
                    schedule.Cancel(); // Delete a schedule event 
                }
                
                Trace.WriteLine("[CMCEClassLibrary] Succeed to delete MCE schedule");

            }
            catch (Exception e)
            {
                Trace.WriteLine("[CMCEClassLibrary] " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a click-to-record document for a timed (not guide-based) recording to example.xml
        /// under CommonApplicationData, replacing the file each call. AddMCESchedule opens the same
        /// path straight after, so the file is the handoff between the two. The folder has to exist
        /// already, or XmlWriter.Create throws and AddMCESchedule returns "false".
        /// </summary>
        static void CreateManualRecordRequestXML(string id, string StartTime, string duration, string RepeatMode)
        {
            Trace.WriteLine("[CMCEClassLibrary] AddMCESchedule " + id + " " + StartTime + " " + duration);

            XmlWriter xw;
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            xws.IndentChars = "   ";
            xws.NewLineOnAttributes = true;
            int nReptMode = Convert.ToInt16(RepeatMode); // Prevent 0 , 128 , Manual consider non-repeat
            xw = XmlWriter.Create(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\NordeVel\\NordeVel Live\\example.xml", xws);
            xw.WriteStartDocument();
            xw.WriteStartElement("clickToRecord", "urn:schemas-microsoft-com:ehome:clicktorecord");
            xw.WriteStartElement("body");
            xw.WriteStartElement("programRecord");
            // The duration string is written as given; RecordCurrentProgram passes a number of
            // minutes, "120" by default or the shortened value.
            xw.WriteAttributeString("programDuration", duration);

            // Only values 1 to 127 make the request recurring, and the caller's string is passed
            // on unchanged as daysOfWeek; "0", "128" or "200" all give a one-off recording, and a
            // non-numeric string makes Convert.ToInt16 throw.
            if (nReptMode > 0 && nReptMode < 128)// Prevent 0 , 128 , Manual consider non-repeat
            {
                xw.WriteAttributeString("daysOfWeek", RepeatMode);
                xw.WriteAttributeString("isRecurring", "true");
            }

            xw.WriteStartElement("service");
            xw.WriteStartElement("key");
            // The channel is matched exactly on the mapped channel number, which is the
            // DisplayedNumber that RecordCurrentProgram takes from ChannelLists.
            xw.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:service#mappedChannelNumber");
            xw.WriteAttributeString("match", "exact");
            xw.WriteString(id);
            xw.WriteEndElement(); // </key>
            xw.WriteEndElement(); // </service>
            xw.WriteStartElement("airing");
            xw.WriteStartElement("key");
            xw.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:airing#starttime");
            // The start time is written as given; RecordCurrentProgram supplies UTC in the form
            // yyyy-MM-ddTHH:mm:ss.
            xw.WriteString(StartTime);

            xw.WriteEndElement(); // </key>
            xw.WriteEndElement(); // </airing>
            xw.WriteEndElement(); // </programRecord>
            xw.WriteEndElement(); // </body>
            xw.WriteEndElement(); // </clickToRecord>
            xw.WriteEndDocument();
            xw.Close();
        }

        /// <summary>
        /// Returns "false" when the XML step or the scheduler throws, or when the result is neither
        /// Succeeded nor SucceededWithConflicts. On success it returns "" for no conflicts, the
        /// conflict records, or "bad" when conflicts were reported but none produced a record; the
        /// request is cancelled in the last two cases.
        /// </summary>
        public string AddMCESchedule(string id, String StartTime, string duration , string RepeatMode)
        {

            string strResult = "false";
            // Clearing the flag makes OnScheduleEventStateChanged wait until CurrentRecord can be
            // assigned below; every exit path sets it back to true.
            bIsCurrentIDset = false;

            try
            {
                CreateManualRecordRequestXML(id, StartTime, duration, RepeatMode);

                Trace.WriteLine("[CMCEClassLibrary] new FileStream");
                // Reads back the document that CreateManualRecordRequestXML has just written.
                FileStream fs = new FileStream(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\NordeVel\\NordeVel Live\\example.xml", FileMode.Open, FileAccess.Read);

                XmlReader xr = XmlReader.Create(fs);

                ScheduleRequest sr = null;
                CreateScheduleRequestResult result;
                // The finally block closes the reader and stream even when CreateScheduleRequest
                // throws; that exception then reaches the outer catch and the method returns
                // "false".
                try
                {
                    // The fixed originator id "example" is used for manual requests; EPG requests use
                    // "NordeVel" plus the start time instead, which RestoreSeriesScheduleEvent relies
                    // on.
                    result = _EventSchedule.CreateScheduleRequest(xr, ConflictResolutionPolicy.Standard, "example", out sr);

                    Trace.WriteLine("[CMCEClassLibrary] AddMCESchedule result = " + result.ToString());
                }
                finally
                {
                    xr.Close();
                    fs.Close();
                }

                if (result == CreateScheduleRequestResult.SucceededWithConflicts || result == CreateScheduleRequestResult.Succeeded)
                {
                    SqlLiteConnection conn = new SqlLiteConnection();
                    // Guide.Initialize runs before the connection is opened; every method here
                    // that reads the EPG database for conflict or schedule text follows the same
                    // order.
                    Microsoft.Ehome.Epg.Guide.Initialize();

                    RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                    string currentEpg = (string)regKey.GetValue("currentEpg");
                    regKey.Close();

                    // currentEpg names the database file to open; if the registry value is
                    // missing, ToString on null throws and the outer catch returns "false".
                    conn.Init(currentEpg.ToString(), true);
                    conn.Open();


                    // Each conflict row adds one record of six quoted fields ending in a
                    // semicolon: "callsign","start","end","title","description","id"; .
                    string strConflictSIDs = "";
                    string newID = "";
                    ICollection<ScheduleEvent> scheduleEvents = sr.GetScheduleEvents();

                    foreach (ScheduleEvent se in scheduleEvents)
                    {
                        // newID ends up holding the id of the last event in the request, which
                        // becomes CurrentRecord for a live recording.
                        newID = se.Id;
                        Trace.WriteLine("[CMCEClassLibrary] request.GetScheduleEvents() = " + newID);
                        // The conflicting events are other recordings, and their channel, title
                        // and description go into the conflict text.
                        ICollection<ScheduleEvent> ceList = se.GetConflictingScheduleEvents();
                        foreach (ScheduleEvent conflict in ceList)
                        {
                            String strServiceID = conflict.GetExtendedProperty("ServiceID").ToString();
                            String strTitle = GetTitle(conflict);
                            // An empty title becomes a single space so the field is never empty,
                            // and each double quote is replaced by three, so He said "go" becomes
                            // He said """go""".
                            if (strTitle == "")
                                strTitle = " ";
                            strTitle = strTitle.Replace("\"", "\"\"\"");
                            String strDescription = GetDescription(conflict);
                            if (strDescription == "")
                                strDescription = " ";
                            strDescription = strDescription.Replace("\"", "\"\"\"");

                            DataSet resultdata = new DataSet();
                            SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();
                            // Looks up the callsign of the conflicting event's service by its
                            // services.id value.
                            c.CommandText = "select callsign from services where id='" + EscapeSql(strServiceID) + "'";
                            c.CommandType = CommandType.Text;
                            SqlLiteDataAdapter myDA = new SqlLiteDataAdapter();
                            myDA.SelectCommand = c;
                            myDA.Fill(resultdata);

                            // When no callsign row or an empty callsign comes back, the channel's
                            // virtual number is used instead.
                            resultdata = GetCallsignFromChannelNumber(conn, strServiceID, resultdata, myDA);

                            foreach (DataRow drr in resultdata.Tables[0].Rows)
                            {
                                // Start and end are sent as file-time numbers produced by
                                // ToFileTime on the local-converted times; the same form is used
                                // by every record builder in this class.
                                strConflictSIDs += "\"" + drr[0].ToString() + "\",\""
                                                        + conflict.StartTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                        + conflict.EndTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                        + strTitle + "\",\""
                                                        + strDescription + "\",\""
                                                        + conflict.Id + "\";";
                                Trace.WriteLine("[CMCEClassLibrary] AddMCESchedule conflict result = " + strConflictSIDs);
                            }

                        }

                    }
                    // Any conflict record, or a SucceededWithConflicts result, cancels the new
                    // request, so only a conflict-free request is left in the scheduler and the
                    // caller decides what to do next.
                    if (strConflictSIDs != "" || result == CreateScheduleRequestResult.SucceededWithConflicts)
                    {
                        sr.Cancel();
                    }

                    conn.Close();

                    // "bad" covers the case where the scheduler reported conflicts yet no
                    // conflicting event yielded a callsign or channel number row.
                    if (strConflictSIDs == "" && result == CreateScheduleRequestResult.SucceededWithConflicts)
                    {
                        strConflictSIDs = "bad";
                    }

                    Trace.WriteLine("[CMCEClassLibrary] AddMCESchedule bIsRequestLiveStream == " + bIsRequestLiveStream + " && strResult = " + strConflictSIDs);
                    // Only a live-stream request with no conflicts is remembered as CurrentRecord,
                    // and it sets LiveStreaming to "1" under the application's key.
                    if (bIsRequestLiveStream == true && strConflictSIDs == "")
                    {
                        CurrentRecord = newID;
                        Trace.WriteLine("[CMCEClassLibrary] CurrentRecord = " + CurrentRecord);

                        RegistryKey lregKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        lregKey.SetValue("LiveStreaming", "1");
                        lregKey.Close();

                        Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 1");
                    }
                    strResult = strConflictSIDs;
                }
            }
            catch (Exception ex)
            {
                // On failure both flags are reset here as well, so the next call starts clean and
                // the handler stops waiting.
                bIsRequestLiveStream = false;
                bIsCurrentIDset = true;
                Trace.WriteLine("[CMCEClassLibrary] Exception from EventSchedule.CreateScheduleRequest()" + ex.Message);
                return "false";
            }

            bIsRequestLiveStream = false;
            bIsCurrentIDset = true;
            return strResult;
        }

        /// <summary>
        /// Builds a guide-based click-to-record document that matches channel, program title and
        /// airing start time, with no duration, and writes it to the same example.xml file. Unlike
        /// the manual builder, any RepeatMode above zero (128 included) marks it recurring, and no
        /// daysOfWeek attribute is written.
        /// </summary>
        static void CreateEPGRecordRequestXML(string id, string StartTime, string ProgramTitle, string RepeatMode)
        {
            XmlWriter xw;
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            xws.IndentChars = "   ";
            xws.NewLineOnAttributes = true;
            int nReptMode = Convert.ToInt16(RepeatMode);
            xw = XmlWriter.Create(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\NordeVel\\NordeVel Live\\example.xml", xws);
            xw.WriteStartDocument();
            xw.WriteStartElement("clickToRecord", "urn:schemas-microsoft-com:ehome:clicktorecord");
            xw.WriteStartElement("body");
            xw.WriteStartElement("programRecord");

            if (nReptMode > 0)
            {
                xw.WriteAttributeString("isRecurring", "true");
            }

            xw.WriteStartElement("service");
            xw.WriteStartElement("key");
            xw.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:service#mappedChannelNumber");
            xw.WriteAttributeString("match", "exact");
            xw.WriteString(id);
            xw.WriteEndElement(); // </key>
            xw.WriteEndElement(); // </service>
            xw.WriteStartElement("program");
            xw.WriteStartElement("key");
            xw.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:program#title");
            xw.WriteAttributeString("match", "exact");
            xw.WriteString(ProgramTitle);
            xw.WriteEndElement(); // </key>
            xw.WriteEndElement(); // </program>
            xw.WriteStartElement("airing");
            xw.WriteStartElement("key");
            xw.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:airing#starttime");
            xw.WriteString(StartTime);

            xw.WriteEndElement(); // </key>
            xw.WriteEndElement(); // </airing>
            xw.WriteEndElement(); // </programRecord>
            xw.WriteEndElement(); // </body>
            xw.WriteEndElement(); // </clickToRecord>
            xw.WriteEndDocument();
            xw.Close();
        }

        /// <summary>
        /// Convenience overload that uses the Standard conflict policy and discards the created
        /// request.
        /// </summary>
        public string AddMCEEpgSchedule(string id, String StartTime, string ProgramTitle, string RepeatMode)
        {
            ScheduleRequest request = null;
            return AddMCEEpgSchedule(id, StartTime, ProgramTitle, RepeatMode, ConflictResolutionPolicy.Standard, out request);
        }

        /// <summary>
        /// Create a schedule request of recording a program.
        /// </summary>
        /// <param name="id">The id for EPG's service.</param>
        /// <param name="StartTime">The start time for EPG's program.</param>
        /// <param name="ProgramTitle">The title for EPG's service.</param>
        /// <param name="RepeatMode">0 for non-repeat record</param>
        /// <param name="policy">The conflict resolution policy used for the request.</param>
        /// <param name="request">FYI, we can get some information from the request(<see cref="Microsoft.MediaCenter.TV.Scheduling.ScheduleRequest"/>).</param>
        /// <returns>The conflict list, "bad", an empty string on success, or "false" if failed.</returns>
        public string AddMCEEpgSchedule(string id, string StartTime, string ProgramTitle, string RepeatMode, ConflictResolutionPolicy policy, out ScheduleRequest request)
        {
            // Return values follow the same rules as AddMCESchedule, except that a restored series
            // returns "" without a conflict check.
            string strResult = "false";
            bIsCurrentIDset = false;
            // On the restore path request stays null, so callers of this overload get no request
            // back for a restored series.
            request = null;
            try
            {
                CreateScheduleRequestResult result;
                // Looks for a cancelled occurrence of a series matching channel, start time and
                // title; if one exists, the series is rebuilt instead of creating a duplicate
                // request. The forced request that the rebuild makes never looks again, so it
                // can't find the series it has just cancelled and restore it over and over.
                bool bIsSeriesBeenCanceled = policy != ConflictResolutionPolicy.Force && SearchExistCanceledEventSchedule(id, StartTime, ProgramTitle, _EventSchedule);
                // "Restore a series event schedule that has been canceled" and "Create new series event schedule" are exclusive. 
                if (bIsSeriesBeenCanceled)
                {
                    // The restore path gives no conflict list, so a restore that works returns "".
                    RestoreSeriesScheduleEvent(id, StartTime, ProgramTitle, _EventSchedule);
                    strResult = "";
                }
                else
                {
                    // The null request is only a placeholder; the created request comes back as
                    // the return value and is used for the conflict check.
                    request = CreateScheduleRequest(id, StartTime, ProgramTitle, RepeatMode, policy, request, _EventSchedule, out result);

                    // Any other result leaves "false" as the answer, while the request is still
                    // handed back through the out parameter.
                    if (result == CreateScheduleRequestResult.SucceededWithConflicts || result == CreateScheduleRequestResult.Succeeded)
                        strResult = ReCheckScheduleConflict(request, result);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] Exception from AddMCEEPGSchedule " + ex);
                bIsCurrentIDset = true;
                bIsRequestLiveStream = false;
                return "false";
            }

            bIsCurrentIDset = true;
            bIsRequestLiveStream = false;
            return strResult;
        }

        /// <summary>
        /// Returns true when, in the query window, some cancelled event matches this channel, start
        /// time and title and belongs to a request whose RequestType is "Series". Live-stream
        /// requests skip the search so they always create a fresh request.
        /// </summary>
        private bool SearchExistCanceledEventSchedule(string id, String StartTime, string ProgramTitle, EventSchedule scheduler)
        {
            if (bIsRequestLiveStream)
                return false;
            DateTime dtNow = DateTime.Now.ToUniversalTime();
            // Only events between now and fEPGRange days ahead are queried, so a cancelled
            // occurrence outside that window isn't found.
            DateTime dtEnd = dtNow.AddDays(fEPGRange);
            bool bIsSeriesBeenCanceled = false;

            // The state mask joins every listed state so cancelled events are returned along with
            // all the others.
            ICollection<ScheduleEvent> AllEvent = scheduler.GetScheduleEvents(dtNow, dtEnd, (ScheduleEventStates.Aborted | ScheduleEventStates.Cancelled | ScheduleEventStates.Completed | ScheduleEventStates.Executing | ScheduleEventStates.Finalizing | ScheduleEventStates.Invalid | ScheduleEventStates.Requested | ScheduleEventStates.Scheduled));

            foreach (ScheduleEvent se in AllEvent)
            {
                // Only a cancelled event counts. StartTime is parsed with the current culture and
                // has to equal the event's start time exactly; a missing ChannelID or RequestType
                // property throws, and the caller turns that into "false".
                if (se.State == ScheduleEventStates.Cancelled && se.StartTime == Convert.ToDateTime(StartTime) && se.GetExtendedProperty("ChannelID").ToString() == id && "Series" == se.GetScheduleRequest().GetExtendedProperty("RequestType").ToString() && GetTitle(se) == ProgramTitle)
                    bIsSeriesBeenCanceled = true;
            }
            // The loop doesn't stop at the first match; any one match makes the answer true.
            return bIsSeriesBeenCanceled;
        }

        /// <summary>
        /// Re-examines a new guide-based request for conflicts and builds the conflict text, then
        /// cancels the request when conflicts exist. For a live-stream request without conflicts it
        /// sets CurrentRecord and the LiveStreaming registry value. It opens and closes its own EPG
        /// connection.
        /// </summary>
        private string ReCheckScheduleConflict(ScheduleRequest request, CreateScheduleRequestResult result)
        {
            SqlLiteConnection conn = new SqlLiteConnection();
            Microsoft.Ehome.Epg.Guide.Initialize();

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            string currentEpg = (string)regKey.GetValue("currentEpg");
            regKey.Close();

            conn.Init(currentEpg.ToString(), true);
            conn.Open();
            string strConflictSIDs = "";
            string newID = "";

            ICollection<ScheduleEvent> scheduleEvents = request.GetScheduleEvents();
            foreach (ScheduleEvent se in scheduleEvents)
            {
                Trace.WriteLine("[CMCEClassLibrary] request.GetScheduleEvents() = " + se.Id + " " + se.StartTime + " " + se.EndTime + " " + se.State + " " + GetTitle(se));
                // Events that are not Requested or Scheduled, such as ones already cancelled,
                // won't record, so their conflicts are left out of the result.
                if (se.State != ScheduleEventStates.Requested && se.State != ScheduleEventStates.Scheduled)
                {
                    Trace.WriteLine("[CMCEClassLibrary] request.GetScheduleEvents() skip!!");
                    continue;
                }
                // newID ends up holding the last Requested or Scheduled event of the request,
                // which becomes CurrentRecord for a live recording.
                newID = se.Id;
                Trace.WriteLine("[CMCEClassLibrary] request.GetScheduleEvents() = " + newID);
                ICollection<ScheduleEvent> ceList = se.GetConflictingScheduleEvents();
                foreach (ScheduleEvent conflict in ceList)
                {
                    // Each conflict is turned into text in the same way as in AddMCESchedule:
                    // padded title and description, quotes tripled, callsign or channel number
                    // fallback.
                    String strServiceID = conflict.GetExtendedProperty("ServiceID").ToString();
                    String strTitle = GetTitle(conflict);
                    if (strTitle == "")
                        strTitle = " ";
                    strTitle = strTitle.Replace("\"", "\"\"\"");
                    String strDescription = GetDescription(conflict);
                    if (strDescription == "")
                        strDescription = " ";
                    strDescription = strDescription.Replace("\"", "\"\"\"");

                    DataSet resultdata = new DataSet();
                    SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();
                    c.CommandText = "select callsign from services where id='" + EscapeSql(strServiceID) + "'";
                    c.CommandType = CommandType.Text;
                    SqlLiteDataAdapter myDA = new SqlLiteDataAdapter();
                    myDA.SelectCommand = c;
                    myDA.Fill(resultdata);

                    resultdata = GetCallsignFromChannelNumber(conn, strServiceID, resultdata, myDA);

                    foreach (DataRow drr in resultdata.Tables[0].Rows)
                    {
                        strConflictSIDs += "\"" + drr[0].ToString() + "\",\""
                                                + conflict.StartTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                + conflict.EndTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                + strTitle + "\",\""
                                                + strDescription + "\",\""
                                                + conflict.Id + "\";";
                        Trace.WriteLine("[CMCEClassLibrary] AddMCEEPGSchedule conflict result = " + strConflictSIDs);
                    }
                }
            }

            // Cancelling here keeps any request with conflicts out of the scheduler; the caller
            // sees the list and decides.
            if (strConflictSIDs != "" || result == CreateScheduleRequestResult.SucceededWithConflicts)
            {
                request.Cancel();
            }

            conn.Close();

            // "bad" again marks reported conflicts that produced no record text.
            if (strConflictSIDs == "" && result == CreateScheduleRequestResult.SucceededWithConflicts)
            {
                strConflictSIDs = "bad";
            }

            Trace.WriteLine("[CMCEClassLibrary] AddMCEEpgSchedule bIsRequestLiveStream == " + bIsRequestLiveStream.ToString() + " && strResult = " + strConflictSIDs);
            if (bIsRequestLiveStream == true && strConflictSIDs == "")
            {
                CurrentRecord = newID;
                Trace.WriteLine("[CMCEClassLibrary] CurrentRecord = " + CurrentRecord);

                RegistryKey regKey2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                regKey2.SetValue("LiveStreaming", "1");
                regKey2.Close();

                Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 1");
            }
            return strConflictSIDs;
        }

        /// <summary>
        /// Writes the guide-based XML, reads it back and submits it with the given policy,
        /// returning the request the scheduler created. The request parameter is only used as the
        /// out target, and the reader and stream are closed even if the scheduler throws.
        /// </summary>
        private static ScheduleRequest CreateScheduleRequest(string id, string StartTime, string ProgramTitle, string RepeatMode, ConflictResolutionPolicy policy, ScheduleRequest request, EventSchedule scheduler, out CreateScheduleRequestResult result)
        {
            CreateEPGRecordRequestXML(id, StartTime, ProgramTitle, RepeatMode);

            FileStream fs = new FileStream(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\NordeVel\\NordeVel Live\\example.xml", FileMode.Open, FileAccess.Read);
            XmlReader xr = XmlReader.Create(fs);

            Trace.WriteLine("[CMCEClassLibrary] Create EventSchedule OK");

            try
            {
                // The originator id carries the start time after the eight-letter "NordeVel" prefix,
                // which RestoreSeriesScheduleEvent later cuts back out with Substring(8).
                result = scheduler.CreateScheduleRequest(xr, policy, "NordeVel" + StartTime, out request); //Use StartTime for identify Request

                Trace.WriteLine("[CMCEClassLibrary] AddMCEEpgSchedule result = " + result.ToString());
            }
            finally
            {
                xr.Close();
                fs.Close();
            }

            return request;
        }

        /// <summary>
        /// Rebuilds a series in which one occurrence was cancelled and is now asked for again. It
        /// finds the cancelled event by start time, state and title, takes its request, and
        /// recovers the series' first start time from the originator id. It then cancels the old
        /// request, recreates the series with Force, and cancels again every date that was
        /// cancelled before except the one just asked for. Example: a series starting Monday with
        /// Wednesday cancelled, when Wednesday is requested, becomes a new series from Monday with
        /// Wednesday scheduled and any other earlier cancellations kept.
        /// </summary>
        private void RestoreSeriesScheduleEvent(string id, string StartTime, string ProgramTitle, EventSchedule scheduler)
        {
            ScheduleRequest sr = null;
            ScheduleEvent seTemp = null;
            DateTime dtNow = DateTime.Now.ToUniversalTime();
            DateTime dtEnd = dtNow.AddDays(fEPGRange);

            ICollection<ScheduleEvent> AllEvent = scheduler.GetScheduleEvents(dtNow, dtEnd, (ScheduleEventStates.Aborted | ScheduleEventStates.Cancelled | ScheduleEventStates.Completed | ScheduleEventStates.Executing | ScheduleEventStates.Finalizing | ScheduleEventStates.Invalid | ScheduleEventStates.Requested | ScheduleEventStates.Scheduled));

            foreach (ScheduleEvent se in AllEvent)
            {
                // StartTime is parsed with the current culture here as well; the first match ends
                // the search.
                if (se.StartTime == Convert.ToDateTime(StartTime) && se.State == ScheduleEventStates.Cancelled && GetTitle(se) == ProgramTitle)
                {
                    sr = se.GetScheduleRequest();
                    String originatorId = sr.OriginatorId;
                    // Requests made by AddMCESchedule carry "example" as their originator id, so
                    // for them the caller's StartTime is kept; otherwise the text after the
                    // eight-character prefix is the series' first start time.
                    if (originatorId.Contains("NordeVel"))
                        StartTime = originatorId.Substring(8);
                    seTemp = se;//Keep the found event so it stays scheduled when the series is restored
                    break;
                }
            }
            // sr comes from the match above; SearchExistCanceledEventSchedule has just found a
            // match under stricter conditions, and if none turned up here the exception would
            // reach AddMCEEpgSchedule's catch and give "false".
            ICollection<ScheduleEvent> originalSchedules = sr.GetScheduleEvents();
            // This collects the cancelled events of the old series so the same dates can be
            // cancelled again in the new one.
            IList<ScheduleEvent> cancelledOriginalSchedules = new List<ScheduleEvent>();
            foreach (ScheduleEvent se in originalSchedules)
            {
                if (se.State == ScheduleEventStates.Cancelled)
                {
                    cancelledOriginalSchedules.Add(se);
                }
            }
            // The old request is cancelled before the new one is created, so the forced request
            // doesn't compete with it for the same airings.
            sr.Cancel();
            ScheduleRequest newRequest = null;
            // Recursion with Force and a fixed "1" repeat mode re-creates the series, overriding
            // conflicts and without another restore; bIsCurrentIDset is set true again when this
            // inner call returns.
            AddMCEEpgSchedule(id, StartTime, ProgramTitle, "1", ConflictResolutionPolicy.Force, out newRequest);
            // If the forced call fails and returns no request, this line throws and the outer
            // AddMCEEpgSchedule returns "false"; the old series is then already cancelled.
            ICollection<ScheduleEvent> newSchedules = newRequest.GetScheduleEvents();
            foreach (ScheduleEvent seNew in newSchedules)
            {
                foreach (ScheduleEvent se in cancelledOriginalSchedules)
                {
                    // A new event is cancelled when its start time equals that of a previously
                    // cancelled event, except for the start time of the occurrence the caller
                    // asked for; the inner break stops after the first match.
                    if (seNew.StartTime == se.StartTime && seNew.StartTime != seTemp.StartTime)
                    {
                        seNew.Cancel();
                        break;
                    }
                }
            }  
        }

        /// <summary>
        /// Runs any SQL text against the current EPG database and returns the filled DataSet,
        /// opening and closing its own connection. Unlike the other readers it doesn't call
        /// Guide.Initialize, and it has no catch, so errors reach the caller.
        /// </summary>
        public DataSet SqlCommand(string strCommand)
        {
            DataSet ds = new DataSet();
            SqlLiteConnection conn = new SqlLiteConnection();

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            string currentEpg = (string)regKey.GetValue("currentEpg");
            regKey.Close();

            conn.Init(currentEpg.ToString(), true);
            conn.Open();

            SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();
            c.CommandText = strCommand;
            c.CommandType = CommandType.Text;
            SqlLiteDataAdapter myDA = new SqlLiteDataAdapter();
            myDA.SelectCommand = c;
            myDA.Fill(ds);

            conn.Close();
            return ds;
        }

        /// <summary>
        /// Fetches every guide entry for the service and compares start times in code, returning
        /// the description of the first entry whose start equals StartTime exactly, or "" when
        /// there is none.
        /// </summary>
        public string GetDescription(string ServiceID, DateTime StartTime)
        {
            string strResult = "";
            DataSet ds = SqlCommand("select programs.description, scheduleentries.starttime from programs, scheduleentries, services where programs.identifier=scheduleentries.program and scheduleentries.service=services.identifier and services.id='" + EscapeSql(ServiceID) + "'");
            if (ds != null)
            {
                foreach (DataRow drr in ds.Tables[0].Rows)
                {
                    DateTime entryStartTime = (DateTime)drr[1];
                    if (entryStartTime == StartTime)
                    {
                        strResult = drr[0].ToString();
                        break;
                    }

                }
            }
            return strResult;
        }

        /// <summary>
        /// Tries the event's "Description" property first. If reading it throws, the method falls
        /// back to the guide lookup by service and start time. Either result, even "", is cached
        /// under the event id, so each event is looked up at most once per instance.
        /// </summary>
        public string GetDescription(ScheduleEvent se)
        {
            if (!Descriptions.ContainsKey(se.Id))
            {
                try
                {
                    Descriptions[se.Id] = se.GetExtendedProperty("Description").ToString();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[MCEClassLibrary][GetDescription] Exception " + ex.ToString());
                    Descriptions[se.Id] = GetDescription(se.GetExtendedProperty("ServiceID").ToString(), se.StartTime);
                }
            }
            return Descriptions[se.Id];
        }

        /// <summary>
        /// Same lookup as GetDescription(string, DateTime) but returns programs.title: the first
        /// guide entry whose start matches exactly wins, and "" means none matched.
        /// </summary>
        public string GetTitle(string ServiceID, DateTime StartTime)
        {
            string strResult = "";
            DataSet ds = SqlCommand("select programs.title, scheduleentries.starttime from programs, scheduleentries, services where programs.identifier=scheduleentries.program and scheduleentries.service=services.identifier and services.id='" + EscapeSql(ServiceID) + "'");
            if (ds != null)
            {
                foreach (DataRow drr in ds.Tables[0].Rows)
                {
                    DateTime entryStartTime = (DateTime)drr[1];
                    if (entryStartTime == StartTime)
                    {
                        strResult = drr[0].ToString();
                        break;
                    }

                }
            }
            return strResult;
        }

        /// <summary>
        /// Cache-first title lookup: the event's "Title" property, or on an exception the guide
        /// title for its service and start time. The result is stored under the event id even when
        /// empty.
        /// </summary>
        public string GetTitle(ScheduleEvent se)
        {
            if (!Titles.ContainsKey(se.Id))
            {
                try
                {
                    Titles[se.Id] = se.GetExtendedProperty("Title").ToString();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[MCEClassLibrary][GetTitle] Exception " + ex.ToString());
                    Titles[se.Id] = GetTitle(se.GetExtendedProperty("ServiceID").ToString(), se.StartTime);
                }
            }
            return Titles[se.Id];
        }

        //===========menu related functions
        public string GetMCESchedule(string StartTime, string EndTime)
        {
            string strResult = null;

            try
            {


                SqlLiteConnection conn = new SqlLiteConnection();
                Microsoft.Ehome.Epg.Guide.Initialize();

                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                string currentEpg = (string)regKey.GetValue("currentEpg");
                regKey.Close();

                conn.Init(currentEpg.ToString(), true);
                conn.Open();

                DateTime dtNow = DateTime.Now.ToUniversalTime();
                DateTime dtEnd = dtNow.AddDays(fEPGRange);


                // The StartTime and EndTime parameters aren't used; the window is always now to
                // fEPGRange days ahead.
                ICollection<ScheduleEvent> scheduleEvents = _EventSchedule.GetScheduleEvents(dtNow, dtEnd, (ScheduleEventStates.Requested | ScheduleEventStates.Scheduled));

                foreach (ScheduleEvent se in scheduleEvents)
                {
                    // get the cached schedule event info
                    if (!CachedScheduleEvents.ContainsKey(se.Id))
                    {
                        String strServiceID = se.GetExtendedProperty("ServiceID").ToString();
                        String strTitle = GetTitle(se);
                        if (strTitle == "")
                            strTitle = " ";
                        strTitle = strTitle.Replace("\"", "\"\"\"");
                        String strDescription = GetDescription(se);
                        if (strDescription == "")
                            strDescription = " ";
                        strDescription = strDescription.Replace("\"", "\"\"\"");

                        DataSet resultdata = new DataSet();
                        SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();
                        c.CommandText = "select callsign from services where id='" + EscapeSql(strServiceID) + "'";
                        c.CommandType = CommandType.Text;
                        SqlLiteDataAdapter myDA = new SqlLiteDataAdapter();
                        myDA.SelectCommand = c;
                        myDA.Fill(resultdata);

                        resultdata = GetCallsignFromChannelNumber(conn, strServiceID, resultdata, myDA);

                        // Real UTC time must concern Timezone(ToLocalTime()) on calculate

                        string schedulestatus = "";
                        string strCallSign = "";
                        // The status is set inside the row loop, so when neither callsign nor
                        // channel number is found both the callsign and the status stay "".
                        foreach (DataRow drr in resultdata.Tables[0].Rows)
                        {
                            strCallSign = drr[0].ToString();
                            // Scheduled maps to "IsOccurring" and Requested to "WillOccur", the
                            // only two states this query returns.
                            if (se.State == ScheduleEventStates.Scheduled)
                            {
                                schedulestatus = "IsOccurring";
                            }
                            else
                            {
                                schedulestatus = "WillOccur";
                            }
                        }
                        // Example record: "ABC","<start>","<end>","News"," ","<id>","WillOccur";
                        // where an empty description was padded to a space.
                        CachedScheduleEvents[se.Id] = "\"" + strCallSign + "\",\""
                                                + se.StartTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                + se.EndTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                + strTitle + "\",\""
                                                + strDescription + "\",\""
                                                + se.Id + "\",\""
                                                + schedulestatus + "\";";
                    }
                    strResult += CachedScheduleEvents[se.Id];
                }
                Trace.WriteLine("[MCEClassLibrary] GetMCESchedule" + strResult);

                conn.Close();

            }
            catch (Exception ex)
            {
                Trace.WriteLine("[MCEClassLibrary] GetMCESchedule Exception " + ex.ToString());
            }

            return strResult;

        }

        /// <summary>
        /// Returns guide entries of one service that overlap a time range given as decimal seconds
        /// strings. Each entry adds a six-field record: title, start, end, description, episode
        /// title, genre. On any exception the records built so far are returned.
        /// </summary>
        public string GetMCEEPG(string ServiceId, string StartTime, string EndTime)
        {
            Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() Start " + ServiceId + " " + StartTime + " " + EndTime);
            string Programs = "";
            try
            {
                DataSet ds = new DataSet();
                SqlLiteConnection conn = new SqlLiteConnection();
                Microsoft.Ehome.Epg.Guide.Initialize();

                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                string currentEpg = (string)regKey.GetValue("currentEpg");
                regKey.Close();

                conn.Init(currentEpg.ToString(), true);
                conn.Open();

                SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();
                c.CommandText = "select scheduleentries.program, scheduleentries.starttime, scheduleentries.endtime from scheduleentries, services where services.identifier = scheduleentries.service and services.id = '" + EscapeSql(ServiceId) + "' order by scheduleentries.starttime";
                Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() " + c.CommandText);
                c.CommandType = CommandType.Text;
                SqlLiteDataAdapter myDA = new SqlLiteDataAdapter();
                myDA.SelectCommand = c;
                myDA.Fill(ds);

                foreach (DataRow drr in ds.Tables[0].Rows)
                {
                    // Entries with an empty program reference are skipped.
                    if (drr[0].ToString().Trim() != String.Empty)
                    {
                        DateTime startTime = (DateTime)drr[1];
                        DateTime endTime = (DateTime)drr[2];

                        // The local-converted file time is shifted by a fixed offset and divided
                        // by TicksPerSecond, giving whole seconds on the same scale the caller
                        // uses for StartTime and EndTime.
                        Int64 startSec = (startTime.ToLocalTime().ToFileTime() - 116444736000000000) / TimeSpan.TicksPerSecond;
                        Int64 endSec = (endTime.ToLocalTime().ToFileTime() - 116444736000000000) / TimeSpan.TicksPerSecond;
                        // The range strings are parsed for every row; a non-numeric value throws
                        // and ends the listing at that point.
                        Int64 requestStart = Convert.ToInt64(StartTime);
                        Int64 requestEnd = Convert.ToInt64(EndTime);

                        // An entry is kept when it starts before the requested end and ends at or
                        // after the requested start. With a request of 1000 to 2000, an entry from
                        // 1500 to 2500 is kept, and one from 2000 to 2100 is not.
                        if (startSec < requestEnd && endSec >= requestStart)
                        {
                            Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() StartTime = " + drr[1] + " EndTime " + drr[2]);

                            DataSet ds2 = new DataSet();
                            SqlLiteCommand c2 = (SqlLiteCommand)conn.CreateCommand();
                            c2.CommandText = "select title, description, episodetitle from programs where identifier='" + EscapeSql(drr[0].ToString()) + "'";
                            c2.CommandType = CommandType.Text;
                            myDA.SelectCommand = c2;
                            myDA.Fill(ds2);

                            DataSet ds3 = new DataSet();
                            SqlLiteCommand c3 = (SqlLiteCommand)conn.CreateCommand();
                            // The full genre list is read, ordered by identifier, for each
                            // matching entry and used as a lookup table.
                            c3.CommandText = "select name from genres order by identifier";
                            c3.CommandType = CommandType.Text;
                            myDA.SelectCommand = c3;
                            myDA.Fill(ds3);

                            string genre = "";
                            DataSet ds4 = new DataSet();
                            SqlLiteCommand c4 = (SqlLiteCommand)conn.CreateCommand();
                            c4.CommandText = "select genre from programgenres where identifier='" + EscapeSql(drr[0].ToString()) + "'";
                            c4.CommandType = CommandType.Text;
                            myDA.SelectCommand = c4;
                            myDA.Fill(ds4);

                            foreach (DataRow drr2 in ds4.Tables[0].Rows)
                            {
                                // The genre number is used as a 1-based row index into that list,
                                // so genre 3 reads row 2; only the last genre of the program
                                // survives the loop.
                                int genrenum = Convert.ToInt16(drr2[0]);
                                genre = ds3.Tables[0].Rows[genrenum - 1][0].ToString();

                                genre = genre.Replace("\"", "\"\"\"");
                            }
                            // A program without genres gets a single space so the field is not
                            // empty.
                            if (genre == "")
                                genre = " ";

                            foreach (DataRow drr1 in ds2.Tables[0].Rows)
                            {
                                String strTitle = drr1[0].ToString();
                                strTitle = strTitle.Replace("\"", "\"\"\"");
                                if (strTitle == "")
                                    strTitle = " ";

                                String strDescription = drr1[1].ToString();
                                strDescription = strDescription.Replace("\"", "\"\"\"");
                                if (strDescription == "")
                                    strDescription = " ";

                                String strEpisodeTitle = drr1[2].ToString();
                                strEpisodeTitle = strEpisodeTitle.Replace("\"", "\"\"\"");
                                if (strEpisodeTitle == "")
                                    strEpisodeTitle = " ";

                                // One record is added for each programs row that matches the
                                // entry's identifier.
                                Programs += "\"" + strTitle + "\",\""
                                                + startTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                + endTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                + strDescription + "\",\"" + strEpisodeTitle + "\",\"" + genre + "\";";
                            }
                        }
                    }
                }


                conn.Close();
            }



            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] GetMCEEPG() End " + ex.Message);
            }

            return Programs;
        }

        /// <summary>
        /// Rebuilds ChannelLists from the Media Center lineup and returns it as
        /// "callsign,service,number;" per channel, for example "ABC,12345,5;". Because the list is
        /// cleared and refilled in the returned order, the position of a channel in the text is the
        /// index RecordCurrentProgram expects. On an exception the text built so far is returned.
        /// </summary>
        public string GetMCEchannellist()
        {
            Trace.WriteLine("[CMCEClassLibrary] GetMCEchannellist");
            String strResult = "";

            try
            {

                Lineup lineup = new Lineup();
                IDictionary<string, string> serviceIds = lineup.GetServiceIds();
                IDictionary<string, string> callSigns = lineup.GetCallSigns();

                ChannelLists.Clear();
                // Lineup keys are displayed numbers mapped to service ids; a service with no
                // callsign entry is taken as one with an empty callsign.
                foreach (KeyValuePair<string, string> pair in serviceIds)
                {
                    ChannelInfo channel = new ChannelInfo();
                    // TryGetValue leaves the out field null when no callsign exists, so it is
                    // reset to an empty string before the fallback check.
                    if (!callSigns.TryGetValue(pair.Value, out channel.CallSign))
                        channel.CallSign = String.Empty;
                    channel.Service = pair.Value;
                    channel.DisplayedNumber = pair.Key;

                    // A channel without a callsign shows its displayed number in the callsign
                    // field instead.
                    if (channel.CallSign == String.Empty)
                    {
                        if (channel.DisplayedNumber != String.Empty)
                        {
                            channel.CallSign = channel.DisplayedNumber;
                        }
                    }
                    ChannelLists.Add(channel);
                }

                for (int i = 0; i < ChannelLists.Count; i++)
                {
                    strResult += (
                                             ((ChannelInfo)ChannelLists[i]).CallSign + "," //strEPGServiceCallSign
                                            + ((ChannelInfo)ChannelLists[i]).Service + "," //strEPGServiceID
                                            + ((ChannelInfo)ChannelLists[i]).DisplayedNumber + ";" //strEPGServiceDisplayedNumber
                                            );
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] GetMCEchannellist Exception = " + ex.ToString());
            }
            return strResult;
        }

        //RecordCurrentProgram is for UPnP Live TV only
        public bool RecordCurrentProgram(string ChannelIndex)
        {
            string id = "";
            string newStartTime = "";
            String duration = "";

            try
            {
                // ChannelIndex is a position in ChannelLists; an index out of range or non-numeric
                // text throws and the method returns false.
                id = ((ChannelInfo)ChannelLists[Convert.ToInt32(ChannelIndex)]).DisplayedNumber;
                newStartTime = System.DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss");

                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
                duration = (string)regKey.GetValue("RecordDuration", "120");
                regKey.Close();

                // Has to be set before each AddMCESchedule call, because that call resets it to
                // false on every exit.
                bIsRequestLiveStream = true;
                String strResult = AddMCESchedule(id, newStartTime, duration, "0");
                if (strResult == "") // strResult return with correct string, LlivetvRecord will watch by return of AddMCESchedule
                {
                    return true;
                }
                // "false" means the scheduler refused the request or threw, so there is nothing to
                // retry; LiveStreaming is reset to "0" for the client.
                if (strResult == "false")
                {
                    Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram AddMCESchedule false");

                    CurrentRecord = null;

                    RegistryKey regKey2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                    regKey2.SetValue("LiveStreaming", "0");
                    regKey2.Close();

                    Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 0");

                    return false;
                }

                // With no Requested event in range, GetNearestScheduleEvent returns null and the
                // nearest start stays DateTime.MinValue, so the default 30 minutes is tried.
                DateTime nearestStartTime = GetNearestScheduleEvent()?.StartTime ?? DateTime.MinValue;
                Int64 minutes = 30;

                if (nearestStartTime != DateTime.MinValue)
                {
                    // The tick difference is divided by TicksPerMinute and truncated: a recording
                    // 45 minutes away gives a duration of "45", and one 90 seconds away gives 1.
                    minutes = nearestStartTime.Ticks - DateTime.Now.ToUniversalTime().Ticks;
                    minutes = minutes / TimeSpan.TicksPerMinute;
                }

                Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram AddMCESchedule retry smaller schedule " + Convert.ToString(minutes));
                // Fewer than two minutes leaves no useful recording, so the attempt is abandoned.
                if (minutes < 2)
                {
                    Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram AddMCESchedule new duration too short");

                    CurrentRecord = null;

                    RegistryKey regKey3 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                    regKey3.SetValue("LiveStreaming", "0");
                    regKey3.Close();

                    Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 0");

                    return false;
                }

                duration = Convert.ToString(minutes);

                bIsRequestLiveStream = true;
                strResult = AddMCESchedule(id, newStartTime, duration, "0");
                if (strResult == "") // strResult return with correct string, LlivetvRecord will watch by return of AddMCESchedule
                {
                    return true;
                }// even we failed to schedule again.
                // After a second failure, the id of an event that is already recording is looked
                // up. When there is none, the id is null, GetScheduleRecordPath returns "", and no
                // path is written.
                string recordingScheduleId = GetRecordingScheduleId();
                if (recordingScheduleId != "")
                {
                    string fileName = GetScheduleRecordPath(recordingScheduleId);
                    if (fileName != "")
                    {
                        RegistryKey regKey4 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey4.SetValue("currentRecordPath", fileName);
                        regKey4.Close();

                        // Publishes the current recording's file path and signals the client so it
                        // can use that recording instead.
                        SetEvent(MCENextScheduleEvent);
                    }
                }

                RegistryKey regKey5 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                regKey5.SetValue("LiveStreaming", "0");
                regKey5.Close();

                // The event is signalled again after LiveStreaming is reset, and the method still
                // returns true even though no new schedule was made.
                SetEvent(MCENextScheduleEvent);

                Trace.WriteLine("[CMCEClassLibrary] LiveStreaming 0");

                CurrentRecord = null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram ErrMsg=" + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the Requested event with the earliest start time in the query window, or null
        /// when there is none. The first event seeds the minimum, and any later one with an earlier
        /// start replaces it.
        /// </summary>
        private ScheduleEvent GetNearestScheduleEvent()
        {
            DateTime dtNow = DateTime.Now.ToUniversalTime();
            DateTime dtEnd = dtNow.AddDays(fEPGRange);
            ICollection<ScheduleEvent> iScheduleEvents = _EventSchedule.GetScheduleEvents(dtNow, dtEnd, ScheduleEventStates.Requested);
            DateTime nearestStartTime = DateTime.MinValue;
            ScheduleEvent nearestScheduleEvent = null;

            foreach (ScheduleEvent se in iScheduleEvents)
            {
                if (nearestStartTime == DateTime.MinValue)
                {
                    nearestScheduleEvent = se;
                    nearestStartTime = se.StartTime;
                }
                int result = DateTime.Compare(nearestStartTime, se.StartTime);
                if (result > 0)
                {
                    nearestScheduleEvent = se;
                    nearestStartTime = se.StartTime;
                }
            }

            return nearestScheduleEvent;
        }

        /// <summary>
        /// Finds the guide entry on service id that spans the current time and returns its
        /// channel's virtual number, its program title and its raw start time. It keeps scanning,
        /// so the last spanning entry wins. It returns true only when a title row was found, and
        /// false on any exception.
        /// </summary>
        public bool GetCurrentProgramData(string id, out string ProgramId, out string ProgramTitle, out string ProgramTime)
        {
            bool bResult = false;
            ProgramId = "";
            ProgramTitle = "";
            ProgramTime = "";

            try
            {

                DataSet ds = new DataSet();
                SqlLiteConnection conn = new SqlLiteConnection();
                Microsoft.Ehome.Epg.Guide.Initialize();

                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                string currentEpg = (string)regKey.GetValue("currentEpg");
                regKey.Close();

                conn.Init(currentEpg.ToString(), true);
                conn.Open();

                SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();

                // id is the service id that the channel list gives (services.id), which the guide
                // entries reach through the service's internal identifier.
                c.CommandText = "select scheduleentries.program, scheduleentries.starttime, scheduleentries.endtime from scheduleentries, services where services.identifier = scheduleentries.service and services.id = '" + EscapeSql(id) + "' order by scheduleentries.starttime";
                c.CommandType = CommandType.Text;
                SqlLiteDataAdapter myDA = new SqlLiteDataAdapter();
                myDA.SelectCommand = c;
                myDA.Fill(ds);

                foreach (DataRow drr in ds.Tables[0].Rows)
                {
                    if (drr[0].ToString().Trim() != String.Empty)
                    {
                        DateTime StartTime = (DateTime)drr[1];
                        DateTime EndTime = (DateTime)drr[2];
                        // An entry counts as current when its start is at or before now and its
                        // end is after now.
                        if (StartTime.ToLocalTime() <= System.DateTime.Now.ToLocalTime())
                        {
                            if (EndTime.ToLocalTime() > System.DateTime.Now.ToLocalTime())
                            {
                                DataSet ds2 = new DataSet();
                                SqlLiteCommand c2 = (SqlLiteCommand)conn.CreateCommand();
                                c2.CommandText = "select title from programs where identifier='" + EscapeSql(drr[0].ToString()) + "'";
                                c2.CommandType = CommandType.Text;
                                myDA.SelectCommand = c2;
                                myDA.Fill(ds2);

                                DataSet ds3 = new DataSet();
                                SqlLiteCommand c3 = (SqlLiteCommand)conn.CreateCommand();
                                c3.CommandText = "select virtualchannelnumber from services where id='" + EscapeSql(id) + "'"; // DisplayValue = VirtualChannelNumber
                                c3.CommandType = CommandType.Text;
                                myDA.SelectCommand = c3;
                                myDA.Fill(ds3);
                                // Rows[0] throws when the service has no row, which the catch
                                // turns into false.
                                DataRow drr3 = ds3.Tables[0].Rows[0];

                                ProgramId = drr3[0].ToString();
                                foreach (DataRow drr2 in ds2.Tables[0].Rows)
                                {
                                    ProgramTitle = drr2[0].ToString();
                                    // The start time is formatted as stored, without conversion to
                                    // local time.
                                    ProgramTime = ((DateTime)drr[1]).ToString("yyyy-MM-ddTHH:mm:ss");
                                    bResult = true;
                                }
                            }
                        }
                    }
                }

                conn.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary][GetCurrentProgramData] Exception = " + ex.Message);
                bResult = false;
            }
            return bResult;
        }

        //For get record path polling from mce remote
        public string GetRecordingScheduleId()
        {
            string result = null;
            DateTime dtNow = DateTime.Now.ToUniversalTime();
            DateTime dtEnd = dtNow.AddDays(fEPGRange);
            ICollection<ScheduleEvent> iScheduleEvents = _EventSchedule.GetScheduleEvents(dtNow, dtEnd, ScheduleEventStates.Scheduled);

            foreach (ScheduleEvent se in iScheduleEvents)
            {
                result = se.Id;
            }

            Trace.WriteLine("[CMCEClassLibrary] GetRecordingScheduleId " + result);
            return result;
        }


        /// <summary>
        /// Returns the "FileName" property of the event with this id; a null id returns "" before
        /// any lookup, which lets callers pass GetRecordingScheduleId's null result directly.
        /// </summary>
        public string GetScheduleRecordPath(string id)
        {
            string resultpath = "";

            Trace.WriteLine("[CMCEClassLibrary] GetScheduleRecordPath 1");
            if(id == null)
                return resultpath;
            
            Trace.WriteLine("[CMCEClassLibrary] GetScheduleRecordPath 2");
            ScheduleEvent se = _EventSchedule.GetScheduleEventWithId(id);

            Trace.WriteLine("[CMCEClassLibrary] GetScheduleRecordPath 3");
            resultpath = se.GetExtendedProperty("FileName").ToString();

            return resultpath;
        }

        /// <summary>
        /// Reads the currentRecordPath value that the handler or RecordCurrentProgram writes; it is
        /// null if never written, and the key itself has to exist.
        /// </summary>
        public string GetLiveTvRecordPath()
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            string returnPath = (string)regKey.GetValue("currentRecordPath");
            regKey.Close();
            return returnPath;
        }

        /// <summary>
        /// Reports the recording a client should switch to, as six quoted fields plus a status
        /// field. With no live recording set, an event that is already recording is returned with
        /// status "2". Otherwise the earliest Requested event other than CurrentRecord is returned
        /// with status "1", but only when it starts in under two minutes. All other cases return
        /// "", and exceptions are traced and return what was built.
        /// </summary>
        public string GetApproachingSchedule()
        {
            string returnPath = "";
            DateTime dtStart, dtEnd;
            ICollection<ScheduleEvent> iScheduleEvents;
            ScheduleEvent nearestScheduleEvent;
           
            try
            {
                dtStart = DateTime.Now.ToUniversalTime();
                dtEnd = dtStart.AddDays(fEPGRange);

                iScheduleEvents = null;
                nearestScheduleEvent = null;

                Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule CurrentRecord == " + CurrentRecord);
                if (CurrentRecord == null)
                {
                    Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule CurrentRecord == null");
                    iScheduleEvents = _EventSchedule.GetScheduleEvents(dtStart, dtEnd, ScheduleEventStates.Scheduled);
                    // The last Scheduled event in enumeration order is taken, matching
                    // GetRecordingScheduleId.
                    foreach (ScheduleEvent se in iScheduleEvents)
                    {
                        nearestScheduleEvent = se;
                    }
                    if (nearestScheduleEvent != null)
                    {
                        SqlLiteConnection conn = new SqlLiteConnection();
                        Microsoft.Ehome.Epg.Guide.Initialize();

                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                        string currentEpg = (string)regKey.GetValue("currentEpg");
                        regKey.Close();

                        conn.Init(currentEpg.ToString(), true);
                        conn.Open();

                        String strServiceID = nearestScheduleEvent.GetExtendedProperty("ServiceID").ToString();
                        String strTitle = GetTitle(nearestScheduleEvent);
                        if (strTitle == "")
                            strTitle = " ";
                        strTitle = strTitle.Replace("\"", "\"\"\"");
                        String strDescription = GetDescription(nearestScheduleEvent);
                        if (strDescription == "")
                            strDescription = " ";
                        strDescription = strDescription.Replace("\"", "\"\"\"");

                        DataSet resultdata = new DataSet();
                        SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();
                        c.CommandText = "select callsign from services where id='" + EscapeSql(strServiceID) + "'";
                        c.CommandType = CommandType.Text;
                        SqlLiteDataAdapter myDA = new SqlLiteDataAdapter();
                        myDA.SelectCommand = c;
                        myDA.Fill(resultdata);

                        resultdata = GetCallsignFromChannelNumber(conn, strServiceID, resultdata, myDA);

                        foreach (DataRow drr in resultdata.Tables[0].Rows)
                        {
                            returnPath += "\"" + drr[0].ToString() + "\",\""
                                                    + nearestScheduleEvent.StartTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                    + nearestScheduleEvent.EndTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                    + strTitle + "\",\""
                                                    + strDescription + "\",\""
                                                    + nearestScheduleEvent.Id;
                        }
                        Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule use now " + returnPath);
                        // The status is appended only when a callsign or channel row was found;
                        // the method returns here either way, without looking at Requested events.
                        if (returnPath != "")
                            returnPath += "\",\"2\";";
                        conn.Close();

                        return returnPath;
                    }
                }

                iScheduleEvents = _EventSchedule.GetScheduleEvents(dtStart, dtEnd, ScheduleEventStates.Requested);
                nearestScheduleEvent = null;

                foreach (ScheduleEvent se in iScheduleEvents)
                {
                    // The live recording's own event is skipped so it is never reported as the
                    // next one.
                    if (se.Id == CurrentRecord)
                        continue;
                    if (nearestScheduleEvent == null)
                    {
                        nearestScheduleEvent = se;
                    }
                    else
                    {
                        int result = DateTime.Compare(nearestScheduleEvent.StartTime, se.StartTime);
                        if (result > 0)
                        {
                            nearestScheduleEvent = se;
                        }
                    }
                }

                if (nearestScheduleEvent == null)
                {
                    return "";
                }

                // Whole minutes until the nearest start, truncated; a start 100 seconds away gives
                // 1, which falls under the two-minute threshold.
                Int64 minutes = nearestScheduleEvent.StartTime.Ticks - DateTime.Now.ToUniversalTime().Ticks;
                minutes = minutes / TimeSpan.TicksPerMinute;

                if (minutes < 2)
                {
                    SqlLiteConnection conn = new SqlLiteConnection();
                    Microsoft.Ehome.Epg.Guide.Initialize();

                    RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
                    string currentEpg = (string)regKey.GetValue("currentEpg");
                    regKey.Close();

                    conn.Init(currentEpg.ToString(), true);
                    conn.Open();

                    String strServiceID = nearestScheduleEvent.GetExtendedProperty("ServiceID").ToString();
                    String strTitle = GetTitle(nearestScheduleEvent);
                    if (strTitle == "")
                        strTitle = " ";
                    strTitle = strTitle.Replace("\"", "\"\"\"");
                    String strDescription = GetDescription(nearestScheduleEvent);
                    if (strDescription == "")
                        strDescription = " ";
                    strDescription = strDescription.Replace("\"", "\"\"\"");

                    DataSet resultdata = new DataSet();
                    SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();
                    c.CommandText = "select callsign from services where id='" + EscapeSql(strServiceID) + "'";
                    c.CommandType = CommandType.Text;
                    SqlLiteDataAdapter myDA = new SqlLiteDataAdapter();
                    myDA.SelectCommand = c;
                    myDA.Fill(resultdata);

                    resultdata = GetCallsignFromChannelNumber(conn, strServiceID, resultdata, myDA);

                    foreach (DataRow drr in resultdata.Tables[0].Rows)
                    {
                        returnPath += "\"" + drr[0].ToString() + "\",\""
                                                + nearestScheduleEvent.StartTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                + nearestScheduleEvent.EndTime.ToLocalTime().ToFileTime().ToString() + "\",\""
                                                + strTitle + "\",\""
                                                + strDescription + "\",\""
                                                + nearestScheduleEvent.Id;
                    }
                    conn.Close();

                    returnPath += "\",\"1\";";
                    Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule going to occur." + returnPath);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibrary] GetApproachingSchedule ErrMsg=" + ex.Message);
            }

            return returnPath;
        }

        /// <summary>
        /// Returns ds unchanged when its first cell holds a callsign. When there is no table, no
        /// row or an empty first cell, it queries the service's virtualchannelnumber instead and
        /// returns that new DataSet. The adapter's SelectCommand is replaced as a side effect, and
        /// callers only read Tables[0] afterwards.
        /// </summary>
        private static DataSet GetCallsignFromChannelNumber(SqlLiteConnection conn, string strSid, DataSet ds, SqlLiteDataAdapter adapter)
        {
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0][0].ToString() == "")
            {
                SqlLiteCommand c = (SqlLiteCommand)conn.CreateCommand();
                c.CommandText = "select virtualchannelnumber from services where id='" + EscapeSql(strSid) + "'";
                c.CommandType = CommandType.Text;
                adapter.SelectCommand = c;

                DataSet resultdata = new DataSet();
                adapter.Fill(resultdata);
                ds = resultdata;
            }
            return ds;
        }

        /// <summary>
        /// Handles scheduler state changes. It first waits up to six 500 ms sleeps while an Add
        /// call is still running, then checks each change against several cases that are not
        /// exclusive, so one change can match more than one. It writes the current recording path,
        /// releases the client when the live recording starts, and resets state when that recording
        /// fails or ends. Exceptions are traced and the remaining changes in that batch are
        /// skipped.
        /// </summary>
        protected void OnScheduleEventStateChanged(object sender, ScheduleEventChangedEventArgs e)
        {
            Trace.WriteLine("[CMCEClassLibrary] OnScheduleEventStateChanged, IN,  -------------------------------------------------------------------------");
            // nTryTime counts 5 down to 0, giving at most six waits, about three seconds.
            for (int nTryTime = 5; bIsCurrentIDset == false && nTryTime >= 0; nTryTime--)
            {
                System.Threading.Thread.Sleep(500);
                Trace.WriteLine("[CMCEClassLibrary] OnScheduleEventStateChanged waiting bIsCurrentIDset");
            }
            if (bIsCurrentIDset == false)
                Trace.WriteLine("[CMCEClassLibrary] warning, waiting time out!!");
            
            try
            {
                // dtStart and tsPasses are only used to time the trace output.
                DateTime dtStart = System.DateTime.Now;
                TimeSpan tsPasses = System.DateTime.Now - dtStart;
                int i;
                for (i = 0; i < e.Changes.Length; i++)
                {
                    Trace.WriteLine("[CMCEClassLibrary] ScheduleEventId[" + i + "] = " + e.Changes[i].ScheduleEventId + "[" + CurrentRecord + "](Current), NewState[" + e.Changes[i].NewState + "] ,PreviousState[" + e.Changes[i].PreviousState + "]");

                    // Any event entering Scheduled refreshes currentRecordPath from whichever
                    // event is recording, not necessarily the one that changed.
                    if (e.Changes[i].NewState == ScheduleEventStates.Scheduled)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] CASE 1 , IN");
                        tsPasses = System.DateTime.Now - dtStart;

                        String strID = GetRecordingScheduleId();
                        // GetRecordingScheduleId may return null, which passes this check;
                        // GetScheduleRecordPath then returns "" and the warning branch is taken.
                        if (strID != "")
                        {
                            Trace.WriteLine("[CMCEClassLibrary] CurrentRecording = " + strID);

                            // Write the current record path to the registry.
                            if (GetScheduleRecordPath(strID) != "")
                            {
                                string filepath = GetScheduleRecordPath(strID);

                                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                                regKey.SetValue("currentRecordPath", filepath);
                                regKey.Close();

                                Trace.WriteLine("[CMCEClassLibrary] currentRecordPath = " + filepath);
                            }
                            else
                            {
                                Trace.WriteLine("[CMCEClassLibrary] warning !! currentRecordPath = NULL");
                            }
                        }
                        tsPasses = System.DateTime.Now - dtStart;
                        Trace.WriteLine("[CMCEClassLibrary] CASE 1 , OUT, OnScheduleEventStateChanged End getting currentRecordPath" + tsPasses.Seconds + "." + tsPasses.Milliseconds + "sec");
                    }

                    
                    // Only the live recording's own Requested-to-Scheduled change signals the
                    // client, after sleeping WaitRecordTime seconds on this handler thread so
                    // recording has time to begin.
                    if (e.Changes[i].ScheduleEventId == CurrentRecord && e.Changes[i].NewState == ScheduleEventStates.Scheduled && e.Changes[i].PreviousState == ScheduleEventStates.Requested)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] CASE 2, IN");
                        tsPasses = System.DateTime.Now - dtStart;
                        System.Threading.Thread.Sleep(WaitRecordTime * 1000);

                        //liveTvRecord GetLiveTVRecordPath here will cause long time state wait = =
                        SetEvent(MCENextScheduleEvent);

                        tsPasses = System.DateTime.Now - dtStart;
                        Trace.WriteLine("[CMCEClassLibrary] CASE 2, OUT");
                    }


                    // Any change reaching the Invalid state ends the live stream and flags
                    // currentRecordError, whatever its event id.
                    if (e.Changes[i].NewState == ScheduleEventStates.Invalid)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] CASE 3, IN");
                        CurrentRecord = null;

                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey.SetValue("LiveStreaming", "0");
                        regKey.Close();

                        RegistryKey regKey2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey2.SetValue("currentRecordError", "1");
                        regKey2.Close();

                        bool nSet = SetEvent(MCENextScheduleEvent);
                        Trace.WriteLine("[CMCEClassLibrary] CASE 3, OUT, MCE schedule Error nSet=" + nSet);
                    }

                    // When the live recording completes normally, LiveStreaming and
                    // currentRecordPath are cleared and the second event is signalled instead of
                    // the first.
                    if (e.Changes[i].ScheduleEventId == CurrentRecord && e.Changes[i].NewState == ScheduleEventStates.Completed && e.Changes[i].PreviousState == ScheduleEventStates.Scheduled)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] CASE 4, IN");
                        CurrentRecord = null;

                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey.SetValue("LiveStreaming", "0");
                        regKey.Close();

                        RegistryKey regKey2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey2.SetValue("currentRecordPath", "");
                        regKey2.Close();

                        SetEvent(MCENextScheduleEvent2);

                        Trace.WriteLine("[CMCEClassLibrary] CASE 4, OUT, MCE schedule End");
                    }

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            Trace.WriteLine("[CMCEClassLibrary] OnScheduleEventStateChanged, OUT, -------------------------------------------------------------------------");
        }
    }
}
