/*
 * Reads, extracts from and builds an archive whose 12-byte trailer holds a signature, an entry
 * count and the offset of a directory of 32-byte records. TryOpen loads the file into buffer and
 * fills dir. Export slices an entry's bytes out of buffer and, when the entry is marked packed,
 * expands them with LzssStream to UnpackedSize bytes. Pack compresses every file of a folder,
 * writes the directory at the start of a new .dat file, then the data, then the trailer with a
 * directory offset of 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.IO.Compression;

namespace GameRes.Nejii
{
    /*内含cdt文件解包、打包方法*/
    class ArcCDT
    {

        private byte[] buffer;
        /// <summary>
        /// Measures a zero-terminated string from the current position without consuming it; for
        /// example, "AB\0" gives 2, and with no zero it counts to the stream end.
        /// </summary>
        int strlen(BinaryReader reader)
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
        /*dat文件目录表*/
        private List<Entry> dir = new List<Entry>();
        private string fileFullPath = "";
        bool isScript;
        byte[] key;
        public List<Entry> TryOpen(string filePath)
        {
            fileFullPath = filePath;
            buffer = File.ReadAllBytes(filePath);
            dir = new List<Entry>();
            long fileLen = buffer.Length;
            // Anything no longer than the 12-byte trailer is rejected.
            if (fileLen <= 12)
            {
                throw new Exception("不支持的文件格式!");
            }
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // The trailer is the last 12 bytes: signature, entry count (at most 16384) and
                // directory offset.
                reader.BaseStream.Position = reader.BaseStream.Length - 12;
                if (reader.ReadInt32() != 0x00314B52)
                {
                    throw new Exception("不支持的文件格式!");
                }
                int count = reader.ReadInt32();
                if (count > 16384)
                {
                    throw new Exception("不支持的文件格式!");
                }
                int base_offset = reader.ReadInt32();
                if (base_offset > fileLen)
                {
                    throw new Exception("不支持的文件格式!");
                }
                reader.BaseStream.Position = base_offset;

                for (int i = 0; i < count; i++)
                {
                    // The name is read within its 16-byte field; Pack refuses a longer one.
                    int length = Math.Min(strlen(reader), 16);
                    var nameByte = reader.ReadBytes(16);
                    var name = Encoding.GetEncoding(932).GetString(nameByte, 0, length);
                    Entry file = new Entry { Name = name };
                    // After the 16-byte name, each record holds the stored size, the unpacked
                    // size, a packed flag (nonzero means packed) and the absolute data offset.
                    file.Size = reader.ReadUInt32();
                    file.UnpackedSize = reader.ReadInt32();
                    file.IsPacked = reader.ReadInt32() != 0;
                    file.Offset = reader.ReadInt32();
                    // int plus uint is computed as long, so a large Size cannot wrap into a small
                    // sum here.
                    if (file.Offset + (uint)file.Size > fileLen)
                    { throw new Exception("不支持的文件格式!"); }
                    dir.Add(file);
                }
            }
            return dir;
        }

        /// <summary>
        /// Expands an LZSS stream into output through a 4096-byte ring window whose write
        /// position starts at 4078. It returns true as soon as unpackedSize bytes are written, and
        /// false if the input runs out first.
        /// </summary>
        public static Boolean LzssDecompress(byte[] input, byte[] output, int unpackedSize)
        {
            var frame = new byte[4096 + 16];
            var framePos = 4096 - 18;
            ushort flags = 0;
            var outputIndex = 0;


            for (var inputIndex = 0; inputIndex < input.Length;)
            {


                // flags shifts right each step; once the 0x100 marker bit has shifted out, a new
                // flag byte is loaded with 0xFF00 above it, giving eight more flag bits before the
                // next load.
                if (((flags = (ushort)(flags >> 1)) & 0x100) == 0)
                {
                    flags = input[inputIndex++];
                    flags |= 0xFF00;
                }

                // A clear bit means a back reference and a set bit means a literal byte.
                if ((flags & 1) == 0)
                {
                    /*found same*/
                    byte lo
                         = input[inputIndex++];
                    byte hi
                        = input[inputIndex++];
                    // Two bytes encode a 12-bit window offset and a 4-bit length plus 2; for
                    // example, lo 0x34 and hi 0x52 copy 4 bytes from window position 0x534.
                    int length = hi & 0xF;
                    length = length + 2;
                    int offset = lo | (hi & 0xF0) << 4;
                    for (var i = 0; i < length; i++)
                    {

                        // Each copied byte is also fed back into the window, so a reference may
                        // overlap the bytes it is producing.
                        var b = frame[(offset + i) & (4096 - 1)];
                        output[outputIndex++] = b;
                        unpackedSize -= 1;
                        if (unpackedSize == 0)
                        {
                            return true;
                        }
                        frame[framePos++] = b;
                        framePos &= 4096 - 1;
                    }
                }
                else
                {
                    /*not found*/
                    byte b
                         = input[inputIndex++];
                    output[outputIndex++] = b;
                    unpackedSize -= 1;
                    if (unpackedSize == 0)
                    {
                        return true;
                    }
                    frame[framePos++] = b;
                    framePos &= 4096 - 1;
                }
            }
            if (unpackedSize == 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Requires TryOpen to have loaded buffer; unpacked entries are returned exactly as stored.
        /// </summary>
        public byte[] Export(Entry entry)
        {

            byte[] baseBytes;
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                reader.BaseStream.Position = entry.Offset;
                baseBytes = reader.ReadBytes((int)entry.Size);

            }
            if (entry.IsPacked)
            {

                using (var lzStream = new LzssStream(new MemoryStream(baseBytes), CompressionMode.Decompress))
                {
                    var unpackBytes = new byte[entry.UnpackedSize];
                    lzStream.Read(unpackBytes, 0, (int)entry.UnpackedSize);
                    return unpackBytes;
                }
            }
            else
            {
                return baseBytes;
            }
        }
        /// <summary>
        /// Every file directly inside packPath is compressed, so each record gets packed flag 1;
        /// the archive is written next to the folder, named after the folder with .dat appended.
        /// </summary>
        public void Pack(string packPath)
        {
            List<Entry> files = new List<Entry>();

            var dir = Directory.GetFiles(packPath);

            for (var i = 0; i < dir.Length; i++)
            {
                Entry file = new Entry();
                var bytes = File.ReadAllBytes(dir[i]);
                // Scratch space for compressed output, twice the input size; LastCodeLength is
                // then taken as the compressed byte count, and that many bytes are copied out.
                byte[] packBuffer = new byte[bytes.Length * 2];

                byte[] packed;
                int bufferSize;
                using (var stream = new LzssStream(new MemoryStream(packBuffer), CompressionMode.Compress))
                {
                    stream.Write(bytes, 0, bytes.Length);

                    // A zero length is treated as a compression failure for this file.
                    if (stream.LastCodeLength == 0)
                        throw new Exception("压缩失败!");
                    packed = new byte[stream.LastCodeLength];
                    bufferSize = stream.LastCodeLength;
                }
                Buffer.BlockCopy(packBuffer, 0, packed, 0, bufferSize);
                file.fileBuffer = packed;
                file.UnpackedSize = bytes.Length;
                file.IsPacked = true;
                file.Name = Path.GetFileName(dir[i]);
                files.Add(file);
            }
            var packroot = Path.GetDirectoryName(packPath);
            var packName = Path.GetFileNameWithoutExtension(packPath);

            using (var writer = new BinaryWriter(new FileStream(Path.Combine(packroot, packName + ".dat"), FileMode.Create)))
            {
                // Data starts right after the directory at 32 bytes per record; for example, 3
                // files put the first data at offset 96.
                uint fileOffset = (uint)(files.Count * 32);
                for (int i = 0; i < files.Count; i++)
                {
                    var nameBytes = Encoding.GetEncoding(932).GetBytes(files[i].Name);
                    // The 16-byte name field is zero-padded; a name of exactly 16 bytes has no
                    // terminator, which TryOpen allows for by capping the length at 16.
                    if (nameBytes.Length > 16)
                        throw new Exception("文件名过长!");
                    var nameBytesWrite = new byte[16];
                    Buffer.BlockCopy(nameBytes, 0, nameBytesWrite, 0, nameBytes.Length);

                    writer.Write(nameBytesWrite);
                    writer.Flush();
                    writer.Write(files[i].fileBuffer.Length);
                    writer.Flush();
                    writer.Write(files[i].UnpackedSize);
                    writer.Flush();
                    int isPack = 1;
                    writer.Write(isPack);
                    writer.Flush();
                    writer.Write(fileOffset);
                    writer.Flush();
                    fileOffset += (uint)files[i].fileBuffer.Length;
                }
                for (int i = 0; i < files.Count; i++)
                {
                    writer.Write(files[i].fileBuffer);
                    writer.Flush();
                }
                // Trailer read by TryOpen; the directory offset is 0 because the directory was
                // written at the start of the file.
                int signature = 0x00314B52;
                writer.Write(signature);
                writer.Flush();
                writer.Write(files.Count);
                writer.Flush();
                int end = 0;
                writer.Write(end);
                writer.Flush();
            }
        }
    }
}
