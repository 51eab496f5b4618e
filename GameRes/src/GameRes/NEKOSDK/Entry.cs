/*
 * EntryInfo holds one extracted string with its byte position in the script and the number of
 * bytes it may occupy; Entry describes one archive member, starting with an empty Type and Offset
 * -1.
 */
using System;

namespace GameRes.NEKOSDK
{
    public class EntryInfo
    {
        public string text { get; set; }
        public int position { get; set; }
        public int maxlength { get; set; }
    }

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
