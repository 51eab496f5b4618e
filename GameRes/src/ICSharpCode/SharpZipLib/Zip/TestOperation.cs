/*
 * Stages reported while testing an archive, from initialising to complete.
 */
namespace ICSharpCode.SharpZipLib.Zip
	{
	public enum TestOperation
		{
		Initialising,
		EntryHeader,
		EntryData,
		EntryComplete,
		MiscellaneousTests,
		Complete
		}
	}
