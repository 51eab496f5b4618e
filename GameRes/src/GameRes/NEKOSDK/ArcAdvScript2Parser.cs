/*
 * Extracts dialogue strings from an ADVSCRIPT2 script and writes edited text back into their
 * slots. Export checks the header, then slides a 14-byte window one byte at a time looking for the
 * text-display marker. For each hit, it walks length-prefixed fields to the text and records the
 * text's position and byte length in result. Import writes result back into buffer in place, so it
 * relies on a prior Export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GameRes.NEKOSDK
{
    /*内含脚本解析器*/
    class ArcAdvScript2Parser
    {
        public byte[] buffer;
        public List<EntryInfo> result = new List<EntryInfo>();
        public string FileName = "";
        public string FullFilePath = "";
        public ArcAdvScript2Parser(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);

        }

        public List<EntryInfo> Export(Encoding textCode)
        {
            result.Clear();
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                /*判断文件格式*/
                if (reader.BaseStream.Length < 64)
                {
                    throw new Exception("不支持的文件格式 ");
                }
                var headerBytes = reader.ReadBytes(18);
                if (!Encoding.ASCII.GetString(headerBytes).Equals("NEKOSDK_ADVSCRIPT2"))
                {
                    throw new Exception("不支持的文件格式 ");
                }
                /*开始解析*/
                while (reader.BaseStream.Position < reader.BaseStream.Length - 14)
                {
                    var flagBytes = reader.ReadBytes(14);
                    if (Encoding.GetEncoding(932).GetString(flagBytes).Equals("[テキスト表示]"))
                    {
                        // Steps back over the marker and the 4-byte word before it, which is read
                        // as the length of the field that follows; two such length-prefixed fields
                        // are skipped before the text's own length word.
                        reader.BaseStream.Position -= 18;
                        var skipLen = reader.ReadInt32();
                        reader.BaseStream.Position += skipLen;
                        var skip2Len = reader.ReadInt32();
                        reader.BaseStream.Position += skip2Len;
                        var textLen = reader.ReadInt32();
                        var info = new EntryInfo();
                        // The stored length counts the trailing zero, so a length of 11 means 10
                        // text bytes and then \0; only the 10 bytes are editable.
                        info.maxlength = textLen - 1;
                        info.position = (int)reader.BaseStream.Position;
                        var textBytes = reader.ReadBytes(textLen - 1);
                        /*跳过\0*/
                        reader.ReadByte();
                        var text = textCode.GetString(textBytes);
                        info.text = text;
                        result.Add(info);

                    }
                    else if (reader.BaseStream.Position > 14)
                    {
                        // No match: back up 13 of the 14 bytes just read, so the next attempt
                        // starts one byte further on.
                        reader.BaseStream.Position -= 13;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Re-encodes each text as code page 936 and writes it at its recorded position, padding a
        /// shorter result with spaces up to maxlength so the file keeps its size and every later
        /// offset.
        /// </summary>
        public void Import()
        {
            using (var writer = new BinaryWriter(new MemoryStream(buffer)))
            {
                for (var i = 0; i < result.Count; i++)
                {
                    writer.BaseStream.Position = result[i].position;
                    int writeLength;
                    var text = result[i].text;
                    var bytes = Encoding.GetEncoding(936).GetBytes(text);
                    // A text too long for its slot is cut at a character boundary, then padded.
                    while (bytes.Length > result[i].maxlength)
                    {
                        // If no prefix of the text fits, this ends with an empty string and the
                        // slot is filled entirely with spaces.
                        text = text.Substring(0, text.Length - 1);
                        bytes = Encoding.GetEncoding(936).GetBytes(text);
                    }
                    var byteLen = bytes.Length;
                    /*如果长度够，则直接写入。否则写入截断文本，并使用空格补全文本至当前长度*/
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
                            lastBytes[j] = 0x20;
                        }
                        writer.Write(lastBytes, 0, lastBytes.Length);
                        writer.Flush();
                    }
                }
            }
        }
    }
}
