/*
 * Entry compression kinds numbered 0 to 4, with zstd jumping to 7.
 */
namespace GameRes.Nexas
	{
	public enum Compression
		{
		None,
		Lzss,
		Huffman,
		Deflate,
		DeflateOrNone,
		zstd = 7
		}
	}
