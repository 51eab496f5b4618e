/*
 * Handler signature called for each file, with ScanEventArgs describing it.
 */
namespace ICSharpCode.SharpZipLib.Core
	{
	public delegate void ProcessFileHandler(object sender, ScanEventArgs e);
	}
