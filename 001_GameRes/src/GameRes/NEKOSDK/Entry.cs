using System;

namespace GameRes.NEKOSDK
{
    /// <summary>
    /// Directory record for one archive entry. Offset stays -1 until a directory read sets it.
    /// </summary>
    public class Entry
    {
        public virtual string Name { get; set; }
        public virtual string Type { get; set; }
        public long Offset { get; set; }
        public uint Size { get; set; }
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
