namespace GameRes.Utility
	{
	/// <summary>
	/// Bit rotation and byte-order swaps.
	/// </summary>
	public static class Binary
		{
		public static byte RotByteL(byte v, int count)
			{
			count &= 7;
			return (byte)(v << count | v >> (8 - count));
			}

		public static byte RotByteR(byte v, int count)
			{
			count &= 7;
			return (byte)(v >> count | v << (8 - count));
			}

		/// <summary>
		/// Swaps the byte order, so a big-endian value read little-endian comes out right.
		/// </summary>
		public static uint BigEndian(uint u)
			{
			return u << 24 | (u & 0xff00) << 8 | (u & 0xff0000) >> 8 | u >> 24;
			}

		public static ushort BigEndian(ushort u)
			{
			return (ushort)(u << 8 | u >> 8);
			}

		/// <summary>
		/// The same swap, for a value to be written big-endian.
		/// </summary>
		public static uint ToBigEndian(uint u)
			{
			return BigEndian(u);
			}
		}

	/// <summary>
	/// Little-endian values read out of a byte array.
	/// </summary>
	public static class LittleEndian
		{
		public static ushort ToUInt16(byte[] value, int index)
			{
			return (ushort)(value[index] | value[index + 1] << 8);
			}

		public static int ToInt32(byte[] value, int index)
			{
			return value[index] | value[index + 1] << 8 | value[index + 2] << 16 | value[index + 3] << 24;
			}
		}
	}
