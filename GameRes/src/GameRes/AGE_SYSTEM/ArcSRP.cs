/*
 * Extracts editable text from a script file of length-prefixed records and writes translations
 * back into the same bytes. The constructor loads the file into buffer. Export parses the records
 * into result, recording the absolute byte offset and byte length of each text's slot, plus the
 * offset and size of the speaker name where there is one. Import then overwrites those slots in
 * buffer with code page 936 text, truncating or padding so the file size and every record boundary
 * stay the same. Import relies on the result list filled by Export, which the caller may edit in
 * between.
 */
using GameRes.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameRes.AGE_SYSTEM
{
    /// <summary>
    /// One extracted text. position and maxlength give the offset and byte size of its slot in
    /// buffer. The Charactor fields are set only when hasCharactor is true and give the speaker
    /// name and its slot.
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
        /// <summary>
        /// Whole file; Import writes into this array in place.
        /// </summary>
        public byte[] buffer;
        /// <summary>
        /// Filled by Export and read by Import, so the caller edits text and Charactor_Name here
        /// between the two calls.
        /// </summary>
        public List<EntryInfo> result = new List<EntryInfo>();
        public int stringSectionOffset;
        public string FileName = "";
        public string FullFilePath = "";
        public ArcSRP(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
        }
        /// <summary>
        /// Returns the index of the first byte equal to flag, or -1 if there is none.
        /// </summary>
        public int findFlag(byte[] data, byte flag)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == flag)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Reads an int32 record count, then records made of a uint16 length, kind, form and
        /// length-4 payload bytes. The length counts the two uint16 fields kind and form. Only kind
        /// 0 records are kept.
        /// </summary>
        public List<EntryInfo> Export(Encoding textCode)
        {
            result.Clear();
            using (MemoryStream input = new MemoryStream(buffer))
            {
                using (BinaryReader reader = new BinaryReader(input))
                {
                    int count = reader.ReadInt32();
                    if (count > 262144)
                    {
                        throw new Exception("不支持的文件格式!");
                    }
                    for (int i = 0; i < count; i++)
                    {
                        ushort recordLength = reader.ReadUInt16();
                        // A length below 4 could not hold kind and form and is rejected.
                        if (recordLength < 4)
                        {
                            throw new Exception("不支持的文件格式!");
                        }
                        ushort kind = reader.ReadUInt16();
                        ushort form = reader.ReadUInt16();
                        // Records with no payload add nothing. The payload is read before kind is
                        // checked, so skipped records still advance the stream to the next record.
                        if (recordLength - 4 != 0)
                        {
                            EntryInfo entryInfo = new EntryInfo();
                            // Position of the payload's first byte within buffer.
                            entryInfo.position = (int)reader.BaseStream.Position;
                            byte[] payload = reader.ReadBytes(recordLength - 4);
                            entryInfo.maxlength = recordLength - 4;
                            if (kind == 0)
                            {
                                if (form == 0)
                                {
                                    string text = textCode.GetString(payload);
                                    entryInfo.text = text;
                                    result.Add(entryInfo);
                                    continue;
                                }
                                // Form 0 is handled above, so the unsigned compare lets through
                                // only forms 1 to 7. For form 8, 8 - 1 = 7 > 6, so it is skipped.
                                if ((uint)(form - 1) > 6u)
                                {
                                    continue;
                                }
                                // 44 is the comma byte that separates fields in these payloads.
                                int comma = findFlag(payload, 44);
                                // With no comma, or with a comma as the first byte, the whole
                                // payload is taken as text in the else branch.
                                if (comma != -1 && comma != 0)
                                {
                                    // A comma at index 4 after this fixed four-byte lead marks a
                                    // line whose lead is not kept as a speaker name, so no name
                                    // slot is recorded.
                                    if (comma == 4 && payload[0] == 129 && payload[1] == 144 && payload[2] == 131 && payload[3] == 191)
                                    {
                                        byte[] afterLead = new byte[payload.Length - (comma + 1)];
                                        Buffer.BlockCopy(payload, comma + 1, afterLead, 0, payload.Length - (comma + 1));
                                        int secondComma = findFlag(afterLead, 44);
                                        // When a second comma lies beyond index 5, the text stops
                                        // 4 bytes before it; a second comma at index 10 gives 6
                                        // text bytes. Otherwise everything after the first comma
                                        // is text.
                                        if (secondComma != -1 && secondComma > 5)
                                        {
                                            byte[] textBytes = new byte[secondComma - 4];
                                            Buffer.BlockCopy(afterLead, 0, textBytes, 0, textBytes.Length);
                                            // comma is 4 here, so this and the += 5 below both
                                            // move to the byte after the comma.
                                            entryInfo.position = entryInfo.position + comma + 1;
                                            entryInfo.maxlength = textBytes.Length;
                                            entryInfo.text = textCode.GetString(textBytes);
                                        }
                                        else
                                        {
                                            entryInfo.position += 5;
                                            entryInfo.maxlength = afterLead.Length;
                                            entryInfo.text = textCode.GetString(afterLead);
                                        }
                                    }
                                    else
                                    {
                                        // The bytes before the comma are the speaker name; its
                                        // slot starts at the payload start and is comma bytes
                                        // long.
                                        byte[] nameBytes = new byte[comma];
                                        Buffer.BlockCopy(payload, 0, nameBytes, 0, comma);
                                        string name = textCode.GetString(nameBytes);
                                        byte[] afterComma = new byte[payload.Length - (comma + 1)];
                                        Buffer.BlockCopy(payload, comma + 1, afterComma, 0, afterComma.Length);
                                        int secondComma = findFlag(afterComma, 44);
                                        if (secondComma != -1 && secondComma > 5)
                                        {
                                            byte[] textBytes = new byte[secondComma - 4];
                                            Buffer.BlockCopy(afterComma, 0, textBytes, 0, textBytes.Length);
                                            entryInfo.hasCharactor = true;
                                            entryInfo.Charactor_position = entryInfo.position;
                                            entryInfo.Charactor_Name = name;
                                            entryInfo.Charactor_Name_Size = nameBytes.Length;
                                            entryInfo.position = entryInfo.position + comma + 1;
                                            entryInfo.maxlength = textBytes.Length;
                                            entryInfo.text = textCode.GetString(textBytes);
                                        }
                                        else
                                        {
                                            entryInfo.hasCharactor = true;
                                            entryInfo.Charactor_position = entryInfo.position;
                                            entryInfo.Charactor_Name = name;
                                            entryInfo.Charactor_Name_Size = nameBytes.Length;
                                            entryInfo.position = entryInfo.position + comma + 1;
                                            entryInfo.maxlength = afterComma.Length;
                                            entryInfo.text = textCode.GetString(afterComma);
                                        }
                                    }
                                }
                                else
                                {
                                    string text = textCode.GetString(payload);
                                    entryInfo.text = text;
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
        /// Overwrites each slot in buffer with its text encoded as code page 936. A MemoryStream
        /// over an existing array cannot grow, so all writes stay within the original file size.
        /// </summary>
        public void Import()
        {
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream(buffer)))
            {
                for (int i = 0; i < result.Count; i++)
                {
                    writer.BaseStream.Position = result[i].position;
                    byte[] textBytes = Encoding.GetEncoding(936).GetBytes(result[i].text);
                    int textLength = textBytes.Length;
                    int len;
                    // Text that fills or exceeds the slot is cut to exactly maxlength bytes, so
                    // the bytes after the slot are not overwritten.
                    if (textLength >= result[i].maxlength)
                    {
                        len = result[i].maxlength;
                        writer.Write(textBytes, 0, len);
                        writer.Flush();
                        if (result[i].hasCharactor)
                        {
                            //替换人名                        
                            byte[] nameSlot = new byte[result[i].Charactor_Name_Size];
                            byte[] nameBytes = Encoding.GetEncoding(936).GetBytes(result[i].Charactor_Name);
                            if (nameBytes.Length > nameSlot.Length)
                            {
                                Buffer.BlockCopy(nameBytes, 0, nameSlot, 0, nameSlot.Length);
                            }
                            else
                            {
                                Buffer.BlockCopy(nameBytes, 0, nameSlot, 0, nameBytes.Length);
                            }
                            writer.BaseStream.Position = result[i].Charactor_position;
                            writer.Write(nameSlot);
                            writer.Flush();
                        }
                    }
                    else
                    {
                        len = textLength;
                        writer.Write(textBytes, 0, len);
                        writer.Flush();
                        // Shorter text is followed by spaces up to maxlength, so no old bytes
                        // remain in the slot; 4 text bytes in a 7-byte slot get 3 spaces.
                        byte[] padding = new byte[result[i].maxlength - len];
                        for (int j = 0; j < padding.Length; j++)
                        {
                            padding[j] = 0x20;
                        }
                        writer.Write(padding, 0, padding.Length);
                        writer.Flush();
                        if (result[i].hasCharactor)
                        {
                            //替换人名
                            byte[] nameSlot = new byte[result[i].Charactor_Name_Size];
                            byte[] nameBytes = Encoding.GetEncoding(936).GetBytes(result[i].Charactor_Name);
                            if (nameBytes.Length > nameSlot.Length)
                            {
                                Buffer.BlockCopy(nameBytes, 0, nameSlot, 0, nameSlot.Length);
                            }
                            else
                            {
                                Buffer.BlockCopy(nameBytes, 0, nameSlot, 0, nameBytes.Length);
                            }
                            writer.BaseStream.Position = result[i].Charactor_position;
                            writer.Write(nameSlot);
                            writer.Flush();
                        }
                    }
                }
            }
        }
    }
}
