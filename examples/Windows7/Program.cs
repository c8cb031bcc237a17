using MCEClassLibrary;

namespace Examples
{
    class Program
    {
        static void Main()
        {
            Example.Run(() => new CMCEClassLibrary(), true);
        }
    }
}
