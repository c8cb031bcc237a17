/*
 * Plain mutable data holder with three public string fields and no logic.
 */
namespace MCEClassLibrary
{
    public class ChannelInfo
    {
        public string CallSign;
        public string Service;
        public string DisplayedNumber;
    }
}
