/*
 * Reads and writes an archive whose header is a 32-bit entry count followed by one 272-byte record
 * per entry. Each record is a 260-byte name field obscured by a per-byte subtraction, then a
 * big-endian stored size, unpacked size and offset, and the file data follows all records. TryOpen
 * loads the whole file into buffer and builds the Entry list. Export must come after it, since it
 * slices that same buffer and runs LZSS on entries whose two sizes differ. Pack works on its own,
 * reading every file in a folder and writing a sibling .arc with the same layout, compressing each
 * file unless the folder is named layer.
 */
using GameRes.Utility;
using GameRes.SystemC;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GameRes.Silky
{
    class BMPInfo
    {
        public tagBITMAPINFOHEADER infoHeader;
        public tagBITMAPFILEHEADER header;
    }

    internal class ArcAI6Win
    {
        private List<Entry> dir = new List<Entry>();
        /// <summary>
        /// Holds the whole archive read by TryOpen; Export reads entry data from it, so Export
        /// needs TryOpen to have run first.
        /// </summary>
        private byte[] buffer;

        public List<Entry> TryOpen(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
            dir = new List<Entry>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
            {
                var count = reader.ReadInt32();
                // Rejects more than 0x4000 entries before the size check below multiplies the
                // count.
                if (count > 0x4000)
                {
                    throw new Exception("不支持的文件格式!");
                }
                // Each record takes 260 + 12 = 272 bytes, so the index alone must fit in the file;
                // a count of -1 gives -272, which the uint cast turns into 0xFFFFFEF0, so it is
                // rejected here.
                if ((uint)(count * (260 + 12)) > reader.BaseStream.Length)
                {
                    // ファイルの長さを確認する
                    throw new Exception("不支持的文件格式!");
                }

                for (int i = 0; i < count; i++)
                {
                    byte[] nameField = reader.ReadBytes(260);
                    // The name ends at the first zero byte; an empty name is refused, and a field
                    // with no zero byte uses all 260 bytes.
                    int name_length = Array.IndexOf(nameField, (byte)0);//获取lpFileName的长度
                    if (name_length == 0) // 文件名为空
                    {
                        throw new Exception("不支持的文件格式!");
                    }
                    if (-1 == name_length)
                    {
                        name_length = nameField.Length;
                    }
                    // Names are decoded by subtracting a key that starts at length + 1 and drops
                    // by one per byte: for a 3-byte name the bytes lose 4, 3 and 2. With no
                    // terminator the key starts at 261, which wraps to 5 as a byte. Pack adds the
                    // same sequence.
                    Byte nameKey = (Byte)(name_length + 1);
                    for (int j = 0; j < name_length; ++j)
                        nameField[j] -= nameKey--;
                    // Code page 932 is used here and in Pack, so names round-trip only through
                    // that encoding.
                    string name = Encoding.GetEncoding(932).GetString(nameField, 0, name_length);

                    var entry = new Entry();

                    entry.Name = name;
                    // All three values are stored big-endian and converted before use; the offset
                    // counts from the start of the file.
                    entry.Size = Binary.BigEndian(reader.ReadUInt32());
                    entry.UnpackedSize = (int)Binary.BigEndian(reader.ReadUInt32());
                    entry.Offset = Binary.BigEndian(reader.ReadUInt32());

                    // Stored data must lie entirely inside the file so Export can slice it from
                    // buffer without running past the end.
                    if (entry.Offset + entry.Size > reader.BaseStream.Length)
                    {
                        // エントリがファイルのサイズの外側にある場合 ERROR
                        throw new Exception("不支持的文件格式!");
                    }

                    // Compression is not flagged in the record; an entry counts as packed exactly
                    // when its stored and unpacked sizes differ.
                    entry.IsPacked = (entry.Size != entry.UnpackedSize);
                    // UnpackedSize is read as a uint and cast to int, so values of 0x80000000 and
                    // above turn negative and are refused.
                    if (entry.UnpackedSize < 0)
                    {
                        throw new Exception("不支持的文件格式!");
                    }
                    // LZSS每2字节的引用最多展开为18字节,解压后不会超过压缩数据的9倍
                    if (entry.IsPacked && entry.UnpackedSize > (long)entry.Size * 9)
                    {
                        throw new Exception("不支持的文件格式!");
                    }
                    dir.Add(entry);
                }
            }
            return dir;
        }

        /// <summary>
        /// Copies Size bytes from the cached archive starting at Offset; packed entries are
        /// expanded through LzssStream into an array of exactly UnpackedSize bytes, and unpacked
        /// ones are returned as read.
        /// </summary>
        public Byte[] Export(Entry entry)
        {
            byte[] input;
            byte[] output;
            using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(buffer)))
            {
                binaryReader.BaseStream.Position = entry.Offset;
                input = binaryReader.ReadBytes((int)entry.Size);
            }
            if (entry.IsPacked)
            {
                using (LzssStream lzss = new LzssStream(new MemoryStream(input), CompressionMode.Decompress))
                {
                    output = new byte[entry.UnpackedSize];
                    // A single Read call fills the output; any bytes it does not produce stay zero
                    // in the new array.
                    lzss.Read(output, 0, entry.UnpackedSize);
                }
                return output;
            }
            else
            {
                return input;
            }
        }

        /// <summary>
        /// Packs every file directly inside packPath, in the order Directory.GetFiles returns them,
        /// and writes the folder's name plus .arc into its parent folder.
        /// </summary>
        public void Pack(string packPath)
        {
            List<Entry> output = new List<Entry>();
            bool needLzss = true;
            var fileNames = Directory.GetFiles(packPath);
            // Only a folder named exactly layer, compared case-sensitively, is stored without
            // compression.
            if (Path.GetFileName(packPath).Equals("layer"))
                needLzss = false;
            for (int i = 0; i < fileNames.Length; i++)
            {
                var entry = new Entry();
                byte[] data = File.ReadAllBytes(fileNames[i]);
                if (needLzss)
                {

                    // The compressor writes into a fixed buffer of twice the input length, and
                    // LastCodeLength is then taken as the number of compressed bytes in it; zero
                    // is treated as failure.
                    byte[] packBuffer = new byte[data.Length * 2];
                    int writeCount = 0;
                    byte[] packed;
                    using (LzssStream lzss = new LzssStream(new MemoryStream(packBuffer), CompressionMode.Compress))
                    {
                        lzss.Write(data, 0, data.Length);
                        if (lzss.LastCodeLength == 0)
                        {
                            throw new Exception("压缩失败!");
                        }
                        packed = new Byte[lzss.LastCodeLength];
                        writeCount = lzss.LastCodeLength;
                    }
                    Buffer.BlockCopy(packBuffer, 0, packed, 0, writeCount);
                    // TryOpen takes an entry as packed only when its sizes differ.
                    entry.IsPacked = packed.Length != data.Length;
                    // When the compressed copy has the same length as the input, the raw data is
                    // stored instead.
                    entry.fileBuffer = entry.IsPacked ? packed : data;
                    entry.UnpackedSize = data.Length;
                    entry.Name = Path.GetFileName(fileNames[i]);
                    output.Add(entry);
                }
                else
                {
                    entry.fileBuffer = data;
                    entry.UnpackedSize = data.Length;
                    entry.IsPacked = false;
                    entry.Name = Path.GetFileName(fileNames[i]);
                    output.Add(entry);
                }
            }
            string outFolder = Path.GetDirectoryName(packPath); //倒出来到上级目录
            string outName = Path.GetFileNameWithoutExtension(packPath);//文件名



            // Data starts after the 4-byte count and 272 bytes per record; with two files the
            // first data byte is at 4 + 2 * 272 = 548, and each later offset adds the previous
            // stored length.
            uint writeOffset = (uint)(output.Count * 260 + output.Count * 12 + 4);
            using (BinaryWriter writer = new BinaryWriter(new FileStream(Path.Combine(outFolder, outName + ".arc"), FileMode.Create)))
            {
                var count = output.Count;
                writer.Write(count);
                writer.Flush();

                //每个文件一循环
                for (int i = 0; i < output.Count; i++)
                {
                    var name = Encoding.GetEncoding(932).GetBytes(output[i].Name);
                    // At most 259 bytes are allowed so the 260-byte field keeps a zero terminator,
                    // which TryOpen uses to find the name length.
                    if (name.Length > 259) //超出0x104文件异常
                    {
                        throw new Exception("文件名过长!");
                    }
                    // Inverse of the subtraction in TryOpen: the key starts at name length + 1 and
                    // decreases by one per byte.
                    Byte nameKey = (Byte)(name.Length + 1);
                    for (int j = 0; j < name.Length; ++j)
                        name[j] += nameKey--;
                    byte[] nameField = new byte[260];
                    System.Buffer.BlockCopy(name, 0, nameField, 0, name.Length);
                    writer.Write(nameField);
                    writer.Flush();//写文件名和mask

                    // The stored size comes from fileBuffer, which holds compressed bytes only for
                    // packed entries, so stored and unpacked sizes are equal for raw ones.
                    uint compressSize = Binary.ToBigEndian((uint)output[i].fileBuffer.Length);

                    uint originalSize = Binary.ToBigEndian((uint)output[i].UnpackedSize);

                    uint bigEndianOffset = Binary.ToBigEndian(writeOffset);
                    writeOffset += (uint)(output[i].fileBuffer.Length);
                    //压缩后大小
                    writer.Write(compressSize);
                    writer.Flush();

                    //原始大小
                    writer.Write(originalSize);
                    writer.Flush();

                    //偏移
                    writer.Write(bigEndianOffset);
                    writer.Flush();

                }
                // File contents follow all records in the same order, matching the offsets
                // computed above.
                for (int i = 0; i < output.Count; i++)
                {
                    writer.Write(output[i].fileBuffer);
                    writer.Flush();
                }

            }
        }
    }
}
