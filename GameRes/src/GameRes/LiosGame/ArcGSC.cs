/*
 * Pulls zero-terminated strings out of a script file's string section and writes edited text back
 * into the same byte slots. The constructor loads the whole file into buffer. Export walks the
 * header's section lengths to find the string section, records that section's file offset in
 * stringSectionOffset and hands its bytes to parseString, which fills result with each text, its
 * absolute position and its byte length. Import then overwrites buffer in place at each recorded
 * position, so Export must run first, and edits to result must leave position and maxlength
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GameRes.LiosGame
{
    /*内含脚本解析器*/
    class ArcGSC
    {

        /// <summary>
        /// Whole file contents; Import rewrites it in place and never changes its length.
        /// </summary>
        public byte[] buffer;
        /// <summary>
        /// File offset of the string section's first byte, set by Export; the parsers add it to
        /// in-section offsets so each EntryInfo.position indexes buffer directly.
        /// </summary>
        public int stringSectionOffset;
        /// <summary>
        /// Shared by Export, both parsers and Import; the parsers append to it without clearing it,
        /// so only Export starts it afresh.
        /// </summary>
        public List<EntryInfo> result = new List<EntryInfo>();
        public string FileName = "";
        public string FullFilePath = "";
        public ArcGSC(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);

        }
        /// <summary>
        /// Same scan as parseString, except that after each terminating zero it also skips
        /// structLen bytes, provided that stays strictly before the end of the buffer; the skipped
        /// bytes belong to no text. For example, with structLen 4, the bytes "AB\0" plus four
        /// record bytes plus "C\0" give "AB" at section offset 0 and "C" at section offset 7.
        /// </summary>
        public List<EntryInfo> parseStringByStruct(byte[] stringBuffer, Encoding textCode, int structLen)
        {
            using (var stringReader = new BinaryReader(new MemoryStream(stringBuffer)))
            {
                long beginPosition = 0;
                long currentPosition = 0;
                int textLen = 0;
                while (stringReader.BaseStream.Position != stringReader.BaseStream.Length)
                {
                    if (stringReader.ReadByte() == 0)
                    {
                        if (stringReader.BaseStream.Position + structLen < stringReader.BaseStream.Length)
                            stringReader.BaseStream.Position += structLen;
                        currentPosition = stringReader.BaseStream.Position;
                        stringReader.BaseStream.Position = beginPosition;
                        int position = (int)(stringReader.BaseStream.Position + stringSectionOffset);
                        var textBytes = stringReader.ReadBytes(textLen);
                        var str = textCode.GetString(textBytes);
                        EntryInfo info = new EntryInfo();
                        info.position = position;
                        info.maxlength = textLen;
                        info.text = str;
                        if (textLen != 0)
                        {
                            result.Add(info);
                        }


                        textLen = 0;
                        stringReader.BaseStream.Position = currentPosition;
                        beginPosition = stringReader.BaseStream.Position;
                    }
                    else
                    {
                        textLen += 1;
                    }

                }
            }
            return result;
        }
        /// <summary>
        /// Splits the section at every zero byte. textLen counts the bytes since the last zero; on
        /// reaching a zero, the reader jumps back to the run's start, reads those bytes, then
        /// returns past the zero. A run of length zero (adjacent zeros) adds no entry, and bytes
        /// after the last zero are never recorded. Example with stringSectionOffset 100 and bytes
        /// "AB\0\0C\0": entries ("AB", 100, 2) and ("C", 104, 1).
        /// </summary>
        public List<EntryInfo> parseString(byte[] stringBuffer, Encoding textCode)
        {
            using (var stringReader = new BinaryReader(new MemoryStream(stringBuffer)))
            {
                long beginPosition = 0;
                long currentPosition = 0;
                int textLen = 0;
                while (stringReader.BaseStream.Position != stringReader.BaseStream.Length)
                {
                    if (stringReader.ReadByte() == 0)
                    {
                        currentPosition = stringReader.BaseStream.Position;
                        stringReader.BaseStream.Position = beginPosition;
                        int position = (int)(stringReader.BaseStream.Position + stringSectionOffset);
                        var textBytes = stringReader.ReadBytes(textLen);
                        var str = textCode.GetString(textBytes);
                        EntryInfo info = new EntryInfo();
                        info.position = position;
                        info.maxlength = textLen;
                        info.text = str;
                        if (textLen != 0)
                        {
                            result.Add(info);
                        }


                        textLen = 0;
                        stringReader.BaseStream.Position = currentPosition;
                        beginPosition = stringReader.BaseStream.Position;
                    }
                    else
                    {
                        textLen += 1;
                    }

                }
            }
            return result;
        }

        public List<EntryInfo> Export(Encoding textCode)
        {
            result.Clear();
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // The first two header words are read past and not used here.
                reader.ReadInt32();
                reader.ReadInt32();

                int unknownSectionLen = reader.ReadInt32();
                int siglusHeadSectionLen = reader.ReadInt32();

                int stringSectionLen = reader.ReadInt32();
                // A string section length of 1 is taken as a file with no text and yields an empty
                // list; a length of 0 is rejected.
                if (stringSectionLen == 1)
                {
                    return result;
                }
                if (stringSectionLen == 0)
                {
                    throw new Exception("不支持的文件格式");
                }
                int eleSectionLen = reader.ReadInt32();
                // This header value is doubled to get the byte length of its section.
                int labSectionLen = reader.ReadInt32() * 2;
                int vlistSectionLen = reader.ReadInt32();
                int labListSectionLen = reader.ReadInt32();

                // 不重要的区段位置
                reader.ReadBytes(unknownSectionLen);
                reader.ReadBytes(siglusHeadSectionLen);

                // The unknown and head sections precede the string section, so the position here
                // is the string section's absolute offset.
                stringSectionOffset = (int)reader.BaseStream.Position;
                // 重要的区段位置

                byte[] stringSection = reader.ReadBytes(stringSectionLen);
                reader.ReadBytes(eleSectionLen);
                reader.ReadBytes(labSectionLen);
                reader.ReadBytes(vlistSectionLen);
                reader.ReadBytes(labListSectionLen);

                parseString(stringSection, textCode);
            }
            return result;
        }

        /// <summary>
        /// Re-encodes every result text as code page 936, whatever encoding Export decoded with,
        /// and writes it over its original slot. Bytes beyond maxlength are dropped, and shorter
        /// text is padded with spaces (0x20), so the slot size and every later offset in the file
        /// stay the same. The zero after the slot is left as it was. For example, a 3-byte text in
        /// a 5-byte slot is written as those 3 bytes plus two spaces.
        /// </summary>
        public void Import()
        {
            // A MemoryStream over an existing array writes straight into that array and cannot
            // grow, so the changes land in buffer itself.
            using (var writer = new BinaryWriter(new MemoryStream(buffer)))
            {
                for (var i = 0; i < result.Count; i++)
                {
                    writer.BaseStream.Position = result[i].position;
                    int writeLength;
                    var bytes = Encoding.GetEncoding(936).GetBytes(result[i].text);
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
