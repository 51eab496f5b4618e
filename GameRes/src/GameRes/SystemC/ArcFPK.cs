/*
 * Reads, extracts and builds an archive whose first 32-bit value has its top bit set and holds the
 * entry count in the low 31 bits. The last eight bytes of the file hold a 4-byte mask and then the
 * index offset. The index is an array of 36-byte records (offset, size, 24-byte name, hash) XORed
 * with that mask by position modulo 4. TryOpen caches the file and fills dir, Export slices an
 * entry from the cache and expands it when it starts with the ZLC2 tag, and Pack rebuilds an
 * archive from a folder using a FileList.txt of name and hash lines.
 */
using GameRes.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace GameRes.SystemC
{
    /// <summary>
    /// Shared entry record, also used by ArcAI6Win; Offset starts at -1 and Type as empty until a
    /// reader fills them, and fileBuffer carries file contents while packing.
    /// </summary>
    public class Entry
    {
        public virtual string Name { get; set; }
        public virtual string Type { get; set; }
        public long Offset { get; set; }
        public uint Size { get; set; }
        public bool IsPacked { get; set; }
        /// <summary>
        /// Read as a 32-bit value from the index and truncated to 16 bits; Pack sorts entries by it
        /// and writes it back widened to 32 bits.
        /// </summary>
        public short hash { get; set; }
        public int UnpackedSize { get; set; }

        public long StructPosition { get; set; }

        public Byte[] fileBuffer { get; set; }

        public Entry()
        {
            Type = "";
            Offset = -1L;
        }
    }

    internal class ArcFPK
    {
        private List<Entry> dir = new List<Entry>();
        private byte[] buffer;


        /// <summary>
        /// Counts bytes from the current position up to the first zero, or to the end of the stream
        /// if there is none, then restores the position; for the bytes a, b, 0 it returns 2.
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
                length = (int)(reader.BaseStream.Position - position - 1);
            }
            else
            {
                length = (int)(reader.BaseStream.Position - position);
            }
            reader.BaseStream.Position = position;
            return length;
        }

        /// <summary>
        /// Decodes a fixed-width, zero-padded name field as code page 932; the bounds check throws
        /// before copying past the array, and a field with no zero byte is decoded whole.
        /// </summary>
        private string GetCstring(byte[] buffer, int index, int length)
        {
            if (index + length > buffer.Length)
            {
                throw new Exception("不支持的文件格式!");
            }
            var field = new byte[length];

            Buffer.BlockCopy(buffer, index, field, 0, length);
            int nameLength = 0;
            using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(field)))
            {
                nameLength = strlen(binaryReader);

            }
            return Encoding.GetEncoding(932).GetString(field, 0, nameLength);
        }

        /// <summary>
        /// Reads a little-endian uint at pos; a pos within 4 bytes of the end makes ReadUInt32
        /// throw EndOfStreamException.
        /// </summary>
        private UInt32 GetUInt32ByPos(byte[] buffer, int pos)
        {
            UInt32 ret = 0;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
            {
                reader.BaseStream.Position = pos;
                ret = reader.ReadUInt32();
            }
            return ret;
        }

        /// <summary>
        /// Appends to dir and returns it; TryOpen resets dir first, so entries from an earlier open
        /// are not carried over.
        /// </summary>
        private List<Entry> ReadEncryptedIndex(BinaryReader reader, int count)
        {
            // The file ends with the mask followed by the index offset, so the offset is read
            // first from the last four bytes.
            reader.BaseStream.Position = reader.BaseStream.Length - 4;
            var offset = reader.ReadUInt32();
            // The index must start after the 4-byte count and before the 8-byte trailer.
            if (offset < 4 || offset >= reader.BaseStream.Length - 8)
            {
                throw new Exception("不支持的文件格式!");
            }
            reader.BaseStream.Position = reader.BaseStream.Length - 8;
            var mask = reader.ReadBytes(4);
            const int nameLen = 24;
            var indexEntrySize = 12 + nameLen;
            // Each record is 36 bytes: offset at +0, size at +4, name at +8 to +31, hash at +32;
            // with 3 entries the index spans 108 bytes.
            int indexSize = count * indexEntrySize;
            reader.BaseStream.Position = offset;
            byte[] index = reader.ReadBytes(indexSize);
            // A short read means the count claims more records than fit before the end of the
            // file.
            if (index.Length != indexSize)
                throw new Exception("不支持的文件格式!");

            // Byte i is XORed with mask byte i & 3, repeating the 4-byte mask across the whole
            // index; Pack applies the same XOR.
            for (int i = 0; i < index.Length; ++i)
                index[i] ^= mask[i & 3];

            int index_offset = 0;
            for (int i = 0; i < count; ++i)
            {
                var name = GetCstring(index, index_offset + 8, nameLen);
                // Blank or whitespace-only names are treated as a corrupt index.
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new Exception("不支持的文件格式!");
                }

                var entry = new Entry
                {
                    Name = name,
                    hash = (short)LittleEndian.ToInt32(index, (index_offset + 8 + nameLen)),
                    Offset = GetUInt32ByPos(index, index_offset),
                    Size = GetUInt32ByPos(index, index_offset + 4)
                };
                // Each entry's data must end within the file, which Export relies on when copying
                // from buffer.
                if (entry.Offset + entry.Size > reader.BaseStream.Length)
                {
                    throw new Exception("不支持的文件格式");
                }

                dir.Add(entry);
                index_offset += indexEntrySize;
            }
            return dir;
        }

        public List<Entry> TryOpen(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
            dir = new List<Entry>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
            {
                var count = reader.ReadInt32();
                // The top bit must be set; clearing it gives the count, so 0x80000003 yields 3
                // entries. A non-negative first value is rejected.
                if (count < 0)
                {
                    count &= int.MaxValue;
                    if (count > 0x40000)
                    {
                        throw new Exception("不支持的文件格式!"); //ERROR!
                    }

                    ReadEncryptedIndex(reader, count);
                }
                else
                {
                    throw new Exception("不支持的文件格式!"); //ERROR!
                }
            }
            return dir;
        }

        /// <summary>
        /// Copies forward within one array so that an overlapping back reference repeats its
        /// pattern: with dst ahead of src, each chunk is at most dst - src bytes, all already
        /// final. For src 0, dst 2 and count 5 over a, b it copies 2 bytes then 3, leaving a, b, a,
        /// b, a, b, a.
        /// </summary>
        public static void CopyOverlapped(byte[] data, int src, int dst, int count)
        {
            if (dst > src)
            {
                while (count > 0)
                {
                    int preceding = Math.Min(dst - src, count);
                    Buffer.BlockCopy(data, src, data, dst, preceding);
                    dst += preceding;
                    count -= preceding;
                }
            }
            else
            {
                // When the target is at or before the source, one block copy gives the same result
                // as a byte-by-byte forward copy.
                Buffer.BlockCopy(data, src, data, dst, count);
            }
        }

        /// <summary>
        /// Copies the entry's stored bytes from the cached archive; entries of 8 bytes or fewer
        /// cannot hold a ZLC2 header plus data and are returned as stored, as are entries that
        /// don't start with the ZLC2 bytes.
        /// </summary>
        public Byte[] Export(Entry entry)
        {
            var stored = new Byte[entry.Size];
            Buffer.BlockCopy(buffer, (int)entry.Offset, stored, 0, (int)entry.Size);
            if (entry.Size <= 8)
            {
                return stored;
            }
            if (stored[0] == 90 && stored[1] == 76 && stored[2] == 67 && stored[3] == 50) //.ZLC2
            {
                byte[] data;
                using (BinaryReader reader = new BinaryReader(new MemoryStream(stored)))
                {


                    // The header is the 4-byte tag, then the 32-bit unpacked size; compressed data
                    // starts at byte 8.
                    reader.BaseStream.Position = 4;
                    uint unpackedSize = reader.ReadUInt32();
                    // 每2字节的引用最多展开为18字节,输出不会超过输入的9倍
                    if (unpackedSize > (long)(entry.Size - 8) * 9)
                    {
                        throw new Exception("解压缩出错!");
                    }
                    data = new Byte[unpackedSize];//初始化输出大小
                    int size = (int)entry.Size - 8;
                    int data_offset = 0;
                    // Decoding stops when either the compressed bytes or the output space run out,
                    // so input beyond unpackedSize is ignored.
                    while (size > 0 && data_offset < data.Length)
                    {
                        var control = reader.ReadByte();
                        --size;
                        // Control bits are read from the top bit down; a set bit means a 2-byte
                        // back reference, a clear bit means one literal byte.
                        for (int mask = 0x80; mask != 0 && size > 0 && data_offset < data.Length; mask >>= 1)
                        {
                            if (0 != (control & mask))
                            {
                                if (size < 2)
                                {
                                    throw new Exception("解压缩出错!");
                                }
                                int offset = reader.ReadByte(), tmp = reader.ReadByte();
                                size -= 2;
                                // The reference packs a 12-bit distance and a 4-bit length: bytes
                                // 0x05, 0x32 give distance 0x305 and length 2 + 3 = 5, so lengths
                                // range from 3 to 18.
                                offset |= (tmp & 0xF0) << 4;
                                tmp = (tmp & 0xf) + 3;
                                // A distance field of 0 stands for 0x1000, one past the largest
                                // 12-bit value.
                                if (offset == 0)
                                    offset = 0x1000;
                                // A copy is clipped to the space left in the output.
                                if (data_offset + tmp > data.Length)
                                    tmp = data.Length - data_offset;
                                CopyOverlapped(data, data_offset - offset, data_offset, tmp);
                                data_offset += tmp;
                            }
                            else
                            {
                                data[data_offset++] = reader.ReadByte();
                                --size;
                            }
                        }
                    }

                }
                return data;
            }
            else
            {
                return stored;
            }
        }

        /// <summary>
        /// Produces ZLC2 data that Export can read, but encodes everything as literals, with a zero
        /// control byte before each group of up to 8 bytes. A 20-byte input gives groups of 8, 8
        /// and 4, so 8 + 3 + 20 = 31 bytes; empty input gives only the 8-byte header.
        /// </summary>
        public static Byte[] ZLC2_Compress(Byte[] buffer)
        {
            // Room for the 8-byte header and a control byte per 8 bytes, even for a tiny file.
            Byte[] dst_buffer = new Byte[buffer.Length * 2 + 9];
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream(dst_buffer)))
            {
                // Written little-endian, this tag becomes the four bytes Export compares against.
                int tag = 0x32434C5A; //ZLC2
                writer.Write(tag);
                writer.Write(buffer.Length);
                using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
                {
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        // When exactly 8 bytes remain, the else branch reads them, and the loop
                        // condition keeps it from producing an empty group.
                        if (reader.BaseStream.Position + 8 < reader.BaseStream.Length)
                        {
                            byte[] source = reader.ReadBytes(8);
                            byte control = 0;
                            writer.Write(control);
                            writer.Write(source);
                        }
                        else
                        {
                            var left = (int)(reader.BaseStream.Length - reader.BaseStream.Position);//剩下的长度
                            byte[] source = reader.ReadBytes(left);
                            byte control = 0;
                            writer.Write(control);
                            writer.Write(source);
                        }

                    }
                }
                byte[] result = new Byte[writer.BaseStream.Position];
                Buffer.BlockCopy(dst_buffer, 0, result, 0, (int)writer.BaseStream.Position);
                return result;
            }
        }

        /// <summary>
        /// Hashes the upper-cased name's code page 932 bytes as the sum of (i + 1) * byte in 16-bit
        /// arithmetic that wraps on overflow; AB gives 1 * 65 + 2 * 66 = 197. Names longer than 24
        /// bytes, which the index cannot hold, hash to 0.
        /// </summary>
        public static short stringHash(string fileName)
        {
            short hash = 0;
            //返回大写
            string upperName = fileName.ToUpper();
            Byte[] nameBytes = Encoding.GetEncoding(932).GetBytes(upperName);
            if (nameBytes.Length > 24)
            {
                return hash;
            }
            for (int i = 0; i < nameBytes.Length; i++)
            {
                hash += (short)((i + 1) * nameBytes[i]);
            }
            return hash;

        }

        /// <summary>
        /// Builds the archive from FileList.txt in packPath, read as alternating name and hash
        /// lines; every listed file must exist in the folder, and files not listed are left out.
        /// The archive goes to the parent folder under the folder's name with the .fpk extension.
        /// </summary>
        public void Pack(string packPath)
        {
            List<Entry> output = new List<Entry>();
            //读取filelist.txt
            string fileListPath = Path.Combine(packPath, "FileList.txt");
            if (!File.Exists(fileListPath))
            {
                throw new Exception("未找到FileList.txt请用本工具解包后生成FileList.txt!");
            }
            using (StreamReader fileListReader = new StreamReader(new FileStream(fileListPath, FileMode.Open)))
            {
                while (!fileListReader.EndOfStream)
                {
                    Entry entry = new Entry();
                    //读取文件名
                    entry.Name = fileListReader.ReadLine();
                    // short.Parse throws on a non-numeric hash line, and also on a missing last
                    // one, since ReadLine then returns null.
                    entry.hash = short.Parse(fileListReader.ReadLine());

                    output.Add(entry);
                }
            }

            for (int i = 0; i < output.Count; i++)
            {
                string filePath = Path.Combine(packPath, output[i].Name);
                if (!File.Exists(filePath))
                {
                    throw new Exception("未找到对应FileList.txt的文件");
                }
                var tmp = File.ReadAllBytes(filePath);
                output[i].fileBuffer = tmp;
            }

            //根据hash值排序
            output.Sort((Entry x, Entry y) => { return x.hash.CompareTo(y.hash); });

            var outFileName = Path.Combine(Path.GetDirectoryName(packPath), Path.GetFileNameWithoutExtension(packPath) + ".fpk");

            //fpk没有dat文件
            using (BinaryWriter writer = new BinaryWriter(new FileStream(outFileName, FileMode.Create)))
            {
                // Setting the top bit marks the count the way TryOpen expects; 3 entries are
                // written as 0x80000003.
                int count = (int)((long)output.Count | 2147483648L);
                writer.Write(count);

                byte[] index_key = { 0x00, 0x00, 0x00, 0x00 };
                int nameLen = 24;
                int indexEntrySize = 12 + nameLen;
                int indexSize = output.Count * indexEntrySize;
                byte[] index = new Byte[indexSize];

                using (BinaryWriter index_writer = new BinaryWriter(new MemoryStream(index)))
                {

                    // Data starts right after the count and the index; with 3 entries the first
                    // offset is 4 + 108 = 112.
                    int offset = 4 + indexSize;
                    foreach (Entry d in output)
                    {
                        var entryOffset = offset;
                        offset += d.fileBuffer.Length;
                        var size = d.fileBuffer.Length;
                        index_writer.Write(entryOffset);
                        index_writer.Write(size);

                        byte[] nameField = new byte[nameLen];
                        byte[] nameBytes = System.Text.Encoding.GetEncoding(932).GetBytes(d.Name);
                        // Names may fill all 24 bytes; GetCstring then reads the whole field,
                        // since it finds no zero byte.
                        if (nameBytes.Length > nameLen)
                        {
                            throw new Exception("文件名过长!");
                        }
                        System.Buffer.BlockCopy(nameBytes, 0, nameField, 0, nameBytes.Length);
                        index_writer.Write(nameField);
                        index_writer.Flush();

                        // hash is widened back to 32 bits, matching the four bytes TryOpen reads
                        // and truncates.
                        index_writer.Write((int)d.hash);
                        index_writer.Flush(); //index ends
                    }
                }
                // The index is XORed with index_key in the same position-mod-4 pattern that
                // ReadEncryptedIndex undoes with the mask it reads from the trailer.
                for (int i = 0; i < index.Length; ++i)
                {
                    index[i] ^= index_key[i & 3];
                }
                writer.Write(index);
                writer.Flush();



                //再写data内容
                foreach (Entry d in output)
                {
                    writer.Write(d.fileBuffer);
                    writer.Flush();
                }
                // The trailer matches ReadEncryptedIndex: the mask in the second-to-last four
                // bytes, then index offset 4, since the index sits right after the count.
                writer.Write(index_key);//写mask
                writer.Flush();
                writer.Write(4);//写偏移
                writer.Flush();
            }
        }
    }
}
