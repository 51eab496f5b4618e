/*
 * Extracts and reinserts the strings of a bytecode script held in memory. Export walks the opcode
 * stream and fills result with each qualifying PUSH STRING operand, its byte offset in the file
 * and the size of its slot. The caller may then edit the text of those entries. Import writes each
 * text back into the same slot, truncating or space-padding it to the original length, so no
 * offset in the file moves. Import relies on result, so Export must run first.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace GameRes.VAAndroid
{
    internal class ArcPSB
    {
        /// <summary>
        /// The whole file; Import overwrites string slots in this array directly.
        /// </summary>
        public byte[] buffer;
        public int stringSectionOffset;
        /// <summary>
        /// Filled by Export and read by Import; each entry's position and maxlength describe a byte
        /// range inside buffer.
        /// </summary>
        public List<EntryInfo> result = new List<EntryInfo>();

        //.psb 打包出来的文件名以及文件路径
        public string FileName = "";
        public string FullFilePath = "";

        public ArcPSB(string filePath)
        {
            this.buffer = File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Parsing only collects strings into result; nothing is interpreted or executed.
        /// </summary>
        private void VMParse(byte[] op, Encoding textCode)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(op)))
            {
                // The header starts with a big-endian 16-bit offset to the first opcode; for bytes
                // 01 20 this gives 0x0120.
                int startOffset = reader.ReadByte() << 8 | reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();

                // The seek makes the ten header bytes read above irrelevant to where parsing
                // begins.
                reader.BaseStream.Position = startOffset;

                // The loop ends only when the position lands exactly on the end of the buffer;
                // reading past the end throws EndOfStreamException.
                while (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    // Only PUSH and SPD consume operand bytes here; every other value, whether
                    // listed or not, advances the reader by just the opcode byte.
                    OP key = (OP)reader.ReadByte();
                    int framelen;
                    int paramLength;
                    switch (key)
                    {
                        case OP.TITLE:
                            break;
                        case OP.CHAPTER:
                            break;
                        case OP.PREFONT:
                            break;
                        case OP.PRELOAD:
                            break;
                        case OP.FARCALL:
                            break;
                        case OP.FARRETURN:
                            break;
                        case OP.WAITBGM:
                            break;
                        case OP.SYSJUMP:
                            break;
                        case OP.JUMP:
                            break;
                        case OP.FARJUMP:
                            break;
                        case OP.WAIT:
                            break;
                        case OP.MSG:
                            break;
                        case OP.MSGSTART:
                            break;
                        case OP.MSGWAITBUTTON:
                            break;
                        case OP.MSGCLEAR:
                            break;
                        case OP.MSGCOLOR:
                            break;
                        case OP.MSGCLOSE:
                            break;
                        case OP.MSGSIZE:
                            break;
                        case OP.MSGFRAMETYPE:
                            break;
                        case OP.MSGUNKONWUN:
                            break;
                        case OP.MSGSEL:
                            break;
                        case OP.CGLOAD:
                            break;
                        case OP.CGATTRIBUTE:
                            break;
                        case OP.CGFADE:
                            break;
                        case OP.CGDEL:
                            break;
                        case OP.CGSCROLL:
                            break;
                        case OP.BGMPLAY:
                            break;
                        case OP.BGMSTOP:
                            break;
                        case OP.BGMVOLUME:
                            break;
                        case OP.PCMPLAY:
                            break;
                        case OP.PCMSTOP:
                            break;
                        case OP.PCMVOLUME:
                            break;
                        case OP.WAITPCM:
                            break;
                        case OP.EF_SHAKE:
                            break;
                        case OP.VIBRATION:
                            break;
                        case OP.ACHIEVEMENT:
                            break;
                        case OP.MOVPLAY:
                            break;
                        case OP.ANIME_CLEAR:
                            break;
                        case OP.ANIME_ADD:
                            break;
                        case OP.ANIME_START:
                            break;
                        case OP.ANIME_STOP:
                            break;
                        case OP.EVENT_MEMREAD:
                            break;
                        case OP.EVENT_MEMWRITE:
                            break;
                        case OP.EVENT_EXEC:
                            break;
                        case OP.STRPOS:
                            break;
                        case OP.STRLEN:
                            break;
                        case OP.GETSYSTEMSTRING:
                            break;
                        case OP.POP:
                            break;
                        case OP.IF:
                            break;
                        case OP.LMK:
                            break;
                        case OP.Add:
                            break;
                        case OP.Sub:
                            break;
                        case OP.Mul:
                            break;
                        case OP.Div:
                            break;
                        case OP.Mod:
                            break;
                        case OP.And:
                            break;
                        case OP.Or:
                            break;
                        case OP.Not:
                            break;
                        case OP.EQ:
                            break;
                        case OP.NEQ:
                            break;
                        case OP.LEQ:
                            break;
                        case OP.REQ:
                            break;
                        case OP.LCM:
                            break;
                        case OP.RCM:
                            break;
                        case OP.LAND:
                            break;
                        case OP.LOR:
                            break;
                        case OP.DebugString:
                            break;
                        case OP.PUSH:
                            // framelen is big-endian and counts the type byte plus everything
                            // after it in the frame.
                            framelen = reader.ReadByte() << 8 | reader.ReadByte();
                            PUSH push_type = (PUSH)reader.ReadByte();
                            switch (push_type)
                            {
                                case PUSH.INT:
                                    {
                                        // An INT frame must be exactly the type byte plus a 4-byte
                                        // integer.
                                        if (framelen != 5)
                                        {
                                            throw new System.Exception("长度不匹配!");
                                        }
                                        else
                                        {
                                            reader.ReadInt32();
                                        }
                                        break;
                                    }
                                case PUSH.STRING:
                                    {
                                        // The string length is big-endian and counts bytes, not
                                        // characters.
                                        int strlen = ((reader.ReadByte() & 255) << 8) | (reader.ReadByte() & 255);
                                        EntryInfo info = new EntryInfo();
                                        info.maxlength = strlen;
                                        // Taken before the text is read, so position is the offset
                                        // of the first string byte in buffer; the MemoryStream
                                        // spans the whole file, so this is also a file offset.
                                        info.position = (int)reader.BaseStream.Position;
                                        // Zero-length strings are never added, so Import never
                                        // sees them.
                                        if (strlen != 0)
                                        {
                                            byte[] text_bytes = reader.ReadBytes(strlen);
                                            string text = textCode.GetString(text_bytes);
                                            info.text = text;
                                            // Strings equal to "none" or starting with "v/" or
                                            // "＊Ｂ" are left out of result and so are never
                                            // rewritten.
                                            if (!text.Equals("none") && !text.StartsWith("v/") && !text.StartsWith("＊Ｂ"))
                                            {
                                                result.Add(info);
                                            }
                                        }
                                        // Skips any frame bytes after the text: the 3 covers the
                                        // type byte and the 2 length bytes. For framelen 10 and
                                        // strlen 5, 8 bytes are used and 2 are skipped. A framelen
                                        // smaller than strlen + 3 gives a negative count, which
                                        // ReadBytes rejects.
                                        reader.ReadBytes(framelen - (strlen + 3));
                                        break;
                                    }
                                case PUSH.VARINT:
                                    {
                                        // These frame types are skipped whole: framelen minus the
                                        // type byte already read.
                                        reader.ReadBytes(framelen - 1);
                                        break;
                                    }
                                case PUSH.VARSTRING:
                                    {
                                        reader.ReadBytes(framelen - 1);
                                        break;
                                    }
                                case PUSH.GLOBALVAR:
                                    {
                                        reader.ReadBytes(framelen - 1);
                                        break;
                                    }
                                default:
                                    {
                                        throw new System.Exception("不支持的OPCODE!");
                                    }
                            }
                            break;
                        case OP.SPD:
                            // SPD carries a big-endian 16-bit length followed by that many bytes,
                            // which are skipped.
                            paramLength = (reader.ReadByte() << 8 | reader.ReadByte());
                            reader.ReadBytes(paramLength);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears result first, so calling Export again does not duplicate entries.
        /// </summary>
        public List<EntryInfo> Export(Encoding textCode)
        {
            result.Clear();
            VMParse(this.buffer, textCode);
            return result;
        }

        /// <summary>
        /// Changes only the in-memory buffer; nothing here writes it to disk.
        /// </summary>
        public void Import()
        {
            // A MemoryStream built on an existing array cannot grow, so every write lands directly
            // in buffer.
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream(this.buffer)))
            {
                for (int i = 0; i < result.Count; i++)
                {
                    writer.BaseStream.Position = result[i].position;
                    int writeLength = 0;
                    // Text is always re-encoded as GB2312, whatever encoding Export used to decode
                    // it.
                    byte[] encodedBytes = Encoding.GetEncoding("gb2312").GetBytes(result[i].text);
                    int translatedStringLength = encodedBytes.Length;
                    // Text longer than the slot is cut to maxlength bytes. For example, 8 encoded
                    // bytes in a 6-byte slot write only the first 6.
                    if (translatedStringLength >= result[i].maxlength)
                    {
                        writeLength = result[i].maxlength;

                    }
                    else
                    {
                        writeLength = translatedStringLength;
                    }
                    writer.Write(encodedBytes, 0, writeLength);
                    writer.Flush();
                    // Shorter text is padded with spaces (0x20) up to maxlength, so the slot keeps
                    // its size. For example, 4 bytes in a 6-byte slot get 2 spaces.
                    if (writeLength < result[i].maxlength)
                    {
                        byte[] emptyBytes = new byte[result[i].maxlength - writeLength];
                        for (int p = 0; p < emptyBytes.Length; p++)
                        {
                            emptyBytes[p] = 0x20;
                        }
                        writer.Write(emptyBytes, 0, emptyBytes.Length);
                        writer.Flush();
                    }
                }
            }

        }
    }
}
