/*
 * Callback that receives a TestStatus and a message during archive testing.
 */
namespace ICSharpCode.SharpZipLib.Zip
	{
	public delegate void ZipTestResultHandler(TestStatus status, string message);
	}
