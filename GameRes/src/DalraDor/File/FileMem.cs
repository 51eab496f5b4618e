/*
 * Wraps a byte array as a File: GetStream builds a new MemoryStream over that same array,
 * ReadBytes hands back the array itself, and a null array gives a null stream and size 0.
 */
using System.IO;

namespace DalraDor.File
{
	public class FileMem : File
	{
		#region 构造

		private byte[] Data;

		public FileMem(string name, byte[] data)
		{
			this.Filename = name;
			this.Data = data;
		}

		#endregion 构造

		public override Stream GetStream()
		{
			return Data == null ? null : new MemoryStream(Data);
		}

		public override byte[] ReadBytes()
		{
			return Data;
		}

		public override void Dispose()
		{
		}

		public override int GetSize()
		{
			return Data == null ? 0 : Data.Length;
		}
	}
}
