// Stand-in for the XP click-to-record API (MediaCenter.Video.ClickToRecord and ProgramDetails):
// it hands the request to the shared recorder core, with start times in local time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using StandIns;

namespace MediaCenter.Video
{
    public class ProgramDetails
    {
        public int MappedChannelNumber;
        public DateTime StartTime;
        public DateTime EndTime;
    }

    public static class ClickToRecord
    {
        public enum SubmitResult
        {
            Success,
            RequestAccepted,
            RetriedWithNewTuner,
            Failure
        }

        public enum ConflictResolutionPolicy
        {
            TryNewTuners
        }

        /// <summary>
        /// Schedules the request. When it overlaps what will record or is recording, it is accepted
        /// in conflict and details lists the recordings it overlaps.
        /// </summary>
        public static SubmitResult Submit(Stream request, ConflictResolutionPolicy policy, out ProgramDetails[] details)
        {
            details = new ProgramDetails[0];
            RecordingRequest created;
            try
            {
                created = Recorder.Submit(XmlReader.Create(request), true, true, "ClickToRecord");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ClickToRecord][Submit] " + ex.Message);
                return SubmitResult.Failure;
            }
            List<ProgramDetails> conflicts = new List<ProgramDetails>();
            foreach (Recording recording in created.Recordings)
            {
                foreach (Recording conflict in recording.Conflicts)
                {
                    ProgramDetails program = new ProgramDetails();
                    program.MappedChannelNumber = Convert.ToInt32(conflict.ChannelNumber, CultureInfo.InvariantCulture);
                    program.StartTime = conflict.StartTime;
                    program.EndTime = conflict.EndTime;
                    conflicts.Add(program);
                }
            }
            details = conflicts.ToArray();
            return conflicts.Count > 0 ? SubmitResult.RequestAccepted : SubmitResult.Success;
        }
    }
}
