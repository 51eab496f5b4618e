/*
 * Archive testing either stops at the first error or collects all errors.
 */
namespace ICSharpCode.SharpZipLib.Zip
	{
	public enum TestStrategy
		{
		FindFirstError,
		FindAllErrors
		}
	}
