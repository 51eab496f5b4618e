/*
 * Reads and writes a packed archive. The archive is a 7-byte header (int16 entry count, one byte
 * giving the fixed name-field width, uint32 offset of the first file's data), then a directory of
 * fixed-size entries, then the file data. TryOpen loads the whole file into buffer and builds the
 * directory, and Export cuts entries out of that same buffer, so Export only works after TryOpen.
 * For entries recognised as message data, Export rotates the body bytes of each message by 4 bits.
 * Pack applies RotByteL by 4 to the same spans when it builds a new archive, and it always uses
 * the layout with 64-bit offsets.
 */
using GameRes.Compression;
using GameRes.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace GameRes.AGE_SYSTEM
{
    internal class ArcPAC
    {
        /// <summary>
        /// Whole archive file as read by TryOpen; Export reads entry bytes from here.
        /// </summary>
        byte[] buffer;
        List<PackEntry> dir = new List<PackEntry>();
        /// <summary>
        /// Counts the bytes from the current position up to the first zero byte, or to the end of
        /// the stream if there is none. It then puts the position back, so the caller's reading is
        /// unchanged. For 41 42 00 43 it returns 2; for 41 42 43 with no zero it returns 3.
        /// </summary>
        public int strlen(BinaryReader reader)
        {
            int length = 0;
            bool foundZero = false;
            long position = reader.BaseStream.Position;
            while (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                if (reader.ReadByte() == 0)
                {
                    foundZero = true;
                    break;
                }
            }
            if (foundZero)
            {
                length = (int)(reader.BaseStream.Position - position - 1L);
            }
            else
            {
                length = (int)(reader.BaseStream.Position - position);
            }
            reader.BaseStream.Position = position;
            return length;
        }
        /// <summary>
        /// Decodes a fixed-width, zero-padded name field as code page 932 text and stops at the
        /// first zero. A 48-byte field with no zero byte is decoded in full.
        /// </summary>
        private string GetCstring(byte[] buffer, int index, int length)
        {
            if (index + length > buffer.Length)
            {
                throw new Exception("不支持的文件格式!");
            }
            byte[] field = new byte[length];
            Buffer.BlockCopy(buffer, index, field, 0, length);
            int nameLength = 0;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(field)))
            {
                nameLength = strlen(reader);
            }
            return Encoding.GetEncoding(932).GetString(field, 0, nameLength);
        }
        /// <summary>
        /// Loads the archive, checks the header and every entry, and returns the directory. Each
        /// failed check throws the unsupported-format exception.
        /// </summary>
        public List<PackEntry> TryOpen(string filePath)
        {
            // The bytes stay in the buffer field for later Export calls.
            buffer = File.ReadAllBytes(filePath);
            dir = new List<PackEntry>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
            {
                int count = reader.ReadInt16();
                if (count > 4000)
                {
                    throw new Exception("不支持的文件格式!");
                }
                // Width of every name field in the directory; zero would leave entries without
                // names.
                uint nameLen = reader.ReadByte();
                if (nameLen == 0)
                {
                    throw new Exception("不支持的文件格式!");
                }
                uint firstFileOffset = reader.ReadUInt32();
                if (firstFileOffset >= reader.BaseStream.Length)
                {
                    throw new Exception("不支持的文件格式!");
                }
                // Two directory layouts exist. Type 1 entries are nameLen + 4-byte offset + 4-byte
                // size; type 2 entries are nameLen + 8-byte offset + 4-byte size. The header's
                // first-data offset must equal the directory end of one of them. For example,
                // count 2 and nameLen 48 give 7 + 56*2 = 119 for type 1 and 119 + 4*2 = 127 for
                // type 2.
                int arcType = 0;
                uint DirHeaderLen = 7 + (nameLen + 8) * (uint)count;
                if (firstFileOffset == DirHeaderLen)
                {
                    arcType = 1;
                }
                else if (firstFileOffset == DirHeaderLen + 4 * count)
                {
                    arcType = 2;
                }
                else
                {
                    throw new Exception("不支持的文件格式!");
                }
                // The directory starts right after the 7-byte header.
                reader.BaseStream.Position = 7;
                for (int i = 0; i < count; i++)
                {
                    byte[] nameField = reader.ReadBytes((int)nameLen);
                    string name = GetCstring(nameField, 0, nameField.Length);
                    PackEntry entry = new PackEntry();
                    if (arcType == 1)
                    {
                        // Stored offsets are relative to the start of the data area, so
                        // firstFileOffset is added to get a position in buffer.
                        entry.Offset = reader.ReadUInt32() + firstFileOffset;
                        entry.Size = reader.ReadUInt32();
                    }
                    else
                    {
                        entry.Offset = reader.ReadInt64() + firstFileOffset;
                        entry.Size = reader.ReadUInt32();
                    }
                    entry.Name = name;
                    // Each entry must lie inside the file; otherwise the archive is rejected
                    // before any entry is returned.
                    if (entry.Offset + entry.Size > reader.BaseStream.Length)
                    {
                        throw new Exception("不支持的文件格式!");
                    }
                    dir.Add(entry);
                }
            }
            return dir;
        }
        /// <summary>
        /// Returns the bytes of one directory entry from buffer. Message data comes back with its
        /// message bodies rotated; everything else comes back as stored.
        /// </summary>
        public byte[] Export(PackEntry entry)
        {
            byte[] output;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // Message data is recognised by an int16 of 6 at offset 4 and a uint32 of 1310800
                // at offset 6; an entry shorter than 10 bytes is not message data.
                short imgType = 0;
                uint magic = 0;
                if (entry.Size >= 10)
                {
                    reader.BaseStream.Position = entry.Offset+4;
                    imgType = reader.ReadInt16();
                    magic = reader.ReadUInt32();
                }
                if (imgType == 6 && magic == 1310800)
                {
                    reader.BaseStream.Position = entry.Offset;
                    // The first int32 of message data is the message count; the loop then walks
                    // the records starting at byte 4.
                    int message_count = reader.ReadInt32();
                    reader.BaseStream.Position = entry.Offset;
                    byte[] data = reader.ReadBytes((int)entry.Size);
                    output = data;
                    int idx = 4;
                    for (int j = 0; j < message_count; j++)
                    {
                        if (idx + 2 > data.Length)
                        {
                            // A record header running past the end stops the walk and returns the
                            // data, with the records handled so far already rotated.
                            return data;
                        }
                        // Each record starts with a uint16 length; its body is that length minus 4
                        // bytes and starts 6 bytes into the record. A length of 10 gives a 6-byte
                        // body at idx+6..idx+11, after which idx points at the next record.
                        int len = LittleEndian.ToUInt16(data, idx) - 4;
                        idx += 6;
                        if (idx + len > data.Length)
                        {
                            return data;
                        }
                        for (int i = 0; i < len; i++)
                        {
                            data[idx] = Binary.RotByteR(data[idx], 4);
                            idx++;
                        }
                    }
                }
                else
                {
                    reader.BaseStream.Position = entry.Offset;
                    output = reader.ReadBytes((int)entry.Size);
                }
            }
            return output;
        }
        /// <summary>
        /// Packs every file directly inside the packPath directory into a .pac named after that
        /// directory and written to Path.GetDirectoryName(packPath). For example, work/data becomes
        /// work/data.pac.
        /// </summary>
        public void Pack(string packPath)
        {
            List<PackEntry> sourceFiles = new List<PackEntry>();
            string[] filesPath = Directory.GetFiles(packPath);
            for (int i = 0; i < filesPath.Length; i++)
            {
                PackEntry entry = new PackEntry();
                byte[] buffer = File.ReadAllBytes(filesPath[i]);
                entry.fileBuffer = buffer;
                entry.Name = Path.GetFileName(filesPath[i]);
                sourceFiles.Add(entry);
            }
            string folderPath = Path.GetDirectoryName(packPath);
            string fileName = Path.GetFileNameWithoutExtension(packPath);
            using (BinaryWriter writer = new BinaryWriter(new FileStream(Path.Combine(folderPath, fileName + ".pac"), FileMode.Create)))
            {
                // The count is stored as int16, and TryOpen rejects counts above 4000.
                short count = (short)sourceFiles.Count;
                writer.Write(count);
                writer.Flush();
                byte nameLen = 48;
                writer.Write(nameLen);
                writer.Flush();
                // Entries use the type 2 layout: 48-byte name, 8-byte offset and 4-byte size, 60
                // bytes each. Three files give 7 + 60*3 = 187, which matches what TryOpen expects
                // for type 2.
                uint firstOffset = (uint)(7 + (nameLen + 12) * count);
                writer.Write(firstOffset);
                writer.Flush();
                // Running offset relative to the data area; files of 100 and 50 bytes get offsets
                // 0 and 100.
                long packInfoPos = 0;
                for (int i = 0; i < sourceFiles.Count; i++)
                {
                    byte[] nameBytes = Encoding.GetEncoding(932).GetBytes(sourceFiles[i].Name);
                    if (nameBytes.Length > nameLen)
                    {
                        throw new Exception("文件名过长!");
                    }
                    // The name is zero-padded to 48 bytes. A name of exactly 48 bytes gets no
                    // terminator, which GetCstring accepts.
                    byte[] name = new byte[nameLen];
                    Buffer.BlockCopy(nameBytes, 0, name, 0, nameBytes.Length);
                    writer.Write(name);
                    writer.Flush();
                    // packInfoPos is a long, so it is written as the 8-byte offset the type 2
                    // layout needs.
                    writer.Write(packInfoPos);
                    writer.Flush();
                    packInfoPos += sourceFiles[i].fileBuffer.Length;
                    writer.Write(sourceFiles[i].fileBuffer.Length);
                    writer.Flush();
                }
                // Data is written in directory order and with the recorded lengths, because
                // rotating message bodies does not change their size, so the offsets written above
                // stay correct.
                for (int i = 0; i < sourceFiles.Count; i++)
                {
                    byte[] output;
                    using (BinaryReader reader = new BinaryReader(new MemoryStream(sourceFiles[i].fileBuffer)))
                    {
                        // Files shorter than 10 bytes are not message data and are stored as they are.
                        short imgType = 0;
                        uint magic = 0;
                        if (reader.BaseStream.Length >= 10)
                        {
                            reader.BaseStream.Position += 4;
                            imgType = reader.ReadInt16();
                            magic = reader.ReadUInt32();
                        }
                        if (imgType == 6 && magic == 1310800)
                        {
                            reader.BaseStream.Position = 0;
                            int message_count = reader.ReadInt32();
                            reader.BaseStream.Position = 0;
                            byte[] data = reader.ReadBytes((int)reader.BaseStream.Length);
                            output = data;
                            int idx = 4;
                            // Same record walk as Export; a truncated record stops processing, and
                            // the partly rotated data is still written.
                            for (int j = 0; j < message_count; j++)
                            {
                                if (idx + 2 > data.Length)
                                {
                                    break;
                                }
                                int len = LittleEndian.ToUInt16(data, idx) - 4;
                                idx += 6;
                                if (idx + len > data.Length)
                                {
                                    break;
                                }
                                for (int y = 0; y < len; y++)
                                {
                                    data[idx] = Binary.RotByteL(data[idx], 4);
                                    idx++;
                                }
                            }
                        }
                        else
                        {
                            output = sourceFiles[i].fileBuffer;
                        }
                    }
                    writer.Write(output);
                    writer.Flush();
                }
            }
        }
    }
}
