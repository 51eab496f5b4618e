/*
 * Section location given as a uint offset and a uint size.
 */
namespace WindowsFormsApplication1.Archive.RealLive
	{
	internal struct SectionInformation
		{
		// Variables
		public uint sectionOffset;

		public uint sectionSize;
		}
	} //WindowsFormsApplication1.Archive.RealLive.SectionInformation
