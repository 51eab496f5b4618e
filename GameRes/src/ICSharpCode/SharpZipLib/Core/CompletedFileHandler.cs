/*
 * Handler signature for a completed-file notification that carries ScanEventArgs.
 */
namespace ICSharpCode.SharpZipLib.Core
	{
	public delegate void CompletedFileHandler(object sender, ScanEventArgs e);
	}
