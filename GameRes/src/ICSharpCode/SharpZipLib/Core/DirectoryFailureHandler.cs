/*
 * Handler signature for directory failures, receiving ScanFailureEventArgs with the details.
 */
namespace ICSharpCode.SharpZipLib.Core
	{
	public delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);
	}
