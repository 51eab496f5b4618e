/*
 * Reads names stored in fixed 144-byte records and writes edited names back. Export steps through
 * buffer record by record; each record whose first byte is 0x64 or 0x69 yields an EntryInfo for
 * the 143 bytes that follow, with the text taken up to the first zero. Import writes those texts
 * back into buffer at the same positions, so Export must come first.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GameRes.Nejii
{
    /*内含文本解析、软截断脚本文件导入器*/
    class ArcBIN
    {

        public byte[] buffer;
        public int stringSectionOffset;
        public List<EntryInfo> result = new List<EntryInfo>();
        public string FileName = "";
        public string FullFilePath = "";
        public ArcBIN(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);

        }
        /// <summary>
        /// Counts bytes from the current position to the next zero or to the stream end without
        /// moving the reader; over a 143-byte field with no zero, it returns 143.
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

        public List<EntryInfo> Export(Encoding textCode)
        {
            result.Clear();
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                /*开始解析*/
                while (reader.BaseStream.Position + 144 <= reader.BaseStream.Length)
                {
                    byte flag = reader.ReadByte();
                    if (flag == 0x64 || flag == 0x69)
                    {
                        /*变量名*/
                        var pos = (int)reader.BaseStream.Position;

                        var valName = reader.ReadBytes(143);
                        var valNameLen = 0;
                        using (var br = new BinaryReader(new MemoryStream(valName)))
                        {
                            valNameLen = strlen(br);
                        }
                        var str = textCode.GetString(valName, 0, valNameLen);

                        var info = new EntryInfo();
                        info.position = pos;
                        info.text = str;
                        // Only the first 128 of the 143 field bytes are treated as writable text.
                        info.maxlength = 128;
                        result.Add(info);
                    }
                    else
                    {
                        reader.BaseStream.Position += 143;
                    }

                }
            }
            return result;
        }

        /// <summary>
        /// Re-encodes each text in code page 936, keeps at most 128 bytes and zero-fills the rest
        /// of the 128, so the string stays terminated whenever it is shorter than the slot; the
        /// last 15 bytes of the field are never touched.
        /// </summary>
        public void Import()
        {
            using (var writer = new BinaryWriter(new MemoryStream(buffer)))
            {
                for (var i = 0; i < result.Count; i++)
                {
                    writer.BaseStream.Position = result[i].position;
                    int writeLength;
                    var bytes = Encoding.GetEncoding(936).GetBytes(result[i].text);
                    var byteLen = bytes.Length;
                    /*如果长度够，则直接写入。否则写入截断文本，并使用\0补全文本至当前长度*/
                    if (byteLen >= result[i].maxlength)
                    {
                        writeLength = result[i].maxlength;
                        writer.Write(bytes, 0, writeLength);
                        writer.Flush();
                    }
                    else
                    {
                        writeLength = byteLen;
                        writer.Write(bytes, 0, writeLength);
                        writer.Flush();
                        var lastBytes = new byte[result[i].maxlength - writeLength];
                        for (var j = 0; j < lastBytes.Length; j++)
                        {
                            lastBytes[j] = 0x0;
                        }
                        writer.Write(lastBytes, 0, lastBytes.Length);
                        writer.Flush();
                    }
                }
            }
        }
    }
}
