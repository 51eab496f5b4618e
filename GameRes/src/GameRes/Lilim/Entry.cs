/*
 * Describes one member of an archive: its name fields, location, stored and unpacked sizes and an
 * optional data buffer. A new Entry has an empty Type and Offset -1, which no real stream position
 * can take.
 */
using System;

namespace GameRes.Lilim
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

        public Entry()
        {
            Type = "";
            Offset = -1;
        }
    }
}
