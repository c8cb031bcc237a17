// Stand-in for the XP recorder's schedule interfaces (ehRecObj) and the helper that hands them out
// (ehiProxy.RecordHelper), over the shared recorder core.
using System;
using System.Collections.Generic;
using System.Globalization;
using StandIns;

namespace ehRecObj
{
    [Flags]
    public enum DVRSTATE
    {
        SCHEDULE_ON = 1,
        SCHEDULE_RECORDING = 2,
        SCHEDULE_COMPLETED = 4,
        SCHEDULE_RECORDING_PENDING = 8,
        SCHEDULE_RECORDING_COMPLETED = 16,
        SCHEDULE_RECORDING_FAILED = 32,
        SCHEDULE_RECORDING_OK = 64,
        SCHEDULE_RECORDING_CANCELLED = 128
    }

    public interface IRecordingScheduleItem
    {
        int Id { get; }
        DVRSTATE State { get; }
        int ChannelNum { get; }
        DateTime StartTime { get; }
        DateTime EndTime { get; }
        long StartTimeTicks { get; }
        string ServiceID { get; }
        string Title { get; }
        string Description { get; }
        string CallSign { get; }
        string FileName { get; }
    }

    public interface IRecordingScheduleItemsIDs
    {
        int Count { get; }
        IRecordingScheduleItem ScheduleItem(int index);
    }

    public interface IRecordingScheduleItems
    {
        IRecordingScheduleItem ItemWithID(int id);
        IRecordingScheduleItemsIDs ItemsWithState(DVRSTATE states);
        void Remove(IRecordingScheduleItem item);
    }

    class RecordingScheduleItem : IRecordingScheduleItem
    {
        internal readonly Recording Recording;

        internal RecordingScheduleItem(Recording recording)
        {
            Recording = recording;
        }

        public int Id { get { return Recording.Id; } }
        public int ChannelNum { get { return Convert.ToInt32(Recording.ChannelNumber, CultureInfo.InvariantCulture); } }
        public DateTime StartTime { get { return Recording.StartTime; } }
        public DateTime EndTime { get { return Recording.EndTime; } }
        public long StartTimeTicks { get { return Recording.StartTime.Ticks; } }
        public string ServiceID { get { return Recording.ServiceId; } }
        public string Title { get { return Recording.Title; } }
        public string Description { get { return Recording.Description; } }
        public string CallSign { get { return Recording.CallSign; } }
        public string FileName { get { return Recording.FileName; } }

        public DVRSTATE State
        {
            get
            {
                switch (Recording.State)
                {
                    case RecordingState.Pending: return DVRSTATE.SCHEDULE_ON;
                    case RecordingState.Recording: return DVRSTATE.SCHEDULE_RECORDING;
                    case RecordingState.Finished: return DVRSTATE.SCHEDULE_COMPLETED;
                    case RecordingState.Conflict: return DVRSTATE.SCHEDULE_RECORDING_PENDING;
                    default: return DVRSTATE.SCHEDULE_RECORDING_CANCELLED;
                }
            }
        }
    }

    class RecordingScheduleItems : IRecordingScheduleItems, IRecordingScheduleItemsIDs
    {
        readonly List<IRecordingScheduleItem> items = new List<IRecordingScheduleItem>();

        public int Count { get { return items.Count; } }

        public IRecordingScheduleItem ScheduleItem(int index)
        {
            return items[index];
        }

        public IRecordingScheduleItem ItemWithID(int id)
        {
            Recording recording = Recorder.Find(id);
            return recording == null ? null : new RecordingScheduleItem(recording);
        }

        public IRecordingScheduleItemsIDs ItemsWithState(DVRSTATE states)
        {
            RecordingScheduleItems found = new RecordingScheduleItems();
            foreach (Recording recording in Recorder.All())
            {
                RecordingScheduleItem item = new RecordingScheduleItem(recording);
                if ((item.State & states) != 0)
                {
                    found.items.Add(item);
                }
            }
            return found;
        }

        public void Remove(IRecordingScheduleItem item)
        {
            Recorder.Remove(((RecordingScheduleItem)item).Recording);
        }
    }
}

namespace ehiProxy
{
    using ehRecObj;

    public class RecordHelper : IDisposable
    {
        public IRecordingScheduleItems GetRecordingScheduleItems()
        {
            return new RecordingScheduleItems();
        }

        public void Dispose()
        {
        }
    }
}
