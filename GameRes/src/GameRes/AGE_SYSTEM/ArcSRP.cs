using GameRes.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameRes.AGE_SYSTEM
{
    /// <summary>
    /// One extracted line. When hasCharactor is set, Charactor_position and Charactor_Name_Size
    /// describe the speaker-name slot in front of the text slot.
    /// </summary>
    public class EntryInfo
    {
        public string text { set; get; }
        public int position { set; get; }
        public int maxlength { set; get; }
        public bool hasCharactor { set; get; }
        public int Charactor_Name_Size { set; get; }
        public int Charactor_position { set; get; }
        public string Charactor_Name { set; get; }
    }
    internal class ArcSRP
    {
        public byte[] buffer;
        public List<EntryInfo> result = new List<EntryInfo>();
        public int stringSectionOffeset;
        public string FileName = "";
        public string FullFilePath = "";
        public ArcSRP(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
        }
        /// <summary>
        /// Returns the index of the first byte equal to flage, or -1 if there is none.
        /// </summary>
        public int findFlag(byte[] tempBuffer, byte flage)
        {
            for (int i = 0; i < tempBuffer.Length; i++)
            {
                if (tempBuffer[i] == flage)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Layout is an int32 record count, rejected above 262144, then records. Each record holds
        /// a uint16 length counting 4 bytes beyond the payload, two uint16 fields and the payload.
        /// Only records whose first field is 0 and whose payload is not empty are read, and the
        /// second field decides how.
        /// </summary>
        public List<EntryInfo> Export(Encoding textCode)
        {
            result.Clear();
            using (MemoryStream input = new MemoryStream(buffer))
            {
                using (BinaryReader reader = new BinaryReader(input))
                {
                    int num = reader.ReadInt32();
                    if (num > 262144)
                    {
                        throw new Exception("不支持的文件格式!");
                    }
                    for (int i = 0; i < num; i++)
                    {
                        ushort num3 = reader.ReadUInt16();
                        if (num3 < 4)
                        {
                            throw new Exception("不支持的文件格式!");
                        }
                        ushort num4 = reader.ReadUInt16();
                        ushort num5 = reader.ReadUInt16();
                        if (num3 - 4 != 0)
                        {
                            EntryInfo entryInfo = new EntryInfo();
                            // This is the payload offset in the file, where Import writes back.
                            entryInfo.position = (int)reader.BaseStream.Position;
                            byte[] array = reader.ReadBytes(num3 - 4);
                            entryInfo.maxlength = num3 - 4;
                            if (num4 == 0)
                            {
                                // When the second field is 0, the whole payload is text.
                                if (num5 == 0)
                                {
                                    string text = textCode.GetString(array);
                                    entryInfo.text = text;
                                    result.Add(entryInfo);
                                    continue;
                                }
                                // Only the values 1 to 7 go on, since 0 is handled above.
                                if ((uint)(num5 - 1) > 6u)
                                {
                                    continue;
                                }
                                // 44 is a comma, which separates the speaker name from the text.
                                int num6 = findFlag(array, 44);
                                if (num6 != -1 && num6 != 0)
                                {
                                    // A fixed four-byte lead before the comma is not a name, so
                                    // only the text after the comma is taken.
                                    if (num6 == 4 && array[0] == 129 && array[1] == 144 && array[2] == 131 && array[3] == 191)
                                    {
                                        byte[] array4 = new byte[array.Length - (num6 + 1)];
                                        Buffer.BlockCopy(array, num6 + 1, array4, 0, array.Length - (num6 + 1));
                                        int num7 = findFlag(array4, 44);
                                        if (num7 != -1 && num7 > 5)
                                        {
                                            byte[] array5 = new byte[num7 - 4];
                                            Buffer.BlockCopy(array4, 0, array5, 0, array5.Length);
                                            entryInfo.position = entryInfo.position + num6 + 1;
                                            entryInfo.maxlength = array5.Length;
                                            entryInfo.text = textCode.GetString(array5);
                                        }
                                        else
                                        {
                                            entryInfo.position += 5;
                                            entryInfo.maxlength = array4.Length;
                                            entryInfo.text = textCode.GetString(array4);
                                        }
                                    }
                                    else
                                    {
                                        // Bytes before the first comma become the speaker name,
                                        // and the text slot starts right after the comma.
                                        byte[] array2 = new byte[num6];
                                        Buffer.BlockCopy(array, 0, array2, 0, num6);
                                        string text2 = textCode.GetString(array2);
                                        byte[] array3 = new byte[array.Length - (num6 + 1)];
                                        Buffer.BlockCopy(array, num6 + 1, array3, 0, array3.Length);
                                        int num8 = findFlag(array3, 44);
                                        // A second comma past index 5 ends the text 4 bytes before
                                        // it, leaving those bytes and the rest unchanged. E.g. a
                                        // comma at index 10 gives 6 bytes of text.
                                        if (num8 != -1 && num8 > 5)
                                        {
                                            byte[] array6 = new byte[num8 - 4];
                                            Buffer.BlockCopy(array3, 0, array6, 0, array6.Length);
                                            entryInfo.hasCharactor = true;
                                            entryInfo.Charactor_position = entryInfo.position;
                                            entryInfo.Charactor_Name = text2;
                                            entryInfo.Charactor_Name_Size = array2.Length;
                                            entryInfo.position = entryInfo.position + num6 + 1;
                                            entryInfo.maxlength = array6.Length;
                                            entryInfo.text = textCode.GetString(array6);
                                        }
                                        else
                                        {
                                            entryInfo.hasCharactor = true;
                                            entryInfo.Charactor_position = entryInfo.position;
                                            entryInfo.Charactor_Name = text2;
                                            entryInfo.Charactor_Name_Size = array2.Length;
                                            entryInfo.position = entryInfo.position + num6 + 1;
                                            entryInfo.maxlength = array3.Length;
                                            entryInfo.text = textCode.GetString(array3);
                                        }
                                    }
                                }
                                else
                                {
                                    // With no comma, or a comma at index 0, the whole payload is
                                    // text.
                                    string text3 = textCode.GetString(array);
                                    entryInfo.text = text3;
                                }
                                result.Add(entryInfo);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Patches buffer in place with fixed-length slots encoded as code page 936. Longer text is
        /// cut at maxlength and shorter text padded with spaces, so every later record keeps its
        /// offset.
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
                        if (result[i].hasCharactor)
                        {
                            //替换人名                        
                            byte[] Charactor_NameArr = new byte[result[i].Charactor_Name_Size];
                            // The name slot keeps its original size, with a longer name cut and a
                            // shorter one zero-filled, so the comma after it does not move.
                            byte[] temp = Encoding.GetEncoding(936).GetBytes(result[i].Charactor_Name);
                            if (temp.Length > Charactor_NameArr.Length)
                            {
                                Buffer.BlockCopy(temp, 0, Charactor_NameArr, 0, Charactor_NameArr.Length);
                            }
                            else
                            {
                                Buffer.BlockCopy(temp, 0, Charactor_NameArr, 0, temp.Length);
                            }
                            write.BaseStream.Position = result[i].Charactor_position;
                            write.Write(Charactor_NameArr);
                            write.Flush();
                        }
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
                        if (result[i].hasCharactor)
                        {
                            //替换人名
                            byte[] Charactor_NameArr = new byte[result[i].Charactor_Name_Size];
                            byte[] temp = Encoding.GetEncoding(936).GetBytes(result[i].Charactor_Name);
                            if (temp.Length > Charactor_NameArr.Length)
                            {
                                Buffer.BlockCopy(temp, 0, Charactor_NameArr, 0, Charactor_NameArr.Length);
                            }
                            else
                            {
                                Buffer.BlockCopy(temp, 0, Charactor_NameArr, 0, temp.Length);
                            }
                            write.BaseStream.Position = result[i].Charactor_position;
                            write.Write(Charactor_NameArr);
                            write.Flush();
                        }
                    }
                }
            }
        }
    }
}
