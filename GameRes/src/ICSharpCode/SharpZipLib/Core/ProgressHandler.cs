/*
 * Handler signature for progress reports that carry ProgressEventArgs.
 */
namespace ICSharpCode.SharpZipLib.Core
	{
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);
	}
