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
        private byte[] buffer;

        public List<Entry> TryOpen(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
            dir = new List<Entry>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer)))
            {
                var count = reader.ReadInt32();
                if (count > 0x4000)
                {
                    throw new Exception("不支持的文件格式!");
                }
                if ((uint)(count * (260 + 12)) > reader.BaseStream.Length)
                {
                    // ファイルの長さを確認する
                    throw new Exception("不支持的文件格式!");
                }

                for (int i = 0; i < count; i++)
                {
                    byte[] nbuf = reader.ReadBytes(260);
                    int name_length = Array.IndexOf(nbuf, (byte)0);//获取lpFileName的长度
                    if (name_length == 0) // 文件名为空
                    {
                        throw new Exception("不支持的文件格式!");
                    }
                    if (-1 == name_length)
                    {
                        name_length = nbuf.Length;
                    }
                    Byte n_CryptConst = (Byte)(name_length + 1);
                    for (int j = 0; j < name_length; ++j)
                        nbuf[j] -= n_CryptConst--;
                    string name = Encoding.GetEncoding(932).GetString(nbuf, 0, name_length);

                    var entry = new Entry();

                    entry.Name = name;
                    entry.Size = Binary.BigEndian(reader.ReadUInt32());
                    entry.UnpackedSize = (int)Binary.BigEndian(reader.ReadUInt32());
                    entry.Offset = Binary.BigEndian(reader.ReadUInt32());

                    if (entry.Offset + entry.Size > reader.BaseStream.Length)
                    {
                        // エントリがファイルのサイズの外側にある場合 ERROR
                        throw new Exception("不支持的文件格式!");
                    }

                    entry.IsPacked = (entry.Size != entry.UnpackedSize);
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
                    lzss.Read(output, 0, entry.UnpackedSize);
                }
                return output;
            }
            else
            {
                return input;
            }
        }

        public void Pack(string packPath)
        {
            List<Entry> output = new List<Entry>();
            bool needLzss = true;
            var compresFileNames = Directory.GetFiles(packPath);
            if (Path.GetFileName(packPath).Equals("layer"))
                needLzss = false;
            for (int i = 0; i < compresFileNames.Length; i++)
            {
                var compresFile = new Entry();
                byte[] compresData = File.ReadAllBytes(compresFileNames[i]);
                if (needLzss)
                {

                    byte[] dst_tmp = new byte[compresData.Length * 2];
                    int writeCount = 0;
                    byte[] dst;
                    using (LzssStream lzss = new LzssStream(new MemoryStream(dst_tmp), CompressionMode.Compress))
                    {
                        lzss.Write(compresData, 0, compresData.Length);
                        if (lzss.LastCodeLength == 0)
                        {
                            throw new Exception("压缩失败!");
                        }
                        dst = new Byte[lzss.LastCodeLength];
                        writeCount = lzss.LastCodeLength;
                    }
                    Buffer.BlockCopy(dst_tmp, 0, dst, 0, writeCount);
                    // TryOpen takes an entry as packed only when its sizes differ.
                    compresFile.IsPacked = dst.Length != compresData.Length;
                    compresFile.fileBuffer = compresFile.IsPacked ? dst : compresData;
                    compresFile.UnpackedSize = compresData.Length;
                    compresFile.Name = Path.GetFileName(compresFileNames[i]);
                    output.Add(compresFile);
                }
                else
                {
                    compresFile.fileBuffer = compresData;
                    compresFile.UnpackedSize = compresData.Length;
                    compresFile.IsPacked = false;
                    compresFile.Name = Path.GetFileName(compresFileNames[i]);
                    output.Add(compresFile);
                }
            }
            string outFileName = Path.GetDirectoryName(packPath); //倒出来到上级目录
            string outName = Path.GetFileNameWithoutExtension(packPath);//文件名



            uint writeOffset = (uint)(output.Count * 260 + output.Count * 12 + 4);
            using (BinaryWriter writer = new BinaryWriter(new FileStream(Path.Combine(outFileName, outName + ".arc"), FileMode.Create)))
            {
                var count = output.Count;
                writer.Write(count);
                writer.Flush();

                //每个文件一循环
                for (int i = 0; i < output.Count; i++)
                {
                    var name = Encoding.GetEncoding(932).GetBytes(output[i].Name);
                    if (name.Length > 259) //超出0x104文件异常
                    {
                        throw new Exception("文件名过长!");
                    }
                    Byte magic = (Byte)(name.Length + 1);
                    for (int j = 0; j < name.Length; ++j)
                        name[j] += magic--;
                    byte[] enName = new byte[260];
                    System.Buffer.BlockCopy(name, 0, enName, 0, name.Length);
                    writer.Write(enName);
                    writer.Flush();//写文件名和mask

                    uint compressSize = Binary.ToBigEndian((uint)output[i].fileBuffer.Length);

                    uint orginSize = Binary.ToBigEndian((uint)output[i].UnpackedSize);

                    uint tmp_writeOffset = Binary.ToBigEndian(writeOffset);
                    writeOffset += (uint)(output[i].fileBuffer.Length);
                    //压缩后大小
                    writer.Write(compressSize);
                    writer.Flush();

                    //原始大小
                    writer.Write(orginSize);
                    writer.Flush();

                    //偏移
                    writer.Write(tmp_writeOffset);
                    writer.Flush();

                }
                for (int i = 0; i < output.Count; i++)
                {
                    writer.Write(output[i].fileBuffer);
                    writer.Flush();
                }

            }
        }
    }
}
