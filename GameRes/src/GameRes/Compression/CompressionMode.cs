/*
 * Selects whether a compression routine compresses or decompresses its input.
 */
namespace GameRes.Compression
	{
	public enum CompressionMode
		{
		Compress,
		Decompress
		}
	}
