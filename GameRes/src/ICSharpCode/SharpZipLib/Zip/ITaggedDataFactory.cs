/*
 * Factory that builds ITaggedData from a tag and a slice of bytes.
 */
namespace ICSharpCode.SharpZipLib.Zip
	{
	internal interface ITaggedDataFactory
		{
		// Methods
		ITaggedData Create(short tag, byte[] data, int offset, int count);
		}
	}
