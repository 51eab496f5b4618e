/*
 * Settable record for one archive entry: its names, type, offset, size, packing state and
 * optionally its bytes.
 */
using System;

namespace GameRes.Unity
{
    public class Entry
    {
        public virtual string Name { get; set; }
        public virtual string SubName { get; set; }
        public virtual string Type { get; set; }
        public int filename_offset { get; set; }
        public int filename_length { get; set; }
        public int Offset { get; set; }
        public int Size { get; set; }
        public bool IsPacked { get; set; }
        public int UnpackedSize { get; set; }
        public long StructPosition { get; set; }
        public byte[] fileBuffer { get; set; }

        /// <summary>
        /// Offset starts at -1 rather than 0, and Type starts as an empty string rather than null.
        /// </summary>
        public Entry()
        {
            Type = "";
            Offset = -1;
        }
    }
}
