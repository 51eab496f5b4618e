/*
 * Loads a file whose first four bytes read "AI2\0", takes two little-endian 32-bit sizes from
 * offsets 8 and 12, and inflates the zlib data starting at offset 16 until exactly the unpacked
 * size is produced. It then returns those bytes. A wrong signature, a negative size or short
 * output throws. Two in-place byte shifts encode and decode strings, each undoing the other.
 */
using System;
using System.Text;
using System.IO;
using GameRes.Compression;

namespace WindowsFormsApplication1.Archive.AliceSoft
{
	internal class ArcAin
	{
		/// <summary>
		/// 4字节读入小端Int类型
		/// </summary>
		/// <param name="buffer">数组</param>
		/// <param name="i">起始位置</param>
		/// <returns></returns>
		private static int LittleEndian_getDW(ref byte[] buffer, int i)
		{
			// Assembles four bytes low-first, so 01 02 03 04 gives 0x04030201; a top byte of 0x80
			// or more yields a negative int.
			byte b0 = buffer[i];
			int b1 = buffer[i + 1];
			int b2 = buffer[i + 2];
			int b3 = buffer[i + 3];
			int low = b0 + (b1 * 256);
			int high = b2 + b3 * 256;
			return low + high * 65536;
		}

		/// <summary>
		/// 解密字符串
		/// </summary>
		/// <param name="stringBuffer">字符串的Byte数组</param>
		/// <param name="count">其长度</param>
		public static byte[] AliceSoftDecryptString(ref byte[] stringBuffer, int count)
		{
			for (int i = 0; i < count; i++)
			{
				// Byte arithmetic wraps modulo 256, so index 2 holding 98 becomes 98-2-96 = 0; the
				// caller's array is changed and returned.
				stringBuffer[i] -= (byte)i;
				stringBuffer[i] -= 96;
			}
			return stringBuffer;
		}

		/// <summary>
		/// 加密字符串
		/// </summary>
		/// <param name="stringBuffer">字符串数组</param>
		/// <param name="count">长度</param>
		public static byte[] AliceSoftEncryptString(ref byte[] stringBuffer, int count)
		{
			for (int i = 0; i < count; i++)
			{
				stringBuffer[i] += (byte)i;
				stringBuffer[i] += 96;
			}
			return stringBuffer;
		}

		public enum AinType
		{
			VERS,
			KEYC,
			CODE,
			FUNC,
			GLOB,
			GSET,
			STRT,
			MSG0,
			MSG1,
			MAIN,
			MSGF,
			HLL0,
			SWI0,
			GVER,
			STR0,
			FNAM,
			OJMP,
			FNCT,
			DELG,
			OBJG,
			ENUM
		}

		public int version;

		public int keycode;

		public int code_size;

		public byte[] code;

		public int nr_functions;

		public static byte[] TryOpen(string filePath)
		{
			byte[] data = File.ReadAllBytes(filePath);
			if (Encoding.ASCII.GetString(data, 0, 4).Equals("AI2\0"))
			{
				int unpackedSize = LittleEndian_getDW(ref data, 8);
				int packedSize = LittleEndian_getDW(ref data, 12);
				
				if (unpackedSize < 0 || packedSize < 0) { throw new Exception("不支持的文件格式"); }
				byte[] unpacked;
				using (ZLibStream zlibStream = new ZLibStream(new MemoryStream(data, 16, data.Length - 16), CompressionMode.Decompress, true))
				using (MemoryStream output = new MemoryStream())
				{
					byte[] chunk = new byte[81920];
					int remaining = unpackedSize;
					int read;
					// Each read asks for no more than is still missing, so output never exceeds
					// unpackedSize; for 100000 that is 81920 then 18080 bytes.
					while (remaining > 0 && (read = zlibStream.Read(chunk, 0, Math.Min(chunk.Length, remaining))) > 0)
					{
						output.Write(chunk, 0, read);
						remaining -= read;
					}
					// The stream ended before unpackedSize bytes arrived.
					if (remaining != 0) { throw new Exception("解压缩出错 "); }
					unpacked = output.ToArray();
				}
				return unpacked;
			}
			else
			{
				throw new Exception("不支持的文件格式");
			}
		}
	}
}
