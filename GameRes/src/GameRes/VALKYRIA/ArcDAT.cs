/*
 * Reads, extracts and builds a flat archive, and separately edits text inside a byte-inverted
 * script. The archive begins with a 4-byte index length, followed by 268-byte records: a 260-byte
 * zero-terminated name in code page 932, a 4-byte offset counted from the end of the index, and a
 * 4-byte size. ArcDAT.TryOpen keeps the whole file in its buffer, and Export slices that same
 * buffer, so Export depends on an earlier TryOpen. Pack writes the same layout from a folder's
 * files. ArcSDT inverts a script when it is constructed. Its Export gathers opcode-marked,
 * zero-terminated strings into result, and its Import writes those texts back into the same
 * fixed-length slots.
 */
using GameRes;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;


namespace GameRes.VALKYRIA
{
    /// <summary>
    /// Describes one archive record. After TryOpen, Offset is an absolute position in the archive
    /// file and Size is the stored byte length. Pack fills only Name and fileBuffer.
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
            // An Offset of -1 marks an entry that has not been given a position in any file yet.
            Offset = -1;
        }
    }

    class ArcDAT
    {
        /// <summary>
        /// Holds the list from the latest TryOpen. TryOpen replaces it on every call.
        /// </summary>
        List<Entry> dir = new List<Entry>();
        /// <summary>
        /// Holds the whole archive from the latest TryOpen. Export reads entry bytes from here, not
        /// from disk.
        /// </summary>
        byte[] buffer;
        public List<Entry> TryOpen(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
            dir = new List<Entry>();
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            { 
                uint index_length = reader.ReadUInt32();
                // A zero length, or one that is not smaller than the file, leaves no room for
                // records. In that case TryOpen returns an empty list and does not throw.
                if (index_length == 0 || index_length >= reader.BaseStream.Length)
                    return dir;
                int count = (int)index_length/268;
                // A length that is not an exact multiple of 268, or more than 4000 records, also
                // gives an empty list. For example, a length of 540 gives a count of 2, but 2 ×
                // 268 = 536, so it is rejected.
                if (index_length != count * 268 || count > 4000)
                    return dir;
                // Records start right after the 4-byte length field. Stored offsets count from the
                // end of the index. With index_length 536, baseOffset is 540, so a stored offset
                // of 100 points to file byte 640.
                uint recordPos = 4;
                long baseOffset = recordPos + index_length;
                for (int i = 0; i < count; i++)
                {
                    var entry = new Entry();

                    byte[] name = new byte[260];

                    // The name is copied straight from buffer, not through the reader. That is why
                    // the reader's position has to be set explicitly a few lines below.
                    Buffer.BlockCopy(buffer, (int)recordPos, name, 0, 260);
                    var nulpos = Array.IndexOf(name, (byte)0);  //如果在 name 中找不到 0 的值，则为 -1。

                    // Only the bytes before the first zero are decoded, so the zero padding of the
                    // 260-byte field never appears in the name.
                    string entryName = Encoding.GetEncoding(932).GetString(name, 0, nulpos);


                     recordPos  += 260;

                    entry.Name = entryName;

                    // Moves the reader to the offset/size pair that follows the 260-byte name.
                    // recordPos and the reader must stay in step for every record.
                    reader.BaseStream.Position = recordPos;

                    entry.Offset = reader.ReadUInt32() + baseOffset;
                    entry.Size = reader.ReadUInt32();


                    // An entry that reaches past the end of the file aborts the whole parse with
                    // an exception. The header checks above return an empty list instead.
                    if (entry.Offset + entry.Size > reader.BaseStream.Length)
                        throw new Exception("不支持的文件格式!");
                     // Skips the 8 bytes of offset and size, so recordPos points at the next
                     // 268-byte record.
                     recordPos += 8;

                    dir.Add(entry);
                }
            }
            return dir;
        }
        

        /// <summary>
        /// Returns Size bytes starting at Offset from the buffer that the last TryOpen loaded.
        /// Offset is already absolute, so no base is added here.
        /// </summary>
        public byte[] Export(Entry entry)
        {
            byte[] extractBuffer;
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                reader.BaseStream.Position = entry.Offset;

                extractBuffer = reader.ReadBytes((int)entry.Size);
            }
            return extractBuffer;
        }

        /// <summary>
        /// Packs the files directly inside the folder packPath into a .dat file beside that folder,
        /// named after it. For example, work\data becomes work\data.dat. Every file's contents are
        /// read into memory before anything is written.
        /// </summary>
        public void Pack(string packPath)
        {
            List<Entry> dirList=new List<Entry>();
            // Subfolders are ignored. Records and data follow the order that Directory.GetFiles
            // returns.
            var files = System.IO.Directory.GetFiles(packPath);
            for (int i = 0; i < files.Length; i++)
            {
                Entry entry=new Entry();
                byte[]  fileBuffer = File.ReadAllBytes(files[i]);
                entry.fileBuffer = fileBuffer;
                entry.Name =Path.GetFileName(files[i]);
                dirList.Add(entry);
                
            }
            string directoryPath = Path.GetDirectoryName(packPath);
            string datName;
            datName = Path.GetFileNameWithoutExtension(packPath);
            using (BinaryWriter writer = new BinaryWriter(new FileStream(Path.Combine(directoryPath,datName + ".dat"), FileMode.Create)))
            {
                // The index length is the record count × 268, which satisfies the divisibility
                // check in TryOpen. For 3 files it is 804.
                uint headSize = (uint)(dirList.Count * 268);
                //头部大小
                writer.Write(headSize);
                writer.Flush();
                uint dataOffset = 0;
                for (int i = 0; i < dirList.Count; i++)
                {
                    byte[] nameBytes =System.Text.Encoding.GetEncoding(932).GetBytes(dirList[i].Name);

                    // An encoded name longer than 0x66 bytes throws. Records written before this
                    // point stay in the output file.
                    if (nameBytes.Length > 0x66)
                    {
                        throw new Exception("文件名过长!");
                    }
                    // The name is placed in a zeroed 260-byte field. The bytes after the name
                    // therefore stay zero and give TryOpen the terminator it searches for.
                    byte[] name = new byte[260];
                    Buffer.BlockCopy(nameBytes, 0, name, 0, nameBytes.Length);
                    writer.Write(name);
                    writer.Flush();
                    // Each record stores its offset first and its size second. The offset is the
                    // running total of the earlier files' sizes, counted from the end of the
                    // index. Files of 10 and 20 bytes get offsets 0 and 10.
                    writer.Write(dataOffset);
                    writer.Flush();
                    //名字结尾值，往后依次为 ：文件长度 、 上个文件的长度和
                    dataOffset += (uint)dirList[i].fileBuffer.Length;

                    // Length is an int, so this writes 4 bytes, the same width as the uint size
                    // that TryOpen reads.
                    writer.Write(dirList[i].fileBuffer.Length);
                    writer.Flush();
                }
                // File data is written in the same order as the records, so each cumulative offset
                // lands on its own file.
                for (int i = 0; i < dirList.Count; i++)
                {
                    writer.Write(dirList[i].fileBuffer);

                }
            }
        }

    }

    /// <summary>
    /// One extracted string. position is the index of its first byte in the decoded script, and
    /// maxlength is its byte length before the terminating zero. type is the kind that Export
    /// assigns.
    /// </summary>
    public class EntryInfo
    {
        public string text { get; set; }
        public int position { get; set; }
        public int maxlength { get; set; }

        public MICO_OP type;
    }

    class ArcSDT
    {


        /// <summary>
        /// Holds the inverted, readable script. Export scans it and Import overwrites it in place.
        /// </summary>
        public byte[] buffer;


      

        /// <summary>
        /// XORs every byte with 0xFF in place and returns the same array, so applying it twice
        /// restores the input. In the constructor, fileBuffer and buffer are therefore one array.
        /// </summary>
        public static byte[] DecryptXOR(ref byte[] buffer)
        {            
            for (int i = 0; i < buffer.Length;i++ )
            {
                buffer[i] ^= 0xFF;  
            }
            return buffer;
        }

   

        /// <summary>
        /// Export fills this list and Import reads it. Export returns this same list, so text
        /// edited through the returned entries is what Import writes back.
        /// </summary>
        public List<EntryInfo> result = new List<EntryInfo>();
        public string FileName = "";
        public string FullFilePath = "";
        public ArcSDT(string path)
        {

            
            byte[] fileBuffer = File.ReadAllBytes(path);
            buffer =  DecryptXOR(ref fileBuffer);

        }

        /// <summary>
        /// textCode UTF8 932 Unicode 20127
        /// </summary>
        /// <param name="textCode"></param>
        /// <returns></returns>
        public List<EntryInfo> Export(System.Text.Encoding textCode)
        {

            // The list is cleared so that calling Export again does not add duplicate entries.
            this.result.Clear();
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(new System.IO.MemoryStream(this.buffer)))
            {

                // The last three bytes of the buffer are never examined as an opcode start.
                while (reader.BaseStream.Position < reader.BaseStream.Length - 3)
                {
                    byte first = reader.ReadByte();
                    // Only these four byte values start a two-byte opcode. Any other byte is
                    // passed over one at a time.
                    switch (first)
                    {
                        case 0x8F:
                        case 0xFE:
                        case 0xFB:
                        case 0xE3:
                            {
                                // The next byte becomes the high byte, so the bytes 0xFE 0x01 form
                                // 0x01FE. If the value matches none of the cases below, that
                                // second byte stays consumed and scanning resumes after it.
                                MICO_OP op = (MICO_OP)((reader.ReadByte() << 8) | first);
                                switch (op)
                                {
                                    case MICO_OP.MacroPriority:
                                        {
                                          

                                            // This string is found only when the opcode is
                                            // followed by the 16-bit value 0xF1FF, stored as the
                                            // bytes FF F1.
                                            if (reader.ReadUInt16() == 0xF1FF)
                                            {

                                                // The length is the distance from the current
                                                // position to the next zero byte. Text at 100 with a
                                                // zero at 105 gives maxlength 5.
                                                int maxlength = System.Array.IndexOf<byte>(this.buffer, 0, (int)reader.BaseStream.Position) - (int)reader.BaseStream.Position;
                                                int position = (int)reader.BaseStream.Position;
                                                byte[] bytes = reader.ReadBytes(maxlength);


                                                string text = textCode.GetString(bytes);
                                                // Consumes the terminating zero, so scanning
                                                // continues after the string.
                                                reader.ReadByte();

                                                EntryInfo entry = new EntryInfo();
                                                entry.position = position;
                                                entry.text = text;
                                                entry.maxlength = maxlength;
                                                entry.type = MICO_OP.MSGWNDNAME;
                                                this.result.Add(entry);

                                            }
                                            else
                                            {
                                                // When the marker is missing, the two bytes are
                                                // rewound so they can be scanned again as possible
                                                // opcode starts.
                                                reader.BaseStream.Position -= 2;
                                            }
                                        }
                                        break;
                                    case MICO_OP.MSGWNDTEXT:
                                        {
                                          

                                            // Text for this opcode needs the marker 0xEEEE. The 4
                                            // bytes after the marker are skipped, and the string
                                            // follows them.
                                            if (reader.ReadUInt16() == 0xEEEE)
                                            {
                                                reader.ReadUInt32();
                                                int maxlength = System.Array.IndexOf<byte>(this.buffer, 0, (int)reader.BaseStream.Position) - (int)reader.BaseStream.Position;

                                                int position = (int)reader.BaseStream.Position;
                                                byte[] bytes = reader.ReadBytes(maxlength);


                                                string text = textCode.GetString(bytes);

                                                reader.ReadByte();

                                                EntryInfo entry = new EntryInfo();
                                                entry.position = position;
                                                entry.text = text;
                                                entry.maxlength = maxlength;
                                                entry.type = MICO_OP.MSGWNDTEXT;
                                                this.result.Add(entry);
                                            }
                                            else
                                            {
                                                reader.BaseStream.Position -= 2;
                                            }
                                        }
                                        break;
                                    case MICO_OP.R:
                                        {
                                            // Needs ten bytes left, with FF and F1 at offsets 6
                                            // and 7 after the opcode. This test only peeks into
                                            // buffer, so nothing is consumed when it fails.
                                            if (reader.BaseStream.Position + 10 <= reader.BaseStream.Length && buffer[reader.BaseStream.Position + 6 ] == 0xFF && buffer[reader.BaseStream.Position+7]==0xF1)
                                            {
                                                // Jumps over the 8-byte prefix that ends with the FF
                                                // F1 marker. The string starts right after it.
                                                reader.BaseStream.Position += 8;
                                                int maxlength = System.Array.IndexOf<byte>(this.buffer,(byte)0, (int)reader.BaseStream.Position) - (int)reader.BaseStream.Position;

                                                int position = (int)reader.BaseStream.Position;
                                                byte[] bytes = reader.ReadBytes(maxlength);
                                                string text = textCode.GetString(bytes);

                                                reader.ReadByte();

                                                EntryInfo entry = new EntryInfo();
                                                entry.position = position;
                                                entry.text=text;
                                                entry.maxlength= maxlength;
                                                entry.type = MICO_OP.MSGWNDNAME;
                                                this.result.Add(entry);
                                            }

                                            
                                        };
                                        break;
                                    case MICO_OP.SelEXSet:
                                        {
                                            // Needs at least five bytes: the 4-byte all-ones
                                            // marker and the first lead byte.
                                            if (reader.BaseStream.Position + 5 <= reader.BaseStream.Length)
                                            {

                                                if (reader.ReadUInt32() == 0xFFFFFFFF)
                                                {
                                                    // Each choice string comes after a nonzero lead
                                                    // byte, which is read and discarded. A zero lead
                                                    // byte ends the list. For example, 01 'A' 'B' 00 01
                                                    // 'C' 00 00 yields the two entries "AB" and "C".
                                                    while (reader.ReadByte() != 0)
                                                    {

                                                        int maxlength = System.Array.IndexOf<byte>(this.buffer, 0, (int)reader.BaseStream.Position) - (int)reader.BaseStream.Position;
                                                        int position = (int)reader.BaseStream.Position;
                                                        byte[] bytes = reader.ReadBytes(maxlength);


                                                        string text = textCode.GetString(bytes);
                                                        reader.ReadByte();

                                                        EntryInfo entry = new EntryInfo();
                                                        entry.position = position;
                                                        entry.text = text;
                                                        entry.maxlength = maxlength;
                                                        entry.type = MICO_OP.SelEXSet;
                                                        this.result.Add(entry);

                                                    }


                                                }
                                                else
                                                {
                                                
                                                    // When the marker does not match, the 4 bytes are
                                                    // rewound so they can be scanned again.
                                                    reader.BaseStream.Position -= 4;
                                                }
                                            }

                                        }
                                        break;
                                }
                            }
                            break;

                    }
                }
            }

            return this.result;
        }

        /// <summary>
        /// 导回文本
        /// </summary>

        public void Import() 
        {
          

            // Writes each text from result over its original slot through a MemoryStream on the
            // same array. The script keeps its size, and each slot's terminating zero is left
            // untouched. Only the in-memory, still-inverted buffer changes.
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(new System.IO.MemoryStream(this.buffer)))
            {
                for (int i = 0; i < this.result.Count; i++)
                {
                    writer.BaseStream.Position = this.result[i].position;


                    int wrote;
                    // Texts are always encoded with code page 936, whatever encoding Export used
                    // to read them.
                    byte[] bytes = System.Text.Encoding.GetEncoding(936).GetBytes(this.result[i].text);  
                   
                    int strLength = bytes.Length;
                    // An encoded text as long as its slot or longer is cut to exactly maxlength
                    // bytes, so it cannot overwrite the terminator.
                    if (strLength >= this.result[i].maxlength)
                    {
                        wrote = this.result[i].maxlength;
                        writer.Write(bytes, 0, wrote);
                        writer.Flush();  
                    }
                    else
                    {
                        //长度为正常的长度
                        wrote = strLength;
                        writer.Write(bytes, 0, wrote);
                        writer.Flush();

                        // A shorter text is padded with 0x20 bytes to the slot's length. For
                        // example, a 4-byte text in a 6-byte slot gets 2 padding bytes.
                        byte[] padding = new byte[this.result[i].maxlength - wrote];
                        for (int j = 0; j < padding.Length; j++)
                            padding[j] = 0x20;
                        writer.Write(padding, 0, padding.Length);
                        writer.Flush();

                    }
                   
                }
            
          }

        }
        
    }
}
