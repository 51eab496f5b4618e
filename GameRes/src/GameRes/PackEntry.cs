/*
 * PackEntry holds one archive entry's name, type, location, sizes, packing flag and optional file
 * bytes, and Package pairs a raw archive buffer with its list of entries.
 */
using System;
using System.Collections.Generic;

namespace GameRes
{
    public class PackEntry
    {
        public virtual string Name { get; set; }
        public virtual string Type { get; set; }
        public long Offset { get; set; }
        public uint Size { get; set; }
        public bool IsPacked { get; set; }
        public int UnpackedSize { get; set; }
        public long StructPosition { get; set; }
        public int c1 { get; set; }
        public int c2 { get; set; }
        public byte[] fileBuffer { get; set; }

        public PackEntry()
        {
            Type = "";
            // A new entry starts with an empty Type and an Offset of -1. No real file position has
            // the value -1.
            Offset = -1;
        }
    }

    class Package
    {
        public byte[] buffer;
        public List<PackEntry> dir = new List<PackEntry>();
    }
}
