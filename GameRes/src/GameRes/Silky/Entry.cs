namespace GameRes.Silky
{
    /// <summary>
    /// Name and Type are virtual and may be overridden in subclasses.
    /// </summary>
    public class Entry
    {
        // 摘要:
        //     Gets or sets name of the entry.
        public virtual string Name
        {
            get;
            set;
        }

        public virtual string Type
        {
            get;
            set;
        }

        // 摘要:
        //     Gets or sets offset of the entry.
        public long Offset
        {
            get;
            set;
        }

        // 摘要:
        //     Gets or sets size of the entry.
        public uint Size
        {
            get;
            set;
        }

        public bool IsPacked { get; set; }

        public int UnpackedSize { get; set; }

        public long StructPosition { get; set; }
        public byte[] fileBuffer { get; set; }
        // 摘要:
        //     Initializes a new instance of the Entry class.
        public Entry()
        {
            // Type starts empty rather than null, and Offset starts at -1 so an unset offset
            // differs from zero.
            Type = "";
            Offset = -1;
        }
    }
}
