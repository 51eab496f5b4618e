/*
 * Handler signature for file failures, receiving ScanFailureEventArgs with the details.
 */
namespace ICSharpCode.SharpZipLib.Core
	{
	public delegate void FileFailureHandler(object sender, ScanFailureEventArgs e);
	}
