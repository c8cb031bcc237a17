using Microsoft.Win32;

namespace MCEClassLibraryXP
{
	/// <summary>
	/// Plain holder of channel details; every field is null until assigned.
	/// </summary>
	public class ChannelInfo
	{
		public string CallSign;
		public string Service;
		public string DisplayedNumber;
		public string ProgramInfo;
		/// <summary>
		/// Kept as text, so sorting by it compares strings, not numbers.
		/// </summary>
		public string DisplayOrder;

	}
}
