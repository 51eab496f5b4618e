namespace GameRes.Silky
	{
	/// <summary>
	/// The 40-byte bitmap info header that follows the file header.
	/// </summary>
	public struct tagBITMAPINFOHEADER
		{
		// Variables
		public int biSize;

		public int biWidth;

		public int biHeight;

		public ushort biPlanes;

		public ushort biBitCount;

		public int biCompression;

		public int biSizeImage;

		public int biXPelsPerMeter;

		public int biYPelsPerMeter;

		public int biClrUsed;

		public int biClrImportant;
		}

	/// <summary>
	/// biCompression values; BI_RGB is uncompressed.
	/// </summary>
	public enum CompressionType
		{
		BI_RGB = 0
		}
	}
