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
			byte num = buffer[i];
			int num2 = (int)buffer[i + 1];
			int num3 = (int)buffer[i + 2];
			int num4 = (int)buffer[i + 3];
			// Bytes 78 56 34 12 give 0x12345678.
			int num5 = (int)num + (num2 * 256);
			int num6 = num3 + num4 * 256;
			return num5 + num6 * 65536;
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
				// Subtracting the index and then 96 wraps modulo 256, so AliceSoftEncryptString
				// reverses this exactly for the same count.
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
			byte[] array = File.ReadAllBytes(filePath);
			Encoding.ASCII.GetString(array, 0, 4);
			bool flag = Encoding.ASCII.GetString(array, 0, 4).Equals("AI2\0");
			if (flag)
			{
				int num = LittleEndian_getDW(ref array, 8);
				int num2 = LittleEndian_getDW(ref array, 12);
				
				// A value with the top bit set reads as negative and is rejected.
				bool flag2 = num < 0 || num2 < 0;
				if (flag2) { throw new Exception("不支持的文件格式"); }
				byte[] array2;
				// The zlib data starts after the 16-byte header; byte 8 holds the expected
				// decompressed size.
				using (ZLibStream zlibStream = new ZLibStream(new MemoryStream(array, 16, array.Length - 16), CompressionMode.Decompress, true))
				using (MemoryStream output = new MemoryStream())
				{
					byte[] chunk = new byte[81920];
					int remaining = num;
					int read;
					// Reading stops at the expected size, so trailing compressed data beyond it is
					// ignored.
					while (remaining > 0 && (read = zlibStream.Read(chunk, 0, Math.Min(chunk.Length, remaining))) > 0)
					{
						output.Write(chunk, 0, read);
						remaining -= read;
					}
					// Fewer bytes than expected means the stream ended early.
					bool flag4 = remaining != 0;
					if (flag4) { throw new Exception("解压缩出错 "); }
					array2 = output.ToArray();
				}
				return array2;
			}
			else
			{
				throw new Exception("不支持的文件格式");
			}
		}
	}
}
