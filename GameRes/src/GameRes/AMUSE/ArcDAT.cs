/*
 * Handles a text file made of a 16-byte header, whose first byte must be 0x24, followed by records
 * of an int32 message ID and a zero-terminated string. Export parses every record into result and
 * keeps the header in tag. The caller then edits the text and picks one import. Import overwrites
 * the strings in place inside the current buffer, Import3 rebuilds the buffer with each string
 * kept at its original byte length, and Import2 rebuilds it with lengths that follow the new text.
 */
using GameRes.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameRes.AMUSE
{
    /// <summary>
    /// One extracted string: position and maxlength locate its bytes in buffer, and messageID is
    /// the int32 stored just before it.
    /// </summary>
    public class EntryInfo
    {
        public string text { set; get; }
        public int position { set; get; }
        public int messageID { set; get; }
        public uint value { set; get; }
        public int newPosition { set; get; }
        public uint newValut { set; get; }
        public int maxlength { set; get; }
    }
    internal class ArcDAT
    {
        public byte[] buffer;
        /// <summary>
        /// Filled by Export and used by all three import methods.
        /// </summary>
        public List<EntryInfo> result = new List<EntryInfo>();
        /// <summary>
        /// The 16-byte header kept by Export, so Import2 and Import3 can write it back first.
        /// </summary>
        private byte[] tag;
        public string FileName = "";
        public string FullFilePath = "";
        public ArcDAT(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
        }
        /// <summary>
        /// 读取文本内容
        /// </summary>
        private List<EntryInfo> GetStringLiteral(BinaryReader reader, Encoding textCode)
        {
            // Reads one record at the reader's position and appends it to result. position is the
            // offset of the string just after the ID, and maxlength is its byte count without the
            // terminator. A stream that ends before a zero byte makes ReadByte throw
            // EndOfStreamException.
            List<byte> bytes = new List<byte>();
            int messageID = reader.ReadInt32();

            int position = (int)reader.BaseStream.Position;
            byte b;
            do
            {
                b = reader.ReadByte();
                bytes.Add(b);
            } while (b != 0);
            byte[] data = bytes.ToArray();
            string text = textCode.GetString(data, 0, data.Length - 1);
            EntryInfo entryInfo = new EntryInfo();
            entryInfo.text = text;
            entryInfo.position = position;
            entryInfo.maxlength = data.Length - 1;
            entryInfo.messageID = messageID;
            // Empty records are kept too, so Import2 and Import3 write every record back.
            result.Add(entryInfo);
            return result;
        }
        /// <summary>
        /// 读取文本内容
        /// </summary>
        public List<EntryInfo> Export(Encoding textCode)
        {
            result.Clear();
            using (MemoryStream input = new MemoryStream(buffer))
            {
                using (BinaryReader reader = new BinaryReader(input))
                {
                    tag = reader.ReadBytes(16);
                    if (tag[0] != 0x24)
                    {
                        throw new Exception("不支持的文件格式！");
                    }
                    // Records run back to back up to the end of the buffer.
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        GetStringLiteral(reader, textCode);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 导入文本内容
        /// </summary>
        public void Import()
        {
            // Writes each text in code page 936 at its recorded position in the existing buffer,
            // cut to maxlength or padded with spaces. The zero terminator and everything after it
            // stay where they were.
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream(buffer)))
            {
                for (int i = 0; i < result.Count; i++)
                {
                    writer.BaseStream.Position = result[i].position;
                    byte[] textBytes = Encoding.GetEncoding(936).GetBytes(result[i].text);
                    int textLength = textBytes.Length;
                    int len;
                    if (textLength >= result[i].maxlength)
                    {
                        len = result[i].maxlength;
                        writer.Write(textBytes, 0, len);
                        writer.Flush();
                    }
                    else
                    {
                        len = textLength;
                        writer.Write(textBytes, 0, len);
                        writer.Flush();
                        byte[] padding = new byte[result[i].maxlength - len];
                        for (int j = 0; j < padding.Length; j++)
                        {
                            padding[j] = 0x20;
                        }
                        writer.Write(padding, 0, padding.Length);
                        writer.Flush();
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds buffer as the header followed by each record, with its ID in little-endian
        /// order and its text cut or padded to the original length. Padding uses 0x0A: maxlength 5
        /// and 3 text bytes give the 3 bytes, two 0x0A and the terminator, 6 bytes as before.
        /// </summary>
        public void Import3()
        {
            // Returning on an empty result also covers a call before Export, when tag is still
            // unset.
            if (result.Count == 0)
            {
                return;
            }
            List<byte> tempBuffer = new List<byte>();
            for (int k = 0; k < tag.Length; k++)
            {
                tempBuffer.Add(tag[k]);
            }
            for (int j = 0; j < result.Count; j++)
            {
                int value = result[j].messageID;
                tempBuffer.Add((byte)value);
                tempBuffer.Add((byte)(value >> 8));
                tempBuffer.Add((byte)(value >> 16));
                tempBuffer.Add((byte)(value >> 24));
                byte[] textBytes = Encoding.GetEncoding(936).GetBytes(result[j].text);
                if (result[j].maxlength > textBytes.Length)
                {
                    int len = result[j].maxlength - textBytes.Length;
                    for (int i = 0; i < textBytes.Length; i++)
                    {
                        tempBuffer.Add(textBytes[i]);
                    }
                    for (int i = 0; i < len; i++)
                    {
                        tempBuffer.Add(0x0A);
                    }
                }
                else
                {
                    for (int i = 0; i < result[j].maxlength; i++)
                    {
                        tempBuffer.Add(textBytes[i]);
                    }
                }
                tempBuffer.Add(0x00);
            }
            buffer = tempBuffer.ToArray();
        }
        /// <summary>
        /// Like Import3, but each string takes its full new length, so the file size and the
        /// offsets of later records can change.
        /// </summary>
        public void Import2()
        {
            if (result.Count == 0)
            {
                return;
            }
            List<byte> tempBuffer = new List<byte>();
            for (int k = 0; k < tag.Length; k++)
            {
                tempBuffer.Add(tag[k]);
            }
            for (int j = 0; j < result.Count; j++)
            {
                int value = result[j].messageID;
                tempBuffer.Add((byte)value);
                tempBuffer.Add((byte)(value >> 8));
                tempBuffer.Add((byte)(value >> 16));
                tempBuffer.Add((byte)(value >> 24));
                byte[] textBytes = Encoding.GetEncoding(936).GetBytes(result[j].text);
                for (int i = 0; i < textBytes.Length; i++)
                {
                    tempBuffer.Add(textBytes[i]);
                }
                tempBuffer.Add(0x00);
            }
            buffer = tempBuffer.ToArray();
        }
    }
}
