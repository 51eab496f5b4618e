/*
 * Reads a whole script file into memory, then pulls null-terminated text strings out of it into
 * position-tagged entries and writes edited text back into the same buffer. Export must run before
 * Import, because Import writes only the entries Export left in the shared result list. Each entry
 * keeps its byte offset and original byte length, so rewritten text stays inside the old slot and
 * the buffer's length never changes. DecryptBuffer and ArrayEquals are helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameRes.ExHIBIT
{

	public class EntryInfo
	{
		public string text { get; set; }
		public int position { get; set; }
		public int maxlength { get; set; }
	}
	class ArcRLD
	{
		public byte[] buffer;
		public int stringSectionOffset;
		public List<EntryInfo> result = new List<EntryInfo>();
		public string FileName = "";
		public string FullFilePath = "";
		/// <summary>
		/// Nine-byte marker that Export looks for just before a string group.
		/// </summary>
		byte[] strTag = { 0x40, 0xFF, 0xFF, 0xFF, 0XFF, 0XFF, 0XFF, 0XFF, 0xFF };

		public ArcRLD(string filePath)
		{
			buffer = File.ReadAllBytes(filePath);
		}
		/// <summary>
		/// XORs the buffer in place, four bytes at a time as little-endian words, with the blob's
		/// word XORed by key; only the shorter of the two lengths is processed.
		/// </summary>
		byte[] DecryptBuffer(byte[] buffer, uint key, byte[] decrypt_blob)
		{
			int length = 0;
			if (buffer.Length > decrypt_blob.Length)
			{
				length = decrypt_blob.Length;
			}
			else
			{
				length = buffer.Length;
			}
			for (int i = 0; i < length; i += 4)
			{
				int t = decrypt_blob[i] + (decrypt_blob[i + 1] << 8) + (decrypt_blob[i + 2] << 16) + (decrypt_blob[i + 3] << 24);
				t ^= (int)key;
				int v = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
				v ^= t;
				buffer[i] = (byte)(v & 0xFF);
				buffer[i + 1] = (byte)(v >> 8);
				buffer[i + 2] = (byte)(v >> 16);
				buffer[i + 3] = (byte)(v >> 24);
			}
			return buffer;
		}

		bool ArrayEquals(byte[] left, byte[] right)
		{
			if (left.Length != right.Length)
			{
				return false;
			}
			for (int i = 0; i < left.Length; i++)
			{
				if (left[i] != right[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// 从游标开始统计剩余长度
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public int strlen(BinaryReader reader)
		{
			int length = 0;
			bool isEnd = false;
			long start = reader.BaseStream.Position;
			while (reader.BaseStream.Position != reader.BaseStream.Length)
			{
				if (reader.ReadByte() == 0)
				{
					isEnd = true;
					break;
				}
			}
			if (isEnd)
			{
				length = (int)(reader.BaseStream.Position - start - 1);
			}
			else
			{
				length = (int)(reader.BaseStream.Position - start);
			}
			reader.BaseStream.Position = start;
			return length;
		}


		public List<EntryInfo> Export(Encoding textCode)
		{
			result.Clear();
			using (BinaryReader br = new BinaryReader(new MemoryStream(buffer)))
			{
				// The magic value, read little-endian, corresponds to the bytes 00, 'Z', 'L', 'R'.
				if (br.ReadInt32() != (int)(((byte)'Z') << 8 | ((byte)'L') << 16 | ((byte)'R') << 24))
				{
					throw new Exception("不支持的文件格式!");
				}
				int version = br.ReadInt32();
				// The unsigned cast also rejects negative values, so only versions 0 and 1 pass.
				if ((uint)version > 1)
				{
					throw new Exception("不支持的文件格式!");
				}
				br.ReadInt32();
				br.ReadInt32();

				// The scan stops 28 bytes before the end, so the file's tail is never searched.
				while (br.BaseStream.Position < br.BaseStream.Length - 28)
				{
					byte[] tag = br.ReadBytes(9);
					if (ArrayEquals(tag, strTag))
					{
						byte lead = 0;
						// Skips 0xFF and 0x00 padding after the marker; lead ends as the first
						// other byte.
						while (br.BaseStream.Position < br.BaseStream.Length - 28)
						{
							lead = br.ReadByte();
							if (lead != 0xFF && lead != 0x00)
							{
								break;
							}
						}
						// When the first byte is not 0x2A, it begins a leading string that is read
						// before the main one; the reader is stepped back so strlen starts on it.
						if (lead != 0x2A)
						{
							br.BaseStream.Position -= 1;
							int firstLength = strlen(br);
							EntryInfo firstEntry = new EntryInfo();
							firstEntry.position = (int)br.BaseStream.Position;
							firstEntry.maxlength = firstLength;
							byte[] firstBytes = br.ReadBytes(firstLength);
							string firstText = textCode.GetString(firstBytes);
							firstEntry.text = firstText;
							if (!firstText.Equals(""))
							{
								result.Add(firstEntry);
							}

							// Steps over the leading string's zero terminator so the main string
							// can be read next.
							br.BaseStream.Position += 1;
						}
						else
						{
							// Skips the 0x2A byte itself.
							br.BaseStream.Position += 1;
						}
						
						int length = strlen(br); 
						EntryInfo entry = new EntryInfo(); 
						entry.position = (int)br.BaseStream.Position; 
						entry.maxlength = length; 
						byte[] textBytes = br.ReadBytes(length); 

						string text = textCode.GetString(textBytes);						
						entry.text = text;		

						// Empty strings are not recorded, so they are never rewritten.
						if (!text.Equals(""))		
						{		
							result.Add(entry);	
						}					
						
					}
					else
					{
						if (br.BaseStream.Position > 9)
						{
							// Undoes eight of the nine bytes read, moving the search forward by
							// one byte.
							br.BaseStream.Position -= 8;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Changes only the in-memory buffer; nothing is written to disk here.
		/// </summary>
		public void Import()
		{

			using (BinaryWriter wr = new BinaryWriter(new MemoryStream(buffer)))
			{
				for (int i = 0; i < result.Count; i++)
				{
					wr.BaseStream.Position = result[i].position;
					// Text is always encoded with code page 936 here, whatever encoding Export
					// used.
					byte[] textBytes = Encoding.GetEncoding(936).GetBytes(result[i].text);
					int length = textBytes.Length;
					// Text that is too long is cut at maxlength bytes, which can split a multibyte
					// character.
					if (length >= result[i].maxlength)
					{
						wr.Write(textBytes, 0, result[i].maxlength);
						wr.Flush();
						
					}
					else
					{
						wr.Write(textBytes, 0, length);
						wr.Flush();
						// Shorter text is padded with spaces up to maxlength, so every following
						// byte keeps its offset.
						byte[] padding = new byte[result[i].maxlength - length];
						for (int k = 0; k < padding.Length; k++)
						{
							padding[k] = (byte)' ';
						}
						wr.Write(padding, 0, padding.Length);
						wr.Flush();
					}

				}
			}
		}
	}
}
