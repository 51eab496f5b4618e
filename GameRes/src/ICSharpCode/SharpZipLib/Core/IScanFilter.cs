/*
 * Filter contract that decides whether a given name string matches.
 */
namespace ICSharpCode.SharpZipLib.Core
	{
	public interface IScanFilter
		{
		// Methods
		bool IsMatch(string name);
		}
	}
