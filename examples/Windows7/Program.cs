using System.Threading;
using MCEClassLibrary;

namespace Examples
{
    class Program
    {
        static void Main()
        {
            Example.Run(() => new CMCEClassLibrary(), true);
            // As the streamer does, wait for the part to signal the end of the deleted recording, so
            // that its settings are written before the program ends.
            new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\MCENextSchedule").WaitOne(5000);
        }
    }
}
