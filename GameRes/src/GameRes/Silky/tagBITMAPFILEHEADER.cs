/*
 * Mirrors the BMP file header fields; bfOffBits locates the pixel data.
 */
namespace GameRes.Silky
	{
	public struct tagBITMAPFILEHEADER
		{
		// Variables
		public ushort bfType;

		public int bfSize;

		public ushort bfReserved1;

		public ushort bfReserved2;

		public int bfOffBits;
		}
	}
