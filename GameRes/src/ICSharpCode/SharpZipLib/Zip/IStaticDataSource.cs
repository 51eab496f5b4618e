/*
 * Supplies one data stream through a parameterless GetSource.
 */
using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
	{
	public interface IStaticDataSource
		{
		// Methods
		Stream GetSource();
		}
	}
