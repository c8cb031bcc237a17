/*
 * Runs the shared example on CMCEClassLibraryXP with local recording start times.
 */
using MCEClassLibraryXP;

namespace Examples
{
    class Program
    {
        static void Main()
        {
            Example.Run(() => new CMCEClassLibraryXP(), false);
        }
    }
}
