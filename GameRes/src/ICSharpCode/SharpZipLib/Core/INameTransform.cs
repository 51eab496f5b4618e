/*
 * Contract that rewrites directory names and file names, each through its own method.
 */
namespace ICSharpCode.SharpZipLib.Core
	{
	public interface INameTransform
		{
		// Methods
		string TransformDirectory(string name);

		string TransformFile(string name);
		}
	}
