/*
 * Exports and re-imports the strings of a text file that is indexed by a separate pointer file.
 * The pointer file has a 16-byte header (a fixed type value, the record count and two ignored
 * ints), followed by 12-byte records of message ID, byte position and byte length into the text
 * file. Export fills result from both buffers. Import needs that result with edited text fields,
 * and rebuilds both buffers in memory with the texts packed back to back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameRes.SystemC
{
    public class EntryInfo
    {
        public string text { get; set; }
        public int position { get; set; }
        public int maxlength { get; set; }
        public int messageID { get; set; }
    }
    internal class ArcTXD
    {
        public string FileName = "";
        public string PtrFileName = "";
        public string FullFilePath = "";

        /// <summary>
        /// Shared between Export and Import; its text fields are what callers edit between the two
        /// calls.
        /// </summary>
        public List<EntryInfo> result = new List<EntryInfo>();
        public byte[] buffer;
        public byte[] ptr_buffer;

        private int messageCount = 0;

        public ArcTXD(string filePath, string ptrFilePath)
        {
            buffer = File.ReadAllBytes(filePath);
            ptr_buffer = File.ReadAllBytes(ptrFilePath);
        }

        public List<EntryInfo> Export()
        {
            result.Clear();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(ptr_buffer)))
            {
                int type = reader.ReadInt32();
                if (type != 0x20525450)  // PTR ヘッダー
                {
                    throw new Exception("不支持的文件格式");
                }

                messageCount = reader.ReadInt32();
                if (messageCount == 0)
                {
                    return result;
                }

                reader.ReadInt32();
                reader.ReadInt32();

                // A pointer file shorter than its count claims ends the loop early instead of
                // failing.
                for (int i = 0; i < messageCount; i++)
                {
                    if (reader.BaseStream.Position >= reader.BaseStream.Length)
                    {
                        break;
                    }

                    int messageID = reader.ReadInt32();
                    int position = reader.ReadInt32();        // テキスト位置
                    int maxlength = reader.ReadInt32();       // テキストバッファサイズ
                    // Each slice must lie inside the text buffer before it is decoded.
                    if (position + maxlength > this.buffer.Length)
                    {
                        throw new Exception("不支持的文件格式"); // 异常文件
                    }

                    var entry = new EntryInfo();
                    entry.messageID = messageID;
                    entry.position = position;
                    entry.maxlength = maxlength;
                    result.Add(entry);
                }
            }

            // Entries are sorted by position, so Import writes the texts in file order rather than
            // in record order.
            result.Sort((EntryInfo x, EntryInfo y) => { return x.position.CompareTo(y.position); });
            for (int i = 0; i < result.Count; i++)
            {
                // テキスト情報
                result[i].text = Encoding.UTF8.GetString(buffer, result[i].position, result[i].maxlength);
            }
            return result;
        }

        public void Import()
        {
            if (result.Count == 0)
            {
                return;
            }

            // 16 header bytes plus 12 per record; 2 records take 40 bytes.
            var outHeaderBuffer = new byte[16 + (result.Count * 12)];

            var newTxtBufferLength = 0;
            foreach (var x in result)
            {
                newTxtBufferLength += System.Text.Encoding.UTF8.GetBytes(x.text).Length;
            }
            int newOffset = 0;
            // Positions are reassigned back to back from each text's UTF-8 byte length: texts of 5
            // and 3 bytes land at 0 and 5 with lengths 5 and 3, in an 8-byte text buffer.
            for (int i = 0; i < result.Count; i++)
            {
                //更新文本
                result[i].position = newOffset;
                result[i].maxlength = System.Text.Encoding.UTF8.GetBytes(result[i].text).Length;

                newOffset += result[i].maxlength;
            }

            var outTxtBuffer = new byte[newTxtBufferLength];
            try
            {
                // 写头文件
                using (BinaryWriter headerWriter = new BinaryWriter(new MemoryStream(outHeaderBuffer)))
                {
                    // The same value that Export checks at the start of the pointer file, written
                    // in decimal.
                    int type = 542266448;
                    var zero = 0;
                    headerWriter.Write(type);
                    headerWriter.Flush();
                    headerWriter.Write(result.Count);
                    headerWriter.Flush();
                    // The two ints that Export skips are written as zero.
                    headerWriter.Write(zero);
                    headerWriter.Flush();
                    headerWriter.Write(zero);
                    headerWriter.Flush();
                    foreach (var x in result)
                    {
                        headerWriter.Write(x.messageID);
                        headerWriter.Flush();
                        headerWriter.Write(x.position);
                        headerWriter.Flush();
                        headerWriter.Write(x.maxlength);
                        headerWriter.Flush();
                    }
                }

                // 写文本文件
                using (BinaryWriter textWriter = new BinaryWriter(new MemoryStream(outTxtBuffer)))
                {
                    foreach (var x in result)
                    {
                        textWriter.BaseStream.Position = x.position;
                        textWriter.Write(System.Text.Encoding.UTF8.GetBytes( x.text));
                        textWriter.Flush();
                    }
                }
            }
            catch
            {
                // On any write error both buffers keep their previous contents, though the
                // positions and lengths in result are already updated.
                return;
            }
                

            // Nothing is written to disk here; the new contents replace buffer and ptr_buffer.
            this.buffer = outTxtBuffer;
            this.ptr_buffer = outHeaderBuffer;
        }
    }
}
