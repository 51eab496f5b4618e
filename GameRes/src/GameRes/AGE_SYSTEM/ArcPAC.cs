using GameRes.Compression;
using GameRes.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace GameRes.AGE_SYSTEM
{
    /// <summary>
    /// Archive with a 7-byte header (int16 count, name field length, uint32 first data offset),
    /// then a directory of fixed-size entries, then the file data.
    /// </summary>
    internal class ArcPAC
    {
        byte[] buffer;
        List<PackEntry> dir = new List<PackEntry>();
        /// <summary>
        /// Counts bytes up to the first zero, or to the end if there is none, and leaves the stream
        /// position unchanged.
        /// </summary>
        public int strlen(BinaryReader reader)
        {
            int num = 0;
            bool flag = false;
            long position = reader.BaseStream.Position;
            while (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                if (reader.ReadByte() == 0)
                {
                    flag = true;
                    break;
                }
            }
            if (flag)
            {
                num = (int)(reader.BaseStream.Position - position - 1L);
            }
            else
            {
                num = (int)(reader.BaseStream.Position - position);
            }
            reader.BaseStream.Position = position;
            return num;
        }
        /// <summary>
        /// Names sit in zero-padded fields, so decoding stops at the first zero and uses code page
        /// 932.
        /// </summary>
        private string GetCstring(byte[] buffer, int index, int length)
        {
            if (index + length > buffer.Length)
            {
                throw new Exception("不支持的文件格式!");
            }
            byte[] array = new byte[length];
            Buffer.BlockCopy(buffer, index, array, 0, length);
            int length2 = 0;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(array)))
            {
                length2 = strlen(reader);
            }
            return Encoding.GetEncoding(932).GetString(array, 0, length2);
        }
        public List<PackEntry> TryOpen(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
            dir = new List<PackEntry>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
            {
                int count = reader.ReadInt16();
                if (count > 4000)
                {
                    throw new Exception("不支持的文件格式!");
                }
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
                int arcType = 0;
                // An entry is the name plus a 4-byte offset and 4-byte size (type 1), or the name
                // plus an 8-byte offset and 4-byte size (type 2). E.g. 10 entries with 32-byte
                // names put type 1 data at 7 + 40*10 = 407 and type 2 at 447. Any other first
                // offset is rejected.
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
                reader.BaseStream.Position = 7;
                for (int i = 0; i < count; i++)
                {
                    byte[] name_temp = reader.ReadBytes((int)nameLen);
                    string name = GetCstring(name_temp, 0, name_temp.Length);
                    PackEntry entry = new PackEntry();
                    if (arcType == 1)
                    {
                        // Stored offsets are relative to the start of the data area.
                        entry.Offset = reader.ReadUInt32() + firstFileOffset;
                        entry.Size = reader.ReadUInt32();
                    }
                    else
                    {
                        entry.Offset = reader.ReadInt64() + firstFileOffset;
                        entry.Size = reader.ReadUInt32();
                    }
                    entry.Name = name;
                    if (entry.Offset + entry.Size > reader.BaseStream.Length)
                    {
                        throw new Exception("不支持的文件格式!");
                    }
                    dir.Add(entry);
                }
            }
            return dir;
        }
        public byte[] Export(PackEntry entry)
        {
            byte[] Output_buffer;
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
                    // Message data starts with a record count. Each record has a 2-byte length
                    // counting 4 bytes beyond its payload, then 6 header bytes in all before the
                    // payload. Payload bytes are rotated by 4 bits, and Pack rotates the other way
                    // to restore them.
                    int message_count = reader.ReadInt32();
                    reader.BaseStream.Position = entry.Offset;
                    byte[] data = reader.ReadBytes((int)entry.Size);
                    Output_buffer = data;
                    int idx = 4;
                    for (int j = 0; j < message_count; j++)
                    {
                        if (idx + 2 > data.Length)
                        {
                            // A truncated record ends decoding, and the records before it are
                            // already decoded.
                            return data;
                        }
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
                    Output_buffer = reader.ReadBytes((int)entry.Size);
                }
            }
            return Output_buffer;
        }
        /// <summary>
        /// Packs every file directly in packPath into "&lt;packPath&gt;.pac" beside it, in
        /// Directory.GetFiles order. It always writes the type-2 layout with 48-byte names so
        /// TryOpen accepts it, e.g. 3 files give a first offset of 7 + 60*3 = 187.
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
            using (BinaryWriter write = new BinaryWriter(new FileStream(Path.Combine(folderPath, fileName + ".pac"), FileMode.Create)))
            {
                short cnt = (short)sourceFiles.Count;
                write.Write(cnt);
                write.Flush();
                byte nameLen = 48;
                write.Write(nameLen);
                write.Flush();
                uint firstOffset = (uint)(7 + (nameLen + 12) * cnt);
                write.Write(firstOffset);
                write.Flush();
                long packInfoPos = 0;
                for (int i = 0; i < sourceFiles.Count; i++)
                {
                    byte[] filesName = Encoding.GetEncoding(932).GetBytes(sourceFiles[i].Name);
                    // Names over 48 bytes in code page 932 are rejected. A 48-byte name has no
                    // terminator, and GetCstring still reads it to the end of the field.
                    if (filesName.Length > 48)
                    {
                        throw new Exception("文件名过长!");
                    }
                    byte[] name = new byte[nameLen];
                    Buffer.BlockCopy(filesName, 0, name, 0, filesName.Length);
                    write.Write(name);
                    write.Flush();
                    // Offsets are written as 8 bytes relative to the data area and sizes as 4
                    // bytes, so sizes 100 and 50 give offsets 0 and 100.
                    write.Write(packInfoPos);
                    write.Flush();
                    packInfoPos += sourceFiles[i].fileBuffer.Length;
                    write.Write(sourceFiles[i].fileBuffer.Length);
                    write.Flush();
                }
                for (int i = 0; i < sourceFiles.Count; i++)
                {
                    byte[] Output_buffer;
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
                            Output_buffer = data;
                            int idx = 4;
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
                            Output_buffer = sourceFiles[i].fileBuffer;
                        }
                    }
                    write.Write(Output_buffer);
                    write.Flush();
                }
            }
        }
    }
}
