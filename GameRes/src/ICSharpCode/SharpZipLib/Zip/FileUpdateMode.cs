/*
 * Chooses between Safe and Direct modes for updating an archive.
 */
namespace ICSharpCode.SharpZipLib.Zip
	{
	public enum FileUpdateMode
		{
		Safe,
		Direct
		}
	}
