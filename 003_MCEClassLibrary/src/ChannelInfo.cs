/*
 * Plain data holder for one channel's number, service id and call sign, each defaulting to an
 * empty string.
 */
namespace MCEClassLibrary
{
    public class ChannelInfo
    {
        public string ChannelNumber = string.Empty;
        public string ServiceId = string.Empty;
        public string CallSign = string.Empty;

        public ChannelInfo()
        {
        }
    }
}
