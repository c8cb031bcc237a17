/*
 * Connects a COM client to the Media Center recording scheduler and guide database. It lists
 * channels, guide entries and schedules as text made of quoted, comma-separated fields with each
 * record ended by a semicolon, and it submits recording requests through ClickToRecord.
 * RecordCurrentProgram is the main entry, and it needs GetMCEchannellist to have filled
 * ChannelLists first, because its argument is a position in that list. A one-second timer polls
 * the scheduler, writes the active recording's file path and the LiveStreaming flag to the
 * registry, and signals two named global events when the recording it tracks starts and ends.
 * CurrentRecord, bIsRecording and the approaching-schedule fields are shared between the timer
 * threads and the public methods; only GetRecordingScheduleId and GetMatchedScheduleID lock the
 * instance.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using Microsoft.Ehome.Epg.Database;
using Microsoft.Ehome.Epg;
using Microsoft.Win32;
using System.Collections;
using System.Xml;
using MediaCenter.Video;
using ehiProxy;
using ehRecObj;
using System.Threading;
using MCEClassLibrary;

namespace MCEClassLibraryXP
{
    /// <summary>
    /// Exposed to COM with a fixed class id and ProgId and with no generated class interface, so
    /// clients reach it only through ICLMCEHandle; changing the Guid breaks existing registrations.
    /// </summary>
    [GuidAttribute("8630F573-797C-464E-ACF5-E366E863AEF2"), ProgId("MCEClassLibraryXP.CMCEClassLibraryXP"), ClassInterface(ClassInterfaceType.None)]
    public class CMCEClassLibraryXP : ICLMCEHandle
    {
        /// <summary>
        /// Schedule id, as a decimal string, of the recording RecordCurrentProgram started; empty
        /// when none is tracked. The timer raises the start event once after it is set and clears
        /// it when that schedule ends.
        /// </summary>
        string CurrentRecord;
        /// <summary>
        /// Named event signalled after the tracked recording has run WaitRecordTime seconds, and by
        /// RecordCurrentProgram when it falls back to a recording that is already running.
        /// </summary>
        IntPtr MCENextScheduleEvent;
        /// <summary>
        /// Named event signalled after the tracked recording has left the recording states and the
        /// registry values have been reset.
        /// </summary>
        IntPtr MCENextScheduleEvent2;
        /// <summary>
        /// Set once the start event has been raised for CurrentRecord, so each tracked recording
        /// raises it only once; cleared when the end event is raised.
        /// </summary>
        bool	bIsRecording;
		/// <summary>
		/// Record text of the last schedule GetApproachingSchedule reported as starting within two
		/// minutes.
		/// </summary>
		string	strApproachingSchedule;
		/// <summary>
		/// Id of that schedule; the timer clears both approaching fields on its next tick.
		/// </summary>
		string	strApproachingScheduleID;
        /// <summary>
        /// Scratch file that AddMCESchedule and AddMCEEpgSchedule both overwrite with each request
        /// before submitting it.
        /// </summary>
        string RecordRequestXMLpath;

        /// <summary>
        /// Seconds the timer waits after a tracked recording appears before it signals
        /// MCENextScheduleEvent. Read from the registry, default 5.
        /// </summary>
        int WaitRecordTime;
        /// <summary>
        /// Source of the scheduler's item collections; every schedule query goes through it, and
        /// the finalizer disposes it.
        /// </summary>
        RecordHelper objRecordHelper;
        /// <summary>
        /// Channels kept across calls to GetMCEchannellist, one per DisplayOrder; an entry's
        /// position is the index RecordCurrentProgram receives.
        /// </summary>
        ArrayList ChannelLists;
        Thread oThread;

        public CMCEClassLibraryXP()
        {
            // An empty string, not null, marks that no recording is tracked; every check below
            // compares against "".
            CurrentRecord = "";
            MCENextScheduleEvent = IntPtr.Zero;
            MCENextScheduleEvent2 = IntPtr.Zero;
            bIsRecording = false;
            strApproachingSchedule = "";
            strApproachingScheduleID = "";
            // Request file under the all-users application data folder. Its directories must
            // already exist, because XmlTextWriter creates only the file.
            RecordRequestXMLpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyberLink\NordeVel Live\example.xml";
            objRecordHelper = null;
            ChannelLists = new ArrayList();

            Trace.WriteLine("[CMCEClassLibraryXP] CMCEClassLibraryXP()");

			// OpenEvent only opens events that were created elsewhere. If no event with this name
			// exists, the handle stays zero and the later SetEvent calls only return false.
			MCENextScheduleEvent = OpenEvent((IntPtr)0x00100002, false, "Global\\MCENextSchedule");
            MCENextScheduleEvent2 = OpenEvent((IntPtr)0x00100002, false, "Global\\MCENextScheduleGo");

            // The key must exist, or OpenSubKey returns null and the next line throws, which fails
            // construction. The value must be stored as a string, and Convert.ToInt16 limits it to
            // the Int16 range.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            string strWaitRecordTime = (string)regKey.GetValue("WaitRecordTime", "5");
            regKey.Close();
            WaitRecordTime = Convert.ToInt16(strWaitRecordTime);
 
            objRecordHelper = new RecordHelper();

            // Polls once a second. System.Timers.Timer raises Elapsed on pool threads and does not
            // wait for a running handler, so ticks can overlap, for example during the
            // WaitRecordTime sleep.
            System.Timers.Timer myTimer = new System.Timers.Timer();
            myTimer.Interval = 1000;
            myTimer.Elapsed += new System.Timers.ElapsedEventHandler(TestTimer_Elapsed);
            myTimer.Start();
        }

        //Dispose will all the disposable resources
        ~CMCEClassLibraryXP()
        {
            // objRecordHelper is null only when the constructor threw before creating it, for
            // example on a missing registry key; the finalizer still runs for such a partly built
            // object.
            if (objRecordHelper != null)
            {
                objRecordHelper.Dispose();
            }
            Trace.WriteLine("[CMCEClassLibraryXP] ~CMCEClassLibraryXP()");
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, [MarshalAs(UnmanagedType.LPStr)]string lpName);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetEvent(IntPtr lpEvent);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr OpenEvent(IntPtr dwDesiredAccess,bool bInheritHandle,[MarshalAs(UnmanagedType.LPStr)]string lpName);

        /// <summary>
        /// Runs one SQL text against the guide database and returns its results in a new DataSet;
        /// GetMCEchannellist uses it. The text is run exactly as given, and a connection is opened
        /// and closed for each call.
        /// </summary>
        public DataSet SqlCommand(string strCommand)
        {
            DataSet dataSet = new DataSet();

            SqlLiteConnection connection = new SqlLiteConnection();

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            string currentEpg = (string)regKey.GetValue("currentEpg");
            regKey.Close();
            // The path comes from the currentEpg registry value. If that key or value is missing,
            // the call throws before any connection is opened.
            connection.Init(currentEpg.ToString(), true);
            connection.Open();

            SqlLiteCommand command = (SqlLiteCommand)connection.CreateCommand();
            command.CommandText = strCommand;
            command.CommandType = CommandType.Text;

            SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
            adapter.SelectCommand = command;
            // Fill adds the command's results as tables; callers read Tables[0].
            adapter.Fill(dataSet);

            connection.Close();
            return dataSet;
        }

        /// <summary>
        /// Runs every second. It publishes the file path of whatever is recording now, raises the
        /// start event once for CurrentRecord, drops any approaching-schedule note, and raises the
        /// end event when the tracked schedule is gone or finished.
        /// </summary>
        private void TestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Both calls repeat the scheduler query. The path is written only when some
                // schedule is recording and yields a non-empty file name; otherwise
                // currentRecordPath keeps its previous value.
                if (GetScheduleRecordPath(GetRecordingScheduleId()) != "")
                {
                    string strCurrentRecordPath = GetScheduleRecordPath(GetRecordingScheduleId());
                    if (strCurrentRecordPath != "")
                    {
                        // Opened writable, which needs write access to HKLM; a failure here lands
                        // in the catch below.
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey.SetValue("currentRecordPath", strCurrentRecordPath);
                        regKey.Close();
                    }
                }
                // CurrentRecord is set by RecordCurrentProgram on another thread. bIsRecording is
                // set before the sleep, so overlapping ticks skip this branch and the event is
                // signalled only once per tracked recording.
                if (CurrentRecord != "" && bIsRecording == false)
                {
                    bIsRecording = true;
                    // Example: a WaitRecordTime of 5 blocks this tick for 5000 ms before the
                    // signal.
                    Thread.Sleep(WaitRecordTime * 1000);
                    Trace.WriteLine("[CMCEClassLibraryXP] SetEvent = " + CurrentRecord);
                    SetEvent(MCENextScheduleEvent);
                }
                // An approaching schedule stored by GetApproachingSchedule lasts at most until the
                // next tick, about one second, before both fields are cleared here.
                if (strApproachingScheduleID != "")
				{
                    strApproachingScheduleID = "";
                    strApproachingSchedule = "";
                    Trace.WriteLine("[CMCEClassLibraryXP] MCE Approaching Schedule Canceled");
				}
                if (bIsRecording == true && CurrentRecord != "")
                {
                    IRecordingScheduleItems RecordingScheduleItems = default(IRecordingScheduleItems);
                    IRecordingScheduleItem RecordingScheduleItem = null;
                    RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();
                    // CurrentRecord must parse as Int32; a non-numeric value throws, and the tick
                    // ends in the catch.
                    RecordingScheduleItem = RecordingScheduleItems.ItemWithID(Convert.ToInt32(CurrentRecord));
                    // A null item means the schedule was removed. In that case, and when the
                    // schedule ends, fails or is cancelled, live streaming is switched off and the
                    // path is cleared before the end event is raised, so the listener reads the
                    // updated registry values.
                    if (RecordingScheduleItem == null || RecordingScheduleItem.State == DVRSTATE.SCHEDULE_RECORDING_CANCELLED || RecordingScheduleItem.State == DVRSTATE.SCHEDULE_COMPLETED || RecordingScheduleItem.State == DVRSTATE.SCHEDULE_RECORDING_COMPLETED || RecordingScheduleItem.State == DVRSTATE.SCHEDULE_RECORDING_FAILED)
                    {
                        bIsRecording = false;
                        RegistryKey liveStreamingKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        liveStreamingKey.SetValue("LiveStreaming", "0");
                        liveStreamingKey.Close();
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey.SetValue("currentRecordPath", "");
                        regKey.Close();
                        CurrentRecord = "";
                        // Signalled after CurrentRecord has been cleared, so a new
                        // RecordCurrentProgram call can start tracking again.
                        SetEvent(MCENextScheduleEvent2);
                    }                    
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced. The next tick starts over with the shared fields as
                // they were left.
                Trace.WriteLine("[CMCEClassLibraryXP] OnTimer" + ex.Message);
            }
        }

        /// <summary>
        /// Removes the schedule with the given numeric id. It returns false after tracing when id
        /// does not parse, the lookup fails or Remove throws, and true otherwise.
        /// </summary>
        public bool DeleteMCESchedule(string id)
        {
            Trace.WriteLine("[CMCEClassLibraryXP]MCE schedule id = " + id);
            try
            {
                IRecordingScheduleItems RecordingScheduleItems = default(IRecordingScheduleItems);
                IRecordingScheduleItem RecordingScheduleItem = null;
                RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();
                // id must parse as Int32; a parse failure is reported as false like any other
                // error.
                RecordingScheduleItem = RecordingScheduleItems.ItemWithID(Convert.ToInt32(id));
                RecordingScheduleItems.Remove(RecordingScheduleItem);
                Trace.WriteLine("[CMCEClassLibraryXP]Succeed to delete MCE schedule");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP]" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a manual recording request for channel number id, starting at StartTime for the
        /// given duration, submits it and reports the result as text. Success gives "". Any failure
        /// gives "false". RequestAccepted or RetriedWithNewTuner give the existing schedules that
        /// match the returned program details. RecordCurrentProgram reads any other non-empty
        /// answer as a conflict list. When those two results find no match, the answer is also "",
        /// the same as Success.
        /// </summary>
        public string AddMCESchedule(string id, string StartTime, string duration, string RepeatMode)
        {
            Trace.WriteLine("[CMCEClassLibraryXP] AddMCESchedule"+id+" "+StartTime+" "+duration);
            // RepeatMode must parse as Int16, or the call throws before the file is written; the
            // exception is not caught in this method.
            short nRepeatMode = Convert.ToInt16(RepeatMode);
            // Overwrites the shared request file, which is closed before it is read back below.
            XmlTextWriter xmlWriter = new XmlTextWriter(RecordRequestXMLpath, System.Text.Encoding.UTF8);
            xmlWriter.Formatting = System.Xml.Formatting.Indented;

            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("clickToRecord", "urn:schemas-microsoft-com:ehome:clicktorecord");
            xmlWriter.WriteStartElement("body");
            xmlWriter.WriteStartElement("programRecord");
            xmlWriter.WriteAttributeString("programDuration", duration);
            // Only values 1 through 127, which fit in seven bits, mark the request as recurring
            // and pass RepeatMode through as daysOfWeek. A value of 0, a negative value or 128 and
            // above gives a one-time request. Example: "5" is recurring, "128" is not.
            if (nRepeatMode >0 && nRepeatMode<128)
            {
                xmlWriter.WriteAttributeString("daysOfWeek", RepeatMode);
                xmlWriter.WriteAttributeString("isRecurring", "true");
            }
            xmlWriter.WriteStartElement("service");
            xmlWriter.WriteStartElement("key");
            xmlWriter.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:service#mappedChannelNumber");
            xmlWriter.WriteAttributeString("match", "exact");
            // id is matched exactly against the guide's mapped channel number, so it must be
            // written the way the guide stores it.
            xmlWriter.WriteString(id);
            xmlWriter.WriteEndElement(); // key
            xmlWriter.WriteEndElement(); // service
            xmlWriter.WriteStartElement("airing");
            xmlWriter.WriteStartElement("key");
            xmlWriter.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:airing#starttime");
            // StartTime is written unchanged; RecordCurrentProgram passes local time as
            // yyyy-MM-ddTHH:mm:ss.
            xmlWriter.WriteString(StartTime);
            xmlWriter.WriteEndElement(); // key
            xmlWriter.WriteEndElement(); // airing
            xmlWriter.WriteEndElement(); // programRecord
            xmlWriter.WriteEndElement(); // body
            xmlWriter.WriteEndElement(); // clickToRecord
            xmlWriter.WriteEndDocument();
            // Closing flushes the document, so the reads below see the complete request.
            xmlWriter.Close();

            try
            {
                Trace.WriteLine("[CMCEClassLibraryXP] new FileStream");
                // Opens and closes the file only to confirm it can be read; any failure returns
                // "false" before the request is submitted.
                FileStream fs = new FileStream(RecordRequestXMLpath, FileMode.Open, FileAccess.Read);
                fs.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP] example.xml could not be read");
                Trace.WriteLine(ex.Message);
                return "false";
            }

            Trace.WriteLine("[CMCEClassLibraryXP] open FileStream");
            TextReader textReader = null;
            try
            {
                textReader = File.OpenText(RecordRequestXMLpath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP] File.OpenText error" + ex.Message);
                return "false";
            }
            Trace.WriteLine("[CMCEClassLibraryXP] open FileStream end");
            string text = textReader.ReadToEnd();
            textReader.Close();
            Trace.WriteLine("[CMCEClassLibraryXP] FileStream ReadToEnd");
				
			// The file text is re-encoded as UTF-8 into a memory stream, and the submission reads
			// from that stream rather than from the file.
			UTF8Encoding encoding = new UTF8Encoding();
            byte[] encodedBytes = encoding.GetBytes(text);
            Stream stream = new MemoryStream(encodedBytes);

            ProgramDetails[] details;
            ClickToRecord.SubmitResult result;
            try
            {
                Trace.WriteLine("[CMCEClassLibraryXP] AddMCESchedule Start");
                // TryNewTuners is the conflict policy passed to the scheduler. details is filled
                // by the call and is compared below with the existing schedules.
                result = ClickToRecord.Submit(stream, ClickToRecord.ConflictResolutionPolicy.TryNewTuners, out details);                             
                Trace.WriteLine("[CMCEClassLibraryXP] AddMCESchedule result = " + result.ToString());
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Exception from ClickToRecord.Submit()");
                Trace.WriteLine(ex.Message);
                return "false";
            }
            finally
            {
                // The memory stream is closed on every path, including the return in the catch.
                stream.Close();
            }

            switch (result)
            {
                case ClickToRecord.SubmitResult.Success:
                case ClickToRecord.SubmitResult.RequestAccepted:
                case ClickToRecord.SubmitResult.RetriedWithNewTuner:
                    {
                        Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict Start");
                        string strResult = "";
                        // Success ends here with an empty string; only the other two accepted
                        // results go on to list matching schedules.
                        if (result == ClickToRecord.SubmitResult.Success)
                            return strResult;
                        
                        try
                        {
                            Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict Start 1");
                            IRecordingScheduleItems RecordingScheduleItems = default(IRecordingScheduleItems);
                            IRecordingScheduleItemsIDs RecordingScheduleItemsIDs = null;
                            Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict Start 2");
                            RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();
                            Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict Start 3");
                            // Scans schedules in the recording, pending, finished and scheduled
                            // states. An item is kept when its channel, start and end all equal
                            // those of some entry in details.
                            RecordingScheduleItemsIDs = RecordingScheduleItems.ItemsWithState(DVRSTATE.SCHEDULE_RECORDING_COMPLETED | DVRSTATE.SCHEDULE_RECORDING_FAILED | DVRSTATE.SCHEDULE_RECORDING_OK | DVRSTATE.SCHEDULE_RECORDING | DVRSTATE.SCHEDULE_RECORDING_PENDING | DVRSTATE.SCHEDULE_ON);
                            Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict Start 4");
                            for (int i = 0; i < RecordingScheduleItemsIDs.Count; ++i)
                            {
                                IRecordingScheduleItem ScheduleItem = RecordingScheduleItemsIDs.ScheduleItem(i);
                                Boolean bTargetProgram = false;
                                for (int j = 0; j < details.Length; ++j)
                                {
                                    // Times are compared exactly, so a difference of one second
                                    // means no match.
                                    if (ScheduleItem.ChannelNum == details[j].MappedChannelNumber && ScheduleItem.StartTime == details[j].StartTime && ScheduleItem.EndTime == details[j].EndTime)
                                    {
                                        bTargetProgram = true;
                                    }
                                }
                                if (bTargetProgram == true)
                                {
                                    // title
                                    string strTitle = ScheduleItem.Title;
                                    // An empty or null title becomes a single space, so the field
                                    // is never empty.
                                    if (strTitle == "" || strTitle == null)
                                    {
                                        strTitle = " ";
                                    }
                                    // Each double quote becomes three, so the field can sit inside
                                    // the quoted record. Example: Say "Hi" becomes Say """Hi""".
                                    strTitle = strTitle.Replace("\"", "\"\"\"");
                                    // description
                                    string strDescription = ScheduleItem.Description;
                                    if (strDescription == "" || strDescription == null)
                                    {
                                        strDescription = " ";
                                    }
                                    strDescription = strDescription.Replace("\"", "\"\"\"");
                                    // start time
                                    DateTime startTime = ScheduleItem.StartTime;
                                    // end time
                                    DateTime endTime = ScheduleItem.EndTime;
                                    // output conflict schedule items
                                    strResult = strResult + "\"" + ScheduleItem.CallSign + "\",\"" + startTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + endTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + strTitle + "\",\"" + strDescription + "\",\"" + ScheduleItem.Id + "\";";
                                    Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict " + strResult);
                                }
                                
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("[CMCEClassLibraryXP] Exception from ClickToRecord.Submit() Conflict " + ex.Message);
                            // Any error while listing turns the whole answer into "false", even
                            // though the request was already accepted.
                            return "false";
                        }

                        // Empty when no existing schedule matches the details;
                        // RecordCurrentProgram then treats the request as successful.
                        return strResult;
                    }

                default:
                    {
                        // Any other SubmitResult is reported as "false", the same answer as an
                        // exception.
                        return "false";
                    }
            }
        }

        /// <summary>
        /// Builds a guide request that matches channel number id, the exact ProgramTitle and
        /// StartTime, and submits it. Only Success returns text: the scheduled items that match the
        /// returned details, empty when none do. RequestAccepted, RetriedWithNewTuner, any other
        /// result and any exception all give "false", unlike AddMCESchedule. RecordCurrentProgram
        /// treats "" as success.
        /// </summary>
        public string AddMCEEpgSchedule(string id, string StartTime, string ProgramTitle, string RepeatMode)
        {
            Trace.WriteLine("[CMCEClassLibraryXP] AddMCEEpgSchedule" + id + " " + StartTime + " " + ProgramTitle);
            // RepeatMode must parse as Int16. Any positive value only sets isRecurring; no
            // daysOfWeek attribute is written here.
            short nRepeatMode = Convert.ToInt16(RepeatMode);
            XmlTextWriter xmlWriter = new XmlTextWriter(RecordRequestXMLpath, System.Text.Encoding.UTF8);
            xmlWriter.Formatting = System.Xml.Formatting.Indented;

            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("clickToRecord", "urn:schemas-microsoft-com:ehome:clicktorecord");
            xmlWriter.WriteStartElement("body");
            xmlWriter.WriteStartElement("programRecord");
            if (nRepeatMode > 0)
            {
                xmlWriter.WriteAttributeString("isRecurring", "true");
            }
            xmlWriter.WriteStartElement("service");
            xmlWriter.WriteStartElement("key");
            xmlWriter.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:service#mappedChannelNumber");
            xmlWriter.WriteAttributeString("match", "exact");
            xmlWriter.WriteString(id);
            xmlWriter.WriteEndElement(); // key
            xmlWriter.WriteEndElement(); // service
            xmlWriter.WriteStartElement("program");
            xmlWriter.WriteStartElement("key");
            xmlWriter.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:program#title");
            xmlWriter.WriteAttributeString("match", "exact");
            // The title must equal the guide's program title exactly; RecordCurrentProgram
            // supplies it from the programs table through GetCurrentProgramData.
            xmlWriter.WriteString(ProgramTitle);
            xmlWriter.WriteEndElement(); // key
            xmlWriter.WriteEndElement(); // program
            xmlWriter.WriteStartElement("airing");
            xmlWriter.WriteStartElement("key");
            xmlWriter.WriteAttributeString("field", "urn:schemas-microsoft-com:ehome:epg:airing#starttime");
            xmlWriter.WriteString(StartTime);
            xmlWriter.WriteEndElement(); // key
            xmlWriter.WriteEndElement(); // airing
            xmlWriter.WriteEndElement(); // programRecord
            xmlWriter.WriteEndElement(); // body
            xmlWriter.WriteEndElement(); // clickToRecord
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();

            FileStream fs;
            try
            {
                Trace.WriteLine("[CMCEClassLibraryXP] new FileStream");
                // A failed open returns "false". On success the handle is closed at once and the
                // file is reopened as text below, where failures are not caught.
                fs = new FileStream(RecordRequestXMLpath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP] new FileStream bad"+ex.ToString());
                return "false";
            }
            fs.Close();

            Trace.WriteLine("[CMCEClassLibraryXP] open FileStream");
            TextReader textReader = File.OpenText(RecordRequestXMLpath);
            string text = textReader.ReadToEnd();
            textReader.Close();
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] encodedBytes = encoding.GetBytes(text);
            Stream stream = new MemoryStream(encodedBytes);

            ProgramDetails[] details;
            ClickToRecord.SubmitResult result;
            try
            {
                Trace.WriteLine("[CMCEClassLibraryXP] AddMCEEpgSchedule Start");
                // Submitted with the same TryNewTuners policy as the manual request.
                result = ClickToRecord.Submit(stream, ClickToRecord.ConflictResolutionPolicy.TryNewTuners, out details);
                Trace.WriteLine("[CMCEClassLibraryXP] AddMCEEpgSchedule result = " + result.ToString());
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP] Exception from ClickToRecord.Submit()"+ex.ToString());
                return "false";
            }
            finally
            {
                stream.Close();
            }

            switch (result)
            {
                case ClickToRecord.SubmitResult.Success:
                case ClickToRecord.SubmitResult.RequestAccepted:
                case ClickToRecord.SubmitResult.RetriedWithNewTuner:
                    {
                        Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict Start");
                        string strResult = "";
                        try
                        {
                            IRecordingScheduleItems RecordingScheduleItems = default(IRecordingScheduleItems);
                            IRecordingScheduleItemsIDs RecordingScheduleItemsIDs = null;
                            RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();
                            // Only schedules in the scheduled state are scanned here, unlike
                            // AddMCESchedule, so a matching item that is already recording is not
                            // listed.
                            RecordingScheduleItemsIDs = RecordingScheduleItems.ItemsWithState(DVRSTATE.SCHEDULE_ON);

                            for (int i = 0; i < RecordingScheduleItemsIDs.Count; ++i)
                            {
                                // When the submission filled no details, the loop adds nothing and
                                // the answer stays empty.
                                if (details != null)
                                {
                                    Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict Start details.Length=" + details.Length);
                                    IRecordingScheduleItem ScheduleItem = RecordingScheduleItemsIDs.ScheduleItem(i);
                                    Boolean bTargetProgram = false;
                                    for (int j = 0; j < details.Length; ++j)
                                    {
                                        if (ScheduleItem.ChannelNum == details[j].MappedChannelNumber && ScheduleItem.StartTime == details[j].StartTime && ScheduleItem.EndTime == details[j].EndTime)
                                        {
                                            bTargetProgram = true;
                                        }
                                    }
                                    if (bTargetProgram == true)
                                    {
                                        // title
                                        string strTitle = ScheduleItem.Title;
                                        if (strTitle == "" || strTitle == null)
                                        {
                                            strTitle = " ";
                                        }
                                        strTitle = strTitle.Replace("\"", "\"\"\"");
                                        // description
                                        string strDescription = ScheduleItem.Description;
                                        if (strDescription == "" || strDescription == null)
                                        {
                                            strDescription = " ";
                                        }
                                        strDescription = strDescription.Replace("\"", "\"\"\"");
                                        // start time
                                        DateTime startTime = ScheduleItem.StartTime;
                                        // end time
                                        DateTime endTime = ScheduleItem.EndTime;

                                        // output search schedule items
                                        strResult = strResult + "\"" + ScheduleItem.CallSign + "\",\"" + startTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + endTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + strTitle + "\",\"" + strDescription + "\",\"" + ScheduleItem.Id + "\";";
                                        Trace.WriteLine("[CMCEClassLibraryXP] ClickToRecord.Submit() Conflict " + strResult);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("[CMCEClassLibraryXP] Exception from ClickToRecord.Submit() Conflict " + ex.Message);
                            return "false";
                        }

                        // The list is built for all three accepted results but returned only for
                        // Success; the other two fall through to the final "false".
                        if (result == ClickToRecord.SubmitResult.Success)
                            return strResult;
                    }
                    break;

                default:
                    {
                        return "false";
                    }
            }
            return "false";
        }

        /// <summary>
        /// Lists every schedule in the recording, pending, finished and scheduled states as quoted
        /// records, using the same fields as the conflict lists plus a seventh. That field is
        /// "IsOccurring" for SCHEDULE_RECORDING or SCHEDULE_RECORDING_OK and "WillOccur" for every
        /// other state, so finished and failed items are also marked WillOccur. Any error returns
        /// "false".
        /// </summary>
        public string GetMCESchedule(string StartTime, string EndTime)
        {
            string strResult = "";
            IRecordingScheduleItems RecordingScheduleItems=null;
            IRecordingScheduleItemsIDs RecordingScheduleItemsIDs=null;
            try
            {
                RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();
                RecordingScheduleItemsIDs = RecordingScheduleItems.ItemsWithState(DVRSTATE.SCHEDULE_RECORDING_COMPLETED | DVRSTATE.SCHEDULE_RECORDING_FAILED | DVRSTATE.SCHEDULE_RECORDING_OK | DVRSTATE.SCHEDULE_RECORDING | DVRSTATE.SCHEDULE_RECORDING_PENDING | DVRSTATE.SCHEDULE_ON);
                for (int i = 0; i < RecordingScheduleItemsIDs.Count; ++i)
                {
                    IRecordingScheduleItem ScheduleItem = RecordingScheduleItemsIDs.ScheduleItem(i);

                    // title
                    string strTitle = ScheduleItem.Title;
                    if (strTitle == "" || strTitle == null)
                    {
                        strTitle = " ";
                    }
                    strTitle = strTitle.Replace("\"", "\"\"\"");
                    // description
                    string strDescription = ScheduleItem.Description;
                    if (strDescription == "" || strDescription == null)
                    {
                        strDescription = " ";
                    }
                    strDescription = strDescription.Replace("\"", "\"\"\"");
                    // start time
                    DateTime startTime = ScheduleItem.StartTime;
                    // end time
                    DateTime endTime = ScheduleItem.EndTime;
                    Trace.WriteLine("[CMCEClassLibraryXP] GetMCESchedule State = " + ScheduleItem.State);
                    if (ScheduleItem.State == DVRSTATE.SCHEDULE_RECORDING || ScheduleItem.State == DVRSTATE.SCHEDULE_RECORDING_OK)
                    {
                        strResult = strResult + "\"" + ScheduleItem.CallSign + "\",\"" + startTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + endTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + strTitle + "\",\"" + strDescription + "\",\"" + ScheduleItem.Id + "\",\"IsOccurring\";";
                    }
                    else
                    {
                        strResult = strResult + "\"" + ScheduleItem.CallSign + "\",\"" + startTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + endTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + strTitle + "\",\"" + strDescription + "\",\"" + ScheduleItem.Id + "\",\"WillOccur\";";
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP] Exception from ClickToRecord.Submit() Conflict " + ex.Message);
                return "false";
            }

            Trace.WriteLine("[CMCEClassLibraryXP] GetMCESchedule " + strResult);
            return strResult;
        }

        /// <summary>
        /// Returns the guide entries of one service that overlap a window given in seconds, one
        /// quoted record per program row. StartTime and EndTime must parse as Int64 on the seconds
        /// scale computed below, or the call throws.
        /// </summary>
        public string GetMCEEPG(string ServiceId, string StartTime, string EndTime)
        {
            string strResult = "";
            DataSet dataSet = new DataSet();

            SqlLiteConnection connection = new SqlLiteConnection();

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            string currentEpg = (string)regKey.GetValue("currentEpg");
            regKey.Close();
            connection.Init(currentEpg.ToString(), true);
            connection.Open();

            SqlLiteCommand command = (SqlLiteCommand)connection.CreateCommand();
            // ServiceId is compared as text with single quotes doubled, so a'b becomes a''b inside
            // the literal; null is treated as an empty id.
            command.CommandText = "select scheduleentries.program, scheduleentries.starttime, scheduleentries.endtime from scheduleentries, services where services.identifier = scheduleentries.service and services.id = '" + (ServiceId ?? string.Empty).Replace("'", "''") + "' order by scheduleentries.starttime";
            Trace.WriteLine("[CMCEClassLibraryXP] GetMCEEPG = " + command.CommandText);
            command.CommandType = CommandType.Text;

            SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);

            // Rows arrive in start-time order, so the records come out in that order.
            foreach (DataRow dsRow in dataSet.Tables[0].Rows)
            {
                // Rows with an empty program reference are skipped.
                if (dsRow[0].ToString().Trim() != string.Empty)
                {
                    DateTime startTime = (DateTime)dsRow[1];
                    DateTime endTime = (DateTime)dsRow[2];
                    Trace.WriteLine("[CLScheduleHandling] GetMCEEPG() StartTime = " + ((startTime.ToLocalTime().ToFileTime() - 116444736000000000) / TimeSpan.TicksPerSecond) + " EndTime " + ((endTime.ToLocalTime().ToFileTime() - 116444736000000000) / TimeSpan.TicksPerSecond));
                    Trace.WriteLine("[CLScheduleHandling] GetMCEEPG() StartTime = " + StartTime + " EndTime " + EndTime);
                    // Each time becomes whole seconds: the ToFileTime value of the local time,
                    // minus the fixed offset, divided by ticks per second. A row is skipped when
                    // both its ends lie after EndTime or both lie before StartTime, so an entry
                    // that overlaps or spans the window is kept. Example with a window of 1000 to
                    // 2000: 900 to 1100 and 500 to 2500 are kept, while 500 to 900 and 2100 to
                    // 2200 are skipped.
                    if ((startTime.ToLocalTime().ToFileTime() - 116444736000000000) / TimeSpan.TicksPerSecond > Convert.ToInt64(EndTime))
                    {
                        if ((endTime.ToLocalTime().ToFileTime() - 116444736000000000) / TimeSpan.TicksPerSecond > Convert.ToInt64(EndTime))
                        {
                            continue;
                        }
                    }
                    if ((startTime.ToLocalTime().ToFileTime() - 116444736000000000) / TimeSpan.TicksPerSecond < Convert.ToInt64(StartTime))
                    {
                        if ((endTime.ToLocalTime().ToFileTime() - 116444736000000000) / TimeSpan.TicksPerSecond < Convert.ToInt64(StartTime))
                        {
                            continue;
                        }
                    }
                    DataSet progdataSet = new DataSet();

                    SqlLiteCommand progcommand = (SqlLiteCommand)connection.CreateCommand();
                    // dsRow[0] is the program identifier from the guide row, placed into the SQL
                    // text without quotes.
                    progcommand.CommandText = "select title, description, episodetitle from programs where identifier=" + dsRow[0];
                    progcommand.CommandType = CommandType.Text;

                    SqlLiteDataAdapter progadapter = new SqlLiteDataAdapter();
                    progadapter.SelectCommand = progcommand;
                    progadapter.Fill(progdataSet);

                    DataSet dataSetGe = new DataSet();
                    SqlLiteCommand commandGe = (SqlLiteCommand)connection.CreateCommand();
                    // The whole genre table is read again for every kept row, ordered by
                    // identifier.
                    commandGe.CommandText = "select name from genres order by identifier";
                    commandGe.CommandType = CommandType.Text;
                    SqlLiteDataAdapter adapterGe = new SqlLiteDataAdapter();
                    adapterGe.SelectCommand = commandGe;
                    adapterGe.Fill(dataSetGe);

                    // Starts empty and becomes a single space when the program has no genre row.
                    string progGenre = "";
                    DataSet dataSetGa = new DataSet();
                    SqlLiteCommand commandGa = (SqlLiteCommand)connection.CreateCommand();
                    commandGa.CommandText = "select genre from programgenres where identifier=" + dsRow[0];
                    commandGa.CommandType = CommandType.Text;
                    SqlLiteDataAdapter adapterGa = new SqlLiteDataAdapter();
                    adapterGa.SelectCommand = commandGa;
                    adapterGa.Fill(dataSetGa);

                    // programgenres.genre is used as a 1-based position in that ordered list, so a
                    // value of 3 takes the third name. A value of 0 or above the row count throws.
                    // When there are several genre rows, only the last one is kept.
                    foreach (DataRow dsRowGa in dataSetGa.Tables[0].Rows)
                    {
                        int nIndex = Convert.ToInt16(dsRowGa[0]);
                        progGenre = dataSetGe.Tables[0].Rows[nIndex - 1][0].ToString();
                        progGenre = progGenre.Replace("\"", "\"\"\"");
                    }
                    if (progGenre == "")
                    {
                        progGenre = " ";
                    }

                    // Each programs row with this identifier adds one record; a row with no
                    // programs entry adds none.
                    foreach (DataRow dsRow1 in progdataSet.Tables[0].Rows)
                    {
                        string strProgramTitle = dsRow1[0].ToString();
                        // Quotes are tripled before the empty check here; an empty field still
                        // becomes a single space.
                        strProgramTitle = strProgramTitle.Replace("\"", "\"\"\"");
                        if (strProgramTitle == "")
                        {
                            strProgramTitle = " ";
                        }
                        string strDescription = dsRow1[1].ToString();
                        strDescription = strDescription.Replace("\"", "\"\"\"");
                        if (strDescription == "")
                        {
                            strDescription = " ";
                        }
                        string strEpisodeTitle = dsRow1[2].ToString();
                        strEpisodeTitle = strEpisodeTitle.Replace("\"", "\"\"\"");
                        if (strEpisodeTitle == "")
                        {
                            strEpisodeTitle = " ";
                        }
                        // Record fields are title, start and end as ToFileTime numbers,
                        // description, episode title and genre. Each field is quoted, the fields
                        // are comma-separated and the record ends with a semicolon.
                        strResult = strResult + "\"" + strProgramTitle + "\",\"" + startTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + endTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + strDescription + "\",\"" + strEpisodeTitle + "\",\"" + progGenre + "\";";
                    }
                }
            }
            connection.Close();

            Trace.WriteLine("[CMCEClassLibraryXP] GetMCEEPG " + strResult);
            return strResult;
        }

        /// <summary>
        /// Returns the position of the first ChannelLists entry whose DisplayOrder equals the
        /// argument in an ordinal string comparison, or -1 when none does.
        /// </summary>
        public int GetChannelIndex(string DisplayOrder)
        {
            int nIndex = -1;
            for (int i = 0; i < ChannelLists.Count; ++i)
            {
                if (((ChannelInfo)ChannelLists[i]).DisplayOrder == DisplayOrder)
                {
                    nIndex = i;
                    break;
                }
            }
            return nIndex;
        }

        /// <summary>
        /// Reads the available channels in lineup display order, merges them into ChannelLists and
        /// returns the whole list as CallSign,Service,DisplayedNumber; records. The list is never
        /// cleared, so entries from earlier calls keep their positions and the indices
        /// RecordCurrentProgram relies on. Errors are traced and an empty or partly built string is
        /// returned.
        /// </summary>
        public string GetMCEchannellist()
        {
            Trace.WriteLine("[CMCEClassLibraryXP] GetMCEchannellist");
            string strResult = "";
            try
            {
                DataSet dataSet1 = SqlCommand("select callsign, services.id, displayednumber, programinfo, displayorder from lineups, servicelineups, services where lineups.identifier = servicelineups.lineup and services.identifier = servicelineups.service and servicelineups.isavailable = 1 order by lineups.displayorder");

                // Columns by position: 0 callsign, 1 services.id, 2 displayednumber, 3
                // programinfo, 4 displayorder, as in the select list.
                for (int i = 0; i < dataSet1.Tables[0].Rows.Count; ++i)
                {
                    ChannelInfo channel = new ChannelInfo();
                    DataRow topRow = dataSet1.Tables[0].Rows[i];
                    channel.CallSign = topRow[0].ToString();
                    channel.Service = topRow[1].ToString();
                    channel.DisplayedNumber = topRow[2].ToString();
                    channel.ProgramInfo = topRow[3].ToString();
                    channel.DisplayOrder = topRow[4].ToString();
                    // A missing callsign is replaced by the displayed number, or failing that by
                    // the display order; a row where all three are empty is dropped.
                    if (channel.CallSign == string.Empty)
                    {
                        if (channel.DisplayedNumber != string.Empty)
                        {
                            channel.CallSign = channel.DisplayedNumber;
                        }
                        else if (channel.DisplayOrder != string.Empty)
                        {
                            channel.CallSign = channel.DisplayOrder;
                        }
                    }
                    if (channel.CallSign != string.Empty)
                    {
                        // Channels are keyed by DisplayOrder. A repeated key replaces the stored
                        // entry only when its programinfo text reads "true" in any letter case.
                        // Example: order 7 is first added from a row with False, and a later row
                        // for 7 with True takes its place at the same index.
                        int nIndex = GetChannelIndex(channel.DisplayOrder);
                        if (nIndex >= 0)
                        {
                            if (channel.ProgramInfo.ToLower() == "true")
                            {
                                ChannelLists[nIndex] = channel; 
                            } 
                        }
                        else
                        {
                            // New display orders are appended and entries are only ever replaced
                            // in place, so existing positions never shift.
                            ChannelLists.Add(channel);
                        }

                    }
                }
                for (int i = 0; i < ChannelLists.Count; ++i)
                {
                    // Fields are written without quotes or escaping.
                    strResult = strResult + ((ChannelInfo)ChannelLists[i]).CallSign + "," + ((ChannelInfo)ChannelLists[i]).Service + "," + ((ChannelInfo)ChannelLists[i]).DisplayedNumber + ";";

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP] GetMCEchannellist Exception = " + ex.ToString());
            }      
            return strResult;
        }

        /// <summary>
        /// Starts recording whatever is on the channel at position serviceId in ChannelLists, and
        /// stores the resulting schedule id in CurrentRecord for the timer. It tries a guide
        /// request for the program airing now, then a manual request from now for RecordDuration
        /// minutes. On a conflict it tries a shorter manual request that ends before the next
        /// scheduled item. Any exception, including a position outside ChannelLists, returns false.
        /// </summary>
        public bool RecordCurrentProgram(string serviceId)
        {
            try
            {
                Trace.WriteLine("[CMCEClassLibraryXP] RecordCurrentProgram "+serviceId);

                string ProgramId = "";
                string ProgramTitle = "";
                string ProgramStartTime = "";
                string ProgramEndTime="";
                string strResult = "";
                string strDuration = "";
                // serviceId is a list position, not a service id. The lookup takes the entry's
                // Service field, which holds the guide's services.id.
                bool bGetCurrentProgramData = GetCurrentProgramData(((ChannelInfo)ChannelLists[Convert.ToInt32(serviceId)]).Service, out ProgramId, out ProgramTitle, out ProgramStartTime, out ProgramEndTime);
                if (bGetCurrentProgramData == true)
                {
                    // The guide request is skipped when the nearest scheduled item starts at or
                    // before the program's end, and it is always tried when nothing is scheduled.
                    // Example: a program ending at 21:00 with the next item at 20:30 forces the
                    // manual path. Each GetNearestScheduleEvent call queries the scheduler again.
                    bool bMustConflict = (GetNearestScheduleEvent() == null || (GetNearestScheduleEvent() != null && Convert.ToDateTime(ProgramEndTime) < GetNearestScheduleEvent().StartTime)) ? false : true;
                    if(bMustConflict)
                    {
                        Trace.WriteLine("[CMCEClassLibrary] RecordCurrentProgram EPGRecord must Conflict switch to Manual record !");
                    }
                    else
                    {
                        // use EPG Data
                        strResult = AddMCEEpgSchedule(ProgramId, ProgramStartTime, ProgramTitle, "0");
                        // Only an empty answer counts. If nothing has entered a recording state
                        // yet, GetRecordingScheduleId returns "" and the timer has nothing to
                        // track.
                        if (strResult == "")
                        {
                            CurrentRecord = GetRecordingScheduleId();
                            return true;
                        }
                    }
                }
                
                // use Manual Data
                ProgramId = ((ChannelInfo)ChannelLists[Convert.ToInt32(serviceId)]).DisplayedNumber;
                DateTime dt = DateTime.Now;
                ProgramStartTime = dt.ToString("yyyy-MM-ddTHH:mm:ss");
                RegistryKey regKey1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
                // Duration in minutes from the registry, default "120"; it must be stored as a
                // string.
                strDuration = (string)regKey1.GetValue("RecordDuration", "120");
                regKey1.Close();
                strResult = AddMCESchedule(ProgramId, ProgramStartTime, strDuration, "0");
                if (strResult == "")
                {
                    RegistryKey liveStreamingKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                    // LiveStreaming is set to "1" before the schedule is confirmed as recording,
                    // and set back to "0" if confirmation fails.
                    liveStreamingKey.SetValue("LiveStreaming", "1");
                    liveStreamingKey.Close();
                    int nCount = 0;
                    bool bResult = false;
                    // Polls once a second, at most 20 times, for a recording schedule on this
                    // channel that ends at start plus duration. Example: a start of 20:15:30 local
                    // with "120" looks for an end of 22:15:30 local, compared in UTC.
                    while (!bResult && nCount < 20)
                    {
                        Thread.Sleep(1000);
                        bResult = GetMatchedScheduleID(ProgramId, ProgramStartTime, strDuration);
                        nCount = nCount + 1;
                    }
                    // After 20 failed polls, streaming is switched off and false is returned; the
                    // submitted schedule itself is not removed.
                    if (bResult == false)
                    {
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey.SetValue("LiveStreaming", "0");
                        regKey.Close();
                        return false;
                    }
                    // CurrentRecord takes the id GetRecordingScheduleId returns, which is the last
                    // one found in the recording states.
                    CurrentRecord = GetRecordingScheduleId();
                    return true;
                }
                else if (strResult == "false")
                {
                    // A failed submission ends here, with LiveStreaming untouched.
                    return false;
                }
                else
                {
                    // A conflict list came back. The new duration is the whole number of minutes
                    // until the nearest scheduled item, or 30 when nothing is scheduled; under 2
                    // minutes the method gives up.
                    IRecordingScheduleItem nearestSchedule = GetNearestScheduleEvent();
                    long nTimeGap = 30;
                    if (nearestSchedule != null)
                    {
                        nTimeGap = nearestSchedule.StartTimeTicks;
                        // StartTimeTicks minus the current UTC ticks, divided by ticks per minute
                        // and truncated toward zero. Example: an item starting in 47 minutes 50
                        // seconds gives 47.
                        nTimeGap = nTimeGap - DateTime.Now.ToUniversalTime().Ticks;
                        nTimeGap = nTimeGap / TimeSpan.TicksPerMinute;
                    }
                    if (nTimeGap < 2)
                    {
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey.SetValue("LiveStreaming", "0");
                        regKey.Close();
                        return false;
                    }
                    strDuration = System.Convert.ToString(nTimeGap);
                    // The same request with the shortened duration; the confirmation loop below
                    // matches on that duration.
                    strResult = AddMCESchedule(ProgramId, ProgramStartTime, strDuration, "0");
                    if (strResult == "")
                    {
                        RegistryKey liveStreamingKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        liveStreamingKey.SetValue("LiveStreaming", "1");
                        liveStreamingKey.Close();
                        int nCount = 0;
                        bool bResult = false;
                        while (!bResult && nCount < 20)
                        {
                            Thread.Sleep(1000);
                            bResult = GetMatchedScheduleID(ProgramId, ProgramStartTime, strDuration);
                            nCount = nCount + 1;
                        }
                        if (bResult == false)
                        {
                            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                            regKey.SetValue("LiveStreaming", "0");
                            regKey.Close();
                            return false;
                        }
                        CurrentRecord = GetRecordingScheduleId();
                        return true;
                    }
                    // When the shortened request also fails, a published recording path means
                    // something is already recording. Streaming is switched off, the start event
                    // is signalled and the call returns true; with no path it returns false. The
                    // cast throws if the value is stored as something other than a string.
                    RegistryKey recordingKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
                    string strRecordingPath = (string)recordingKey.GetValue("currentRecordPath");
                    recordingKey.Close();
                    if (!string.IsNullOrEmpty(strRecordingPath))
                    {
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live", true);
                        regKey.SetValue("LiveStreaming", "0");
                        regKey.Close();
                        SetEvent(MCENextScheduleEvent);
                        return true;
                    }
                    return false;
                }

               
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP] RecordCurrentProgram Exception = " + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Returns the scheduled item with the earliest start, keeping the first one seen on a tie,
        /// or null when nothing is scheduled. Each call queries the scheduler again.
        /// </summary>
        private IRecordingScheduleItem GetNearestScheduleEvent()
        {
            IRecordingScheduleItems RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();
            // Only SCHEDULE_ON items count; an item that is already recording is not considered.
            IRecordingScheduleItemsIDs RecordingScheduleItemsIDs = RecordingScheduleItems.ItemsWithState(DVRSTATE.SCHEDULE_ON);
            IRecordingScheduleItem nearestSchedule = null;
            for (int i = 0; i < RecordingScheduleItemsIDs.Count; ++i)
            {
                IRecordingScheduleItem ScheduleItem = RecordingScheduleItemsIDs.ScheduleItem(i);
                if (nearestSchedule == null)
                {
                    nearestSchedule = ScheduleItem;
                }
                else if (ScheduleItem.StartTime < nearestSchedule.StartTime)
                {
                    nearestSchedule = ScheduleItem;
                }
            }
            return nearestSchedule;
        }

        /// <summary>
        /// Finds the program airing now on the service whose id, as the channel list gives it, is
        /// id. It returns the channel number as ProgramId and the local start time. id must parse
        /// as Int64, or the call throws.
        /// </summary>
        public bool GetCurrentProgramData(string id, out string ProgramId, out string ProgramTitle, out string ProgramTime)
        {
            bool bResult = false;
            ProgramId = "";
            ProgramTitle = "";
            ProgramTime = "";
            DataSet dataSet1 = new DataSet();

            SqlLiteConnection connection = new SqlLiteConnection();

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            string currentEpg = (string)regKey.GetValue("currentEpg");
            regKey.Close();
            connection.Init(currentEpg.ToString(), true);
            connection.Open();

            SqlLiteCommand command1 = (SqlLiteCommand)connection.CreateCommand();
            // id goes through Convert.ToInt64, so only a number reaches the SQL text, where it is
            // quoted as a string literal.
            command1.CommandText = "select scheduleentries.program, scheduleentries.starttime, scheduleentries.endtime from scheduleentries, services where services.identifier = scheduleentries.service and services.id = '" + Convert.ToInt64(id) + "' order by scheduleentries.starttime";
            command1.CommandType = CommandType.Text;

            SqlLiteDataAdapter adapter1 = new SqlLiteDataAdapter();
            adapter1.SelectCommand = command1;
            adapter1.Fill(dataSet1);

            foreach (DataRow dsRow in dataSet1.Tables[0].Rows)
            {
                if (dsRow[0].ToString().Trim() != string.Empty)
                {
                    DateTime startTime = (DateTime)dsRow[1];
                    DateTime endTime = (DateTime)dsRow[2];
                    // A row is current when start <= now < end. If several rows qualify, the last
                    // one in start order wins.
                    if (startTime.ToLocalTime() <= DateTime.Now.ToLocalTime() && endTime.ToLocalTime() > DateTime.Now.ToLocalTime())
                    {
                        // startTime is made local here, so ProgramTime below holds local time.
                        startTime = startTime.ToLocalTime();
                        DataSet dataSet = new DataSet();
                        SqlLiteCommand command = (SqlLiteCommand)connection.CreateCommand();
                        command.CommandText = "select title from programs where identifier=" + dsRow[0];
                        command.CommandType = CommandType.Text;
                        SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                        adapter.SelectCommand = command;
                        adapter.Fill(dataSet);

                        DataSet dataSets = new DataSet();
                        SqlLiteCommand commands = (SqlLiteCommand)connection.CreateCommand();
                        commands.CommandText = "select virtualchannelnumber from services where id='" + Convert.ToInt64(id) + "'";
                        commands.CommandType = CommandType.Text;
                        SqlLiteDataAdapter adapters = new SqlLiteDataAdapter();
                        adapters.SelectCommand = commands;
                        adapters.Fill(dataSets);
                        // A services row with this id must exist; with none, Rows[0] throws and
                        // the exception leaves the method with the connection still open.
                        DataRow dsRow1 = dataSets.Tables[0].Rows[0];
                        ProgramId = dsRow1[0].ToString();
                        // bResult is set only when a programs row exists, so an entry without a
                        // program returns false while ProgramId is already filled.
                        foreach (DataRow dsRow1x in dataSet.Tables[0].Rows)
                        {
                            ProgramTitle = dsRow1x[0].ToString();
                            ProgramTime = startTime.ToString("yyyy-MM-ddTHH:mm:ss");
                            bResult = true;
                        }
                    }
                }
            }
            connection.Close();
            return bResult;
        }


        /// <summary>
        /// Same lookup as above, but it also returns the end time. The start is local time, as the
        /// guide request takes it; the end is formatted from the stored UTC value without
        /// ToLocalTime, as the schedules it is compared with are kept in UTC.
        /// </summary>
        public bool GetCurrentProgramData(string id, out string ProgramId, out string ProgramTitle, out string ProgramStartTime, out string ProgramEndTime)
        {
            bool bResult = false;
            ProgramId = "";
            ProgramTitle = "";
            ProgramStartTime = "";
            ProgramEndTime = "";
            DataSet dataSet1 = new DataSet();

            SqlLiteConnection connection = new SqlLiteConnection(); 
            // The database path comes from the registry, not from Guide.CurrentEPG.
            Guide.Initialize();
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\EPG");
            string currentEpg = (string)regKey.GetValue("currentEpg");
            regKey.Close();
            connection.Init(currentEpg.ToString(), true);
            connection.Open();

            SqlLiteCommand command1 = (SqlLiteCommand)connection.CreateCommand();
            command1.CommandText = "select scheduleentries.program, scheduleentries.starttime, scheduleentries.endtime from scheduleentries, services where services.identifier = scheduleentries.service and services.id = '" + Convert.ToInt64(id) + "' order by scheduleentries.starttime";
            command1.CommandType = CommandType.Text;

            SqlLiteDataAdapter adapter1 = new SqlLiteDataAdapter();
            adapter1.SelectCommand = command1;
            adapter1.Fill(dataSet1);

            // The same scan as the overload above; only the time outputs differ.
            foreach (DataRow dsRow in dataSet1.Tables[0].Rows)
            {
                if (dsRow[0].ToString().Trim() != string.Empty)
                {
                    DateTime startTime = (DateTime)dsRow[1];
                    DateTime endTime = (DateTime)dsRow[2];
                    Trace.WriteLine("[CMCEClassLibraryXP] GetCurrentProgramData "+startTime+" "+endTime);
                    if (startTime.ToLocalTime() <= DateTime.Now.ToLocalTime() && endTime.ToLocalTime() > DateTime.Now.ToLocalTime())
                    {
                        DataSet dataSet = new DataSet();
                        SqlLiteCommand command = (SqlLiteCommand)connection.CreateCommand();
                        command.CommandText = "select title from programs where identifier=" + dsRow[0];
                        command.CommandType = CommandType.Text;
                        SqlLiteDataAdapter adapter = new SqlLiteDataAdapter();
                        adapter.SelectCommand = command;
                        adapter.Fill(dataSet);

                        DataSet dataSets = new DataSet();
                        SqlLiteCommand commands = (SqlLiteCommand)connection.CreateCommand();
                        commands.CommandText = "select virtualchannelnumber from services where id='" + Convert.ToInt64(id) + "'";
                        commands.CommandType = CommandType.Text;
                        SqlLiteDataAdapter adapters = new SqlLiteDataAdapter();
                        adapters.SelectCommand = commands;
                        adapters.Fill(dataSets);
                        DataRow dsRow1 = dataSets.Tables[0].Rows[0];
                        ProgramId = dsRow1[0].ToString();
                        foreach (DataRow dsRow1x in dataSet.Tables[0].Rows)
                        {
                            ProgramTitle = dsRow1x[0].ToString();
                            ProgramStartTime = startTime.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss");
                            ProgramEndTime = endTime.ToString("yyyy-MM-ddTHH:mm:ss");
                            bResult = true;
                        }
                    }
                }
            }
            connection.Close();
            return bResult;
        }


        /// <summary>
        /// Returns the id of a schedule in a recording state as a decimal string, or "" when
        /// nothing is recording or the query throws. It locks the instance, as GetMatchedScheduleID
        /// does, so those two never query the scheduler at the same time through this object.
        /// </summary>
        public string GetRecordingScheduleId()
        {
            lock (this)
            {
                try
                {                    
                    string strID = "";
                    IRecordingScheduleItems RecordingScheduleItems = default(IRecordingScheduleItems);
                    IRecordingScheduleItemsIDs RecordingScheduleItemsIDs = null;
                    RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();
                    RecordingScheduleItemsIDs = RecordingScheduleItems.ItemsWithState(DVRSTATE.SCHEDULE_RECORDING | DVRSTATE.SCHEDULE_RECORDING_OK);

                    for (int i = 0; i < RecordingScheduleItemsIDs.Count; ++i)
                    {
                        IRecordingScheduleItem ScheduleItem = RecordingScheduleItemsIDs.ScheduleItem(i);
                        // Each match overwrites strID, so when several items are recording the
                        // last one in collection order is returned.
                        strID = Convert.ToString(ScheduleItem.Id);
                    }

                    return strID;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[CMCEClassLibraryXP] GetRecordingScheduleId() Exception" + ex.ToString());
                    return "";
                }
            }
        }

        /// <summary>
        /// Returns the recording file name of schedule id, or "" for an empty id. Each failure,
        /// such as a non-numeric id or a missing item, is traced and retried at once with no delay.
        /// After 5 failed attempts it returns "".
        /// </summary>
        public string GetScheduleRecordPath(string id)
        {
            Trace.WriteLine("[CMCEClassLibraryXP] GetScheduleRecordPath Start id = " + id);
            string RecordingPath = "";
            if (id == "")
            {
                return RecordingPath;
            }
            int i = 0;
            while (i < 5)
            {
                try
                {
                    IRecordingScheduleItems RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();

                    IRecordingScheduleItem RecordingScheduleItem = RecordingScheduleItems.ItemWithID(Convert.ToInt32(id));
                    RecordingPath = RecordingScheduleItem.FileName;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[CMCEClassLibraryXP] GetScheduleRecordPath Exception = " + ex.ToString());
                    i = i + 1;
                    continue;
                }
                // Reached only after a lookup that did not throw.
                break;
            }
            
            Trace.WriteLine("[CMCEClassLibraryXP] GetScheduleRecordPath End RecordPath = " + RecordingPath);
            return RecordingPath;
        }

        /// <summary>
        /// Returns the path the timer last wrote: "" after a tracked recording has ended, or null
        /// if the value was never written.
        /// </summary>
        public string GetLiveTvRecordPath()
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NordeVel\NordeVel Live");
            string strRecordPath = (string)regKey.GetValue("currentRecordPath");
            regKey.Close();
            return strRecordPath;
        }

        /// <summary>
        /// Describes one schedule as a quoted record with a trailing flag field. With no tracked
        /// recording, the last item now in SCHEDULE_RECORDING is returned with flag "2". Otherwise,
        /// or when nothing is recording, the earliest scheduled item other than CurrentRecord is
        /// returned with flag "1" if it starts in under two whole minutes, and it is stored in the
        /// approaching fields. In all other cases, and on errors, the answer is empty.
        /// </summary>
        public string GetApproachingSchedule()
        {
            string result = "";
            try
            {
                IRecordingScheduleItems RecordingScheduleItems = default(IRecordingScheduleItems);
                IRecordingScheduleItemsIDs RecordingScheduleItemsIDs = null;
                IRecordingScheduleItem ScheduleItem = null;
                RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();

                if (CurrentRecord == "")
                {
                    // Only SCHEDULE_RECORDING is checked here, not SCHEDULE_RECORDING_OK.
                    RecordingScheduleItemsIDs = RecordingScheduleItems.ItemsWithState(DVRSTATE.SCHEDULE_RECORDING);
                    for (int i = 0; i < RecordingScheduleItemsIDs.Count; ++i)
                    {
                        ScheduleItem = RecordingScheduleItemsIDs.ScheduleItem(i);
                    }
                    if (ScheduleItem != null)
                    {
                        // title
                        string strTitle = ScheduleItem.Title;
                        if (strTitle == "" || strTitle == null)
                        {
                            strTitle = " ";
                        }
                        strTitle = strTitle.Replace("\"", "\"\"\"");
                        // description
                        string strDescription = ScheduleItem.Description;
                        if (strDescription == "" || strDescription == null)
                        {
                            strDescription = " ";
                        }
                        strDescription = strDescription.Replace("\"", "\"\"\"");
                        // start time
                        DateTime startTime = ScheduleItem.StartTime;
                        // end time
                        DateTime endTime = ScheduleItem.EndTime;
                        // output approaching schedule item
                        result = result + "\"" + ScheduleItem.CallSign + "\",\"" + startTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + endTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + strTitle + "\",\"" + strDescription + "\",\"" + ScheduleItem.Id;
                        Trace.WriteLine("[CMCEClassLibraryXP] GetApproachingSchedule use now " + result);
                        if (result != "")
                        {
                            // Example: for id 42 the text ends with "42","2";.
                            result = result + "\",\"2\";";
                        }
                        return result;
                    }
                }

                // Reached when a recording is tracked, or when none is tracked and nothing is in
                // SCHEDULE_RECORDING.
                RecordingScheduleItemsIDs = RecordingScheduleItems.ItemsWithState(DVRSTATE.SCHEDULE_ON);
                ScheduleItem = null;
                for (int i = 0; i < RecordingScheduleItemsIDs.Count; ++i)
                {
                    IRecordingScheduleItem ScheduleItem1 = RecordingScheduleItemsIDs.ScheduleItem(i);
                    // The tracked recording is skipped by comparing its id text with
                    // CurrentRecord.
                    if (ScheduleItem1.Id.ToString() == CurrentRecord)
                    {
                        continue;
                    }
                    if (ScheduleItem == null)
                    {
                        ScheduleItem = ScheduleItem1;
                    }
                    else if (ScheduleItem1.StartTime < ScheduleItem.StartTime)
                    {
                        ScheduleItem = ScheduleItem1;
                    }
                }
                // No other scheduled item means there is no approaching schedule.
                if (ScheduleItem == null)
                    return "";
                long nTimeGap = ScheduleItem.StartTimeTicks;
                nTimeGap = nTimeGap - DateTime.Now.ToUniversalTime().Ticks;
                // Whole minutes until the start, truncated toward zero. A start 1 minute 59
                // seconds away gives 1 and is reported, while exactly 2 minutes gives 2 and is
                // not. An item that has already started gives 0 or less and is also reported.
                nTimeGap = nTimeGap / TimeSpan.TicksPerMinute;
                if (nTimeGap < 2)
                {
                    // title
                    string strTitle = ScheduleItem.Title;
                    if (strTitle == "" || strTitle == null)
                    {
                        strTitle = " ";
                    }
                    strTitle = strTitle.Replace("\"", "\"\"\"");
                    // description
                    string strDescription = ScheduleItem.Description;
                    if (strDescription == "" || strDescription == null)
                    {
                        strDescription = " ";
                    }
                    strDescription = strDescription.Replace("\"", "\"\"\"");
                    // start time
                    DateTime startTime = ScheduleItem.StartTime;
                    // end time
                    DateTime endTime = ScheduleItem.EndTime;
                    // output approaching schedule item
                    result = result + "\"" + ScheduleItem.CallSign + "\",\"" + startTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + endTime.ToLocalTime().ToFileTime().ToString() + "\",\"" + strTitle + "\",\"" + strDescription + "\",\"" + ScheduleItem.Id;
                    // Stored for the timer, which clears both fields on its next tick.
                    strApproachingScheduleID = System.Convert.ToString(ScheduleItem.Id);
                    strApproachingSchedule = result;
                    if (strApproachingSchedule != "")
                    {
                        result = result + "\",\"1\";";
                    }
                    Trace.WriteLine("[CMCEClassLibraryXP] GetApproachingSchedule use new " + strApproachingSchedule);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[CMCEClassLibraryXP] GetApproachingSchedule Exception = " + ex.ToString());
            }
            Trace.WriteLine("[CMCEClassLibraryXP] GetApproachingSchedule " + result);
            return result;
        }

        /// <summary>
        /// Tells whether a schedule in a recording state is on channel id and ends exactly at
        /// StartTime plus duration minutes, converted to UTC. StartTime is parsed in the current
        /// culture as local time, and id and duration must parse as Int32, or the call throws.
        /// RecordCurrentProgram polls this method to confirm its own request.
        /// </summary>
        public bool GetMatchedScheduleID(string id, string StartTime, string duration)
        {
            lock (this)
            {
                string matchedID = "";
                IRecordingScheduleItems RecordingScheduleItems = default(IRecordingScheduleItems);
                IRecordingScheduleItemsIDs RecordingScheduleItemsIDs = null;
                RecordingScheduleItems = objRecordHelper.GetRecordingScheduleItems();
                // Both recording states are accepted here, unlike the first branch of
                // GetApproachingSchedule.
                RecordingScheduleItemsIDs = RecordingScheduleItems.ItemsWithState(DVRSTATE.SCHEDULE_RECORDING | DVRSTATE.SCHEDULE_RECORDING_OK);

                for (int i = 0; i < RecordingScheduleItemsIDs.Count; ++i)
                {
                    IRecordingScheduleItem ScheduleItem = RecordingScheduleItemsIDs.ScheduleItem(i);
                    Trace.WriteLine("[CMCEClassLibraryXP] GetMatchedScheduleID " + ScheduleItem.EndTime + " " + Convert.ToDateTime(StartTime).AddMinutes(Convert.ToInt32(duration)).ToUniversalTime());
                    
                    Trace.WriteLine("[CMCEClassLibraryXP] GetMatchedScheduleID " + ScheduleItem.ChannelNum + " " + id);
                    // Equality is exact to the tick, and the expected end is recomputed for each
                    // item.
                    if (ScheduleItem.EndTime == Convert.ToDateTime(StartTime).AddMinutes(Convert.ToInt32(duration)).ToUniversalTime() && ScheduleItem.ChannelNum == Convert.ToInt32(id))
                    {
                        matchedID = Convert.ToString(ScheduleItem.Id);
                        break;
                    }

                }
                if (matchedID == "")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            } 
        }
    }
}
