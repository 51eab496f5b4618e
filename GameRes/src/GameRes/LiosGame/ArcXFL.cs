/*
 * Reads, extracts from and builds a flat archive made of a 12-byte header, a directory of 40-byte
 * records and the concatenated file data. TryOpen loads the whole archive into buffer and turns
 * each directory record into an Entry with an absolute Offset. Export then copies an entry's bytes
 * out of that same buffer, so TryOpen has to run first. Pack works on its own, writing every file
 * of a folder into a new archive in the same layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GameRes.LiosGame
{
    /*内含xfl文件解包、打包方法*/
    class ArcXFL
    {

        private byte[] buffer;
        /// <summary>
        /// Returns the number of bytes from the current position up to, but not including, the next
        /// zero byte, or up to the end of the stream if no zero follows, then restores the
        /// position; for example "AB\0" gives 2.
        /// </summary>
        public int strlen(BinaryReader reader)
        {
            int len = 0;
            bool exit = false;
            long position = reader.BaseStream.Position;
            while (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                if (reader.ReadByte() == '\0')
                {
                    exit = true;
                    break;
                }
            }
            if (exit)
            {
                len = (int)(reader.BaseStream.Position - position - 1);
            }
            else
            {
                len = (int)(reader.BaseStream.Position - position);
            }
            reader.BaseStream.Position = position;
            return len;
        }
        /*xfl文件目录表*/
        private List<Entry> dir = new List<Entry>();
        public List<Entry> TryOpen(string filePath)
        {

            buffer = File.ReadAllBytes(filePath);
            dir = new List<Entry>();
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // The first word must equal this signature; the second word is the directory's
                // byte size and the third is the entry count.
                if (reader.ReadInt32() != 0x1424C)
                {
                    throw new Exception("不支持的文件格式");
                }
                var headInfo_Len = reader.ReadUInt32();
                var headCount = reader.ReadInt32();
                if (headCount <= 0) { throw new Exception("不支持的文件格式"); }
                long fileLen = buffer.Length;
                // Data begins after the 12-byte header and the directory; for example, 3 records
                // give a directory size of 120 and a data start of 132.
                uint dataStart = headInfo_Len + 0xc;
                if (headInfo_Len >= fileLen || dataStart >= fileLen)
                {
                    throw new Exception("不支持的文件格式");
                }
                long index = 0xc;
                for (int i = 0; i < headCount; i++)
                {
                    // Each 40-byte record must lie wholly inside the directory.
                    if (index + 40 > dataStart)
                    {
                        throw new Exception("不支持的文件格式");
                    }
                    reader.BaseStream.Position = index;
                    // The name field is 32 bytes and zero-padded; a name filling all 32 bytes has
                    // no terminator, so the length is capped at the field size.
                    var length = Math.Min(strlen(reader), 32);
                    var name_bytes = reader.ReadBytes(length);
                    var file_name = Encoding.GetEncoding(932).GetString(name_bytes);
                    reader.BaseStream.Position = index + 32;
                    // Stored offsets are relative to the data start and are turned into absolute
                    // file offsets below, so a stored 0 becomes 132 in the three-record example.
                    long offsetLo = reader.ReadUInt32();

                    var fileLen_Lo = reader.ReadUInt32();
                    if (offsetLo > fileLen)
                    {
                        throw new Exception("不支持的文件格式");
                    }
                    Entry file = new Entry();

                    file.Name = file_name;
                    file.Offset = offsetLo + dataStart;
                    file.Size = fileLen_Lo;
                    dir.Add(file);
                    index += 40;
                }
            }
            return dir;
        }
        /// <summary>
        /// Copies Size bytes from the entry's absolute offset; ReadBytes returns fewer bytes if the
        /// file ends sooner.
        /// </summary>
        public byte[] Export(Entry entry)
        {

            byte[] baseBytes;
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                reader.BaseStream.Position = entry.Offset;
                baseBytes = reader.ReadBytes((int)entry.Size);
            }
            return baseBytes;
        }
        /// <summary>
        /// Packs the files directly inside the folder packPath, ignoring subfolders, into a sibling
        /// archive named after the folder; for example, folder out/data becomes out/data.xfl.
        /// </summary>
        public void Pack(string packPath)
        {
            List<Entry> files = new List<Entry>();

            var dir = Directory.GetFiles(packPath);

            for (var i = 0; i < dir.Length; i++)
            {
                Entry file = new Entry();
                var bytes = File.ReadAllBytes(dir[i]);
                file.fileBuffer = bytes;
                file.Name = Path.GetFileName(dir[i]);
                files.Add(file);
            }
            var packroot = Path.GetDirectoryName(packPath);
            var packName = Path.GetFileNameWithoutExtension(packPath);
            using (var writer = new BinaryWriter(new FileStream(Path.Combine(packroot, packName + ".xfl"), FileMode.Create)))
            {
                var signature = 0x1424C;
                writer.Write(signature);
                writer.Flush();
                // Directory size field: 40 bytes per file, which TryOpen adds to 12 to find the
                // data start.
                uint dirStart = (uint)(files.Count * 40);
                writer.Write(dirStart);
                writer.Flush();
                writer.Write(files.Count);
                writer.Flush();
                uint fileOffset = 0;
                for (var i = 0; i < files.Count; i++)
                {
                    var nameBytes = Encoding.GetEncoding(932).GetBytes(files[i].Name);
                    // Names are limited to 32 bytes in code page 932; shorter names are
                    // zero-padded.
                    if (nameBytes.Length > 32)
                        throw new Exception("文件名过长!");
                    var nameBytesWrite = new byte[32];
                    Buffer.BlockCopy(nameBytes, 0, nameBytesWrite, 0, nameBytes.Length);
                    writer.Write(nameBytesWrite);
                    writer.Flush();
                    // Offsets run cumulatively from 0 in directory order, matching the order in
                    // which the data is written below.
                    writer.Write(fileOffset);
                    fileOffset += (uint)files[i].fileBuffer.Length;

                    writer.Write(files[i].fileBuffer.Length);
                    writer.Flush();
                }
                for (int i = 0; i < files.Count; i++)
                {
                    writer.Write(files[i].fileBuffer);
                }

            }
        }
    }
}
