/*
 * Holds one archive entry record: its names, a type string, filename location, data offset and
 * size, packing state and unpacked size, the position of its record in the archive, and an
 * optional byte buffer.
 */
using System;

namespace GameRes.Escu
{
	public class Entry
	{
		public virtual string Name { get; set; }
		public virtual string SubName { get; set; }

		public virtual string Type { get; set; }
		public int filename_offset { get; set; }
		public int filename_length { get; set; }
		public int Offset { get; set; }
		public uint Size { get; set; }
		public bool IsPacked { get; set; }
		public int UnpackedSize { get; set; }
		public long StructPosition { get; set; }
		public byte[] fileBuffer { get; set; }
		/// <summary>
		/// A new entry starts with an empty Type and an Offset of -1.
		/// </summary>
		public Entry()
		{
			Type = "";
			Offset = -1;
		}
	}
}
