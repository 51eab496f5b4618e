/*
 * Reads a whole file, decrypts it, saves the part from ScriptStartPointer onward to
 * tempPs3SCript.txt, then views the decrypted bytes as 32-bit words to derive two offsets; it
 * returns an empty string.
 */
using System;
using System.Text;
using System.IO;
using GameRes.Compression;

namespace WindowsFormsApplication1.Archive.purplesoftware
{
	internal partial class ps3Script
	{
		private uint fileSize;
		private uint compressSize;
		private uint structSize;
		private uint ScriptStartPointer;

		private string _magic = "PS2A";

		public string magic
		{
			get => _magic;
			// Assignments through the property are ignored.
			set { }
		}


		private byte RoR(byte temp, byte count)
		{
			// Rotates right within 8 bits: 0x01 by 1 gives 0x80, and a count of 0 returns the byte
			// unchanged.
			return (byte)((temp >> count) | (temp << (8 - count)));
		}
		public string tryOpen(string fileName)
		{
			using (BinaryReader br = new BinaryReader(new FileStream(fileName, FileMode.Open)))
			{
				byte[] data = new Byte[br.BaseStream.Length];
				br.Read(data, 0, (int)br.BaseStream.Length);
				// Decrypt must run before the write below, since the write reads
				// ScriptStartPointer.
				byte[] script = this.Decrypt(ref data);
				Encoding sjis = Encoding.GetEncoding("Shift-JIS");

				using (BinaryWriter writer = new BinaryWriter(new FileStream("tempPs3SCript.txt", FileMode.Create), sjis))
				{
					// Writes raw bytes, so the Shift-JIS encoding does not alter them.
					writer.Write(script, (int)this.ScriptStartPointer, script.Length - (int)this.ScriptStartPointer);
					writer.Flush();
				}

				uint[] scriptWords = new uint[script.Length / 4];
				// Bytes past the last multiple of four are not copied.
				Buffer.BlockCopy(script, 0, scriptWords, 0, scriptWords.Length * 4);
				// Word 1 plus four times word 4, so 0x20 and 3 give 0x2C.
				uint CommandPointer = (uint)((int)scriptWords[1] + 4 * (int)scriptWords[4]);
				uint textStartPointer = scriptWords[5];
			}
			return "";
		}
	}
}
