using System;

namespace WindowsFormsApplication1.Archive.purplesoftware
{
	internal partial class ps3Script
	{
		/// <summary>
		/// Decodes a PS2A script: the header of little-endian uint32 values (length at 4, key at
		/// 0x0C, packed size at 0x24, unpacked size at 0x28) is followed by the coded, LZSS-packed
		/// body. Returns the header followed by the unpacked body.
		/// </summary>
		private byte[] Decrypt(ref byte[] data)
		{
			structSize = BitConverter.ToUInt32(data, 4);
			uint key = BitConverter.ToUInt32(data, 0x0C);
			compressSize = BitConverter.ToUInt32(data, 0x24);
			uint unpackedSize = BitConverter.ToUInt32(data, 0x28);
			fileSize = (uint)data.Length;
			ScriptStartPointer = structSize;

			byte x = (byte)((key >> 24) + (key >> 3));
			byte shift = (byte)(((key >> 20) % 5) + 1);
			for (uint i = structSize; i < structSize + compressSize; i++)
			{
				data[i] = RoR((byte)((data[i] - 0x7C) ^ x), shift);
			}

			// LZSS: a 2048-byte window filled with zeros, writing from 0x7DF; a flag byte covers 8
			// items, low bit first, a set bit being a literal.
			byte[] script = new byte[structSize + unpackedSize];
			Buffer.BlockCopy(data, 0, script, 0, (int)structSize);
			byte[] window = new byte[0x800];
			int windowPos = 0x7DF;
			uint src = structSize;
			uint end = structSize + compressSize;
			uint dst = structSize;
			int flags = 0;
			while (dst < script.Length && src < end)
			{
				flags >>= 1;
				if ((flags & 0x100) == 0)
				{
					flags = data[src++] | 0xFF00;
					if (src >= end)
					{
						break;
					}
				}
				if ((flags & 1) != 0)
				{
					script[dst++] = window[windowPos] = data[src++];
					windowPos = (windowPos + 1) & 0x7FF;
				}
				else
				{
					if (src + 1 >= end)
					{
						break;
					}
					int b0 = data[src++];
					int b1 = data[src++];
					int offset = b0 | (b1 & 0xE0) << 3;
					int count = (b1 & 0x1F) + 2;
					for (int i = 0; i < count && dst < script.Length; i++)
					{
						script[dst++] = window[windowPos] = window[(offset + i) & 0x7FF];
						windowPos = (windowPos + 1) & 0x7FF;
					}
				}
			}
			return script;
		}
	}
}
