/*
 * Pairs a section's position with its offset-and-size information record.
 */
namespace WindowsFormsApplication1.Archive.RealLive
	{
	internal struct SectionExtraInformation
		{
		// Variables
		public uint sectionPosition;

		public SectionInformation sectionInformation;
		}
	} //WindowsFormsApplication1.Archive.RealLive.SectionExtraInformation
