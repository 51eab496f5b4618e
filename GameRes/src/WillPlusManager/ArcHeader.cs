/*
 * Archive header that holds the entry count and a base offset.
 */
namespace WillPlusManager
	{
	public struct ArcHeader
		{
		// Variables
		public uint Count;

		public uint BaseOffset;
		}
	}
