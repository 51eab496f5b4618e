using GameRes.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameRes.AMUSE
{
    /// <summary>
    /// One extracted string. position is the offset of its first byte in the file, and maxlength is
    /// its byte length without the zero terminator.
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
        public List<EntryInfo> result = new List<EntryInfo>();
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
            List<byte> list = new List<byte>();
            int messageID = reader.ReadInt32();

            int position = (int)reader.BaseStream.Position;
            byte b;
            do
            {
                b = reader.ReadByte();
                list.Add(b);
            } while (b != 0);
            byte[] array = list.ToArray();
            string text = textCode.GetString(array, 0, array.Length - 1);
            EntryInfo entryInfo = new EntryInfo();
            entryInfo.text = text;
            entryInfo.position = position;
            entryInfo.maxlength = array.Length - 1;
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
            using (BinaryWriter write = new BinaryWriter(new MemoryStream(buffer)))
            {
                for (int i = 0; i < result.Count; i++)
                {
                    write.BaseStream.Position = result[i].position;
                    byte[] byteArr = Encoding.GetEncoding(936).GetBytes(result[i].text);
                    int byteArrLen = byteArr.Length;
                    int len;
                    if (byteArrLen >= result[i].maxlength)
                    {
                        len = result[i].maxlength;
                        write.Write(byteArr, 0, len);
                        write.Flush();
                    }
                    else
                    {
                        len = byteArrLen;
                        write.Write(byteArr, 0, len);
                        write.Flush();
                        byte[] tempByteArr = new byte[result[i].maxlength - len];
                        for (int j = 0; j < tempByteArr.Length; j++)
                        {
                            tempByteArr[j] = 0x20;
                        }
                        write.Write(tempByteArr, 0, tempByteArr.Length);
                        write.Flush();
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds buffer from the header and result, keeping every slot at its original size.
        /// Short text is padded with 0x0A and long text cut. Export must run first so tag is set,
        /// and an empty result leaves buffer unchanged.
        /// </summary>
        public void Import3()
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
                // The message ID is written little-endian, e.g. 0x01020304 becomes 04 03 02 01.
                tempBuffer.Add((byte)value);
                tempBuffer.Add((byte)(value >> 8));
                tempBuffer.Add((byte)(value >> 16));
                tempBuffer.Add((byte)(value >> 24));
                byte[] byteArr = Encoding.GetEncoding(936).GetBytes(result[j].text);
                if (result[j].maxlength > byteArr.Length)
                {
                    int len = result[j].maxlength - byteArr.Length;
                    byte b = 0x0A;
                    for (int i = 0; i < byteArr.Length; i++)
                    {
                        tempBuffer.Add(byteArr[i]);
                    }
                    for (int i = 0; i < len; i++)
                    {
                        tempBuffer.Add(b);
                    }
                }
                else
                {
                    for (int i = 0; i < result[j].maxlength; i++)
                    {
                        tempBuffer.Add(byteArr[i]);
                    }
                }
                byte b1 = 0x00;
                tempBuffer.Add(b1);
            }
            buffer = tempBuffer.ToArray();
        }
        /// <summary>
        /// Works like Import3 but writes text at its full encoded length, so records can grow or
        /// shrink and later offsets move.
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
                byte[] byteArr = Encoding.GetEncoding(936).GetBytes(result[j].text);
                for (int i = 0; i < byteArr.Length; i++)
                {
                    tempBuffer.Add(byteArr[i]);
                }
                byte b1 = 0x00;
                tempBuffer.Add(b1);
            }
            buffer = tempBuffer.ToArray();
        }
    }
}
