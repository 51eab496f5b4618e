/*
 * Loads a Silky script file into memory, pulls out its translatable strings and writes edited
 * strings back, either in place or by rebuilding the file with re-pointed offsets. Export (or
 * ExportOLD) walks the instruction stream that follows a header of tables. It sorts
 * null-terminated strings into three lists by opcode, records the operands of jump-like opcodes
 * with their absolute targets, and sets data_pos. Callers change the text of entries in the
 * returned list, and an import method then writes the lists back into buffer, so an export must
 * run on the same instance first. Import lets STR_CRYPT strings change length, while ImportOLD and
 * ImportDecrypt keep every string inside its original byte span.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GameRes.Utility;

namespace GameRes.Silky

{
    internal class ArcMes
    {
        /// <summary>
        /// Whole file contents. The in-place imports overwrite bytes in this array, while Import
        /// replaces it with a new array of a different length, so callers must read this field
        /// again after importing.
        /// </summary>
        public byte[] buffer;
        /// <summary>
        /// Filled by Export with strings under opcode byte 0x0B that are non-empty and not made
        /// only of ASCII letters or digits.
        /// </summary>
        public List<EntryInfo> str_uncrypt_group = new List<EntryInfo>();
        /// <summary>
        /// STR_RAW strings kept by the same filters. Every import rewrites them in place, cut or
        /// padded to their original byte length.
        /// </summary>
        public List<EntryInfo> str_raw_group     = new List<EntryInfo>();
        /// <summary>
        /// Operand locations and absolute targets of jump-like opcodes. Import uses them to
        /// re-point operands after strings change length.
        /// </summary>
        public List<EntryInfo> offset_group      = new List<EntryInfo>();
        /// <summary>
        /// STR_CRYPT strings returned by Export. position is the first string byte and maxlength is
        /// its stored byte count without the terminator, which the imports use as the span to
        /// replace.
        /// </summary>
        public List<EntryInfo> result            = new List<EntryInfo>();
        public string          FileName          = "";
        public string          FullFilePath      = "";

        /// <summary>
        /// Reads the whole file at once; nothing is parsed until an export method runs.
        /// </summary>
        public ArcMes (string filePath)
        {
            buffer = File.ReadAllBytes (filePath);
        }



        /// <summary>
        /// Offset of the first instruction byte, set by the last export call. Import subtracts it
        /// to turn absolute targets back into operand values.
        /// </summary>
        private int data_pos;
        /// <summary>
        /// Set when Export meets a Select opcode. The export calls never clear it, so once true it
        /// stays true for this instance.
        /// </summary>
        public bool isExistSelect=false;

        /// <summary>
        /// Turns an encrypted string's bytes into bytes for textCode. The output is at least as
        /// long as the input, since single bytes below 0x81 grow to two while pairs pass through
        /// unchanged; empty input gives an empty array.
        /// </summary>
        public byte[] DecryptString (byte[] buffer)
        {
            List<byte> bytes = new List<byte> ();
            for (int i = 0; i < buffer.Length; i++)
            {
                int code = buffer[i];
                if (code < 0x81)
                {
                    // Each byte below 0x81 expands to the high and low bytes of the low 16 bits of
                    // code - 0x7DDA. For 0x41 that is -0x7D99, whose low 16 bits are 0x8267,
                    // giving 0x82 then 0x67.
                    int gbk = code - 0x7DDA;
                    byte first = (byte) ((gbk &0xFF00) >> 8);
                    byte second = (byte) (gbk & 0xFF);
                    bytes.Add (first);
                    bytes.Add (second);
                }
                else
                {
                    // A byte of 0x81 or above opens a two-byte pair. i++ steps onto the second
                    // byte, which is copied with the first and never examined on its own; a lead
                    // byte at the very end is copied alone.
                    byte first = buffer[i++];
                    if (i<buffer.Length)
                    {
                        byte second = buffer[i];
                        bytes.Add (first);
                        bytes.Add (second);
                    }
                    else
                    {
                        bytes.Add (first);
                    }
                 
                }
            }
            return bytes.ToArray ();
        }

        /// <summary>
        /// True only for a non-empty string made entirely of ASCII letters and digits; the export
        /// scans use it to leave such strings out. A new Regex is built on each call.
        /// </summary>
        public static bool IsNumAndEnCh(string input)
        {
            Regex r = new Regex("^[A-Za-z0-9]+$");
            return r.IsMatch(input);
        }

        /// <summary>
        /// Scans buffer and returns the STR_CRYPT strings. As side effects it refills the raw,
        /// uncrypt and offset lists and sets data_pos for Import. Calling it again clears and
        /// rebuilds all four lists.
        /// </summary>
        public List<EntryInfo> Export (Encoding textCode)
        {
            result.Clear ();
            str_uncrypt_group.Clear ();
            str_raw_group.Clear ();
            offset_group.Clear ();
            List<int> positions = new List<int> ();
            using (BinaryReader reader = new BinaryReader (new MemoryStream (buffer)))
            {
                // The header is two little-endian counts followed by count 32-bit entries and then
                // extraCount more. BinaryReader throws EndOfStreamException if the file is shorter
                // than the counts say.
                int count = reader.ReadInt32();
                int extraCount = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int position = reader.ReadInt32();
                    positions.Add (position);      
                }
               
                if (extraCount!=0)
                {
                    for (int i = 0; i < extraCount; i++)
                    {
                        reader.ReadInt32();
                    }
                }
              

                // The instruction area starts right after both counts and both tables: with count
                // 3 and extraCount 1 it is 8 + 4 × 4 = 24. Offset operands are relative to this
                // point.
                data_pos = (int)reader.BaseStream.Position;
                while (reader.BaseStream.Position< reader.BaseStream.Length)
                {
                  // Each pass consumes one opcode byte plus whatever operand bytes its case reads.
                  // The default case reads nothing more, so an unlisted opcode is taken as one
                  // byte long and any operands it has are scanned as opcodes.
                  byte code  =  reader.ReadByte();
                    SilkyOpCode opcode = (SilkyOpCode) code;
                    switch (opcode)
                    {
                        case SilkyOpCode.JUMP:
                            {
                                EntryInfo info = new EntryInfo ();
                                info.position = (int)reader.BaseStream.Position;
                                // position is taken before the read, so it points at the four
                                // operand bytes that Import later overwrites. value is the
                                // absolute target; for example, relative 0x10 with data_pos 24
                                // gives 40.
                                uint value = Binary.BigEndian (reader.ReadUInt32()) + (uint)data_pos;
                                info.value = value;
                                info.type = SilkyOpCode.JUMP;
                                offset_group.Add (info);
                                break;
                            }
                        case SilkyOpCode.MSG_OFSETTER:
                            {
                                EntryInfo info = new EntryInfo ();
                                info.position = (int)reader.BaseStream.Position;
                                uint value = Binary.BigEndian (reader.ReadUInt32()) + (uint)data_pos;
                                info.value = value;
                                info.type = SilkyOpCode.MSG_OFSETTER;
                                offset_group.Add (info);
                                break;
                            }
                        case SilkyOpCode.MESSAGE:
                            reader.ReadInt32();
                         
                            break;
                        case SilkyOpCode.u3:
                            reader.ReadUInt32();
                            break;
                        case SilkyOpCode.Select:
                            isExistSelect = true;
                            reader.ReadUInt32();
                            break;
                        case SilkyOpCode.u2:
                            {
                                EntryInfo info = new EntryInfo ();
                                info.position = (int)reader.BaseStream.Position;
                                uint value =  Binary.BigEndian (reader.ReadUInt32()) + (uint)data_pos;
                                info.value = value;
                                // Labelled Select; Import repairs it as a 4-byte operand like
                                // every other type but Skip.
                                info.type = SilkyOpCode.Select;
                                offset_group.Add (info);
                                break;
                            }
                        case SilkyOpCode.Skip:
                            {
                                EntryInfo info = new EntryInfo ();
                                info.position = (int)reader.BaseStream.Position;
                                // Only the first of Skip's two 16-bit fields becomes an offset
                                // entry, made absolute the same way as the four-byte operands.
                                uint value = (uint)(Binary.BigEndian (reader.ReadUInt16()) + data_pos);
                                info.value = value;
                                info.type = SilkyOpCode.Skip;
                                offset_group.Add (info);
                                // The second 16-bit operand is kept as it is.
                                reader.ReadUInt16();
                                break;
                            }
                        // These opcodes carry a one-byte operand, which is skipped.
                        case SilkyOpCode.TO_NEW_STRING:
                        case SilkyOpCode.u1:
                            reader.ReadByte();
                            break;
                        case SilkyOpCode.STR_CRYPT:
                            {
                                // Scratch array of 0x1024 bytes. The string before its 0
                                // terminator must fit in it, and a terminator must come before the
                                // end of buffer, or the read throws.
                                byte[] bytes = new byte[0x1024];
                                // pos is the first string byte. The terminator is consumed but not
                                // counted, so the next opcode read starts after it.
                                int pos = (int)reader.BaseStream.Position;
                                byte value = reader.ReadByte();
                                int length = 0;
                                int index = 0;
                                while (value!=0)
                                {
                                    bytes[index] = value;
                                    value = reader.ReadByte();
                                    length++;
                                    index++;
                                }
                                byte[] destinationArray = new byte[length];
                                Buffer.BlockCopy (bytes, 0, destinationArray, 0, length);
                                // Decryption runs on a copy, and maxlength below keeps the stored,
                                // encrypted byte count, which is the span the imports replace.
                                byte[] decrypted = DecryptString(destinationArray);
                                string gbString = textCode.GetString (decrypted);
                                
                                // Empty strings and a lone "・" are not offered for translation, so
                                // every import leaves their bytes as they are.
                                if (length != 0 && !gbString.Equals ("・"))
                                {
                                    EntryInfo info = new EntryInfo ();
                                    info.position = pos;
                                    info.maxlength = length;
                                    info.text = gbString;
                                    info.type = SilkyOpCode.STR_CRYPT;
                                    result.Add (info);
                                }
                                break;
                            }
                        case SilkyOpCode.STR_UNCRYPT:
                        case SilkyOpCode.STR_RAW:
                            {
                                byte[] bytes = new byte[0x1024];
                                int pos = (int)reader.BaseStream.Position;
                                byte value = reader.ReadByte();
                                int length = 0;
                                int index = 0;
                                while (value != 0)
                                {
                                    bytes[index] = value;
                                    value = reader.ReadByte();
                                    length++;
                                    index++;
                                }
                                // Decoded straight from the stored bytes, so for STR_RAW maxlength
                                // is exactly the span the imports rewrite in place.
                                string gbString = textCode.GetString (bytes, 0, length);
                                // Opcode byte 0x0B goes to str_uncrypt_group and the other opcode
                                // of this case goes to str_raw_group. Both apply the same empty
                                // and alphanumeric filter.
                                if (code==0x0B)
                                {
                                    if (!gbString.Equals ("") && !IsNumAndEnCh (gbString))
                                    {
                                        EntryInfo info = new EntryInfo ();
                                        info.maxlength = length;
                                        info.position = pos;
                                        info.text = gbString;
                                        info.type = SilkyOpCode.STR_UNCRYPT;
                                        str_uncrypt_group.Add (info);
                                    }
                                }
                                else
                                {
                                    if (!gbString.Equals ("") && !IsNumAndEnCh (gbString))
                                    {
                                        EntryInfo info = new EntryInfo ();
                                        info.maxlength = length;
                                        info.position = pos;
                                        info.text = gbString;
                                        info.type = SilkyOpCode.STR_RAW;
                                        str_raw_group.Add (info);
                                    }
                                }
                               
                                break;
                            }
                        default:
                            break;
                    }

                }
            }

            return result;
        }
        /// <summary>
        /// Scans like Export and fills the same lists, with these differences: the second header
        /// count is read but its table is not skipped; Select records an offset entry; u2 falls to
        /// the default case; Skip makes no entry; STR_CRYPT text is decoded without DecryptString
        /// and "丒" is filtered too. isExistSelect is not touched.
        /// </summary>
        public List<EntryInfo> ExportOLD (Encoding textCode)
        {
            result.Clear ();
            str_uncrypt_group.Clear ();
            str_raw_group.Clear ();
            offset_group.Clear ();
            List<int> positions = new List<int> ();
            using (BinaryReader reader = new BinaryReader (new MemoryStream (buffer)))
            {
                int count = reader.ReadInt32();
                // data_pos here is 8 + 4 × count, so it agrees with Export only when this second
                // count is zero.
                reader.ReadInt32();
               
                for (int i = 0; i < count; i++)
                {
                    int position = reader.ReadInt32();
                    positions.Add (position);      
                }
               
              

                data_pos = (int)reader.BaseStream.Position;
                while (reader.BaseStream.Position< reader.BaseStream.Length)
                {
                  byte code  =  reader.ReadByte();
                    SilkyOpCode opcode = (SilkyOpCode) code;
                    switch (opcode)
                    {
                        
                        case SilkyOpCode.JUMP:
                            {
                                EntryInfo info = new EntryInfo ();
                                info.position = (int)reader.BaseStream.Position;
                                uint value = Binary.BigEndian (reader.ReadUInt32()) + (uint)data_pos;
                                info.value = value;
                                info.type = SilkyOpCode.JUMP;
                                offset_group.Add (info);
                                break;
                            }
                        case SilkyOpCode.MSG_OFSETTER:
                            {
                                EntryInfo info = new EntryInfo ();
                                info.position = (int)reader.BaseStream.Position;
                                uint value = Binary.BigEndian (reader.ReadUInt32()) + (uint)data_pos;
                                info.value = value;
                                info.type = SilkyOpCode.MSG_OFSETTER;
                                offset_group.Add (info);
                                break;
                            }
        
                        case SilkyOpCode.u3:
                            reader.ReadUInt32();
                            break;
                        case SilkyOpCode.MESSAGE:
                            // The result is discarded; the call only moves past the four operand
                            // bytes.
                            Binary.BigEndian (reader.ReadUInt32());

                            break;
                        case SilkyOpCode.Select:
                            {
                                EntryInfo info = new EntryInfo ();
                                info.position = (int)reader.BaseStream.Position;
                                uint value = Binary.BigEndian (reader.ReadUInt32()) + (uint)data_pos;
                                info.value = value;
                                info.type = SilkyOpCode.Select;
                                offset_group.Add (info);

                                break;
                            }
                        case SilkyOpCode.TO_NEW_STRING:
                        case SilkyOpCode.u1:
                            reader.ReadByte();
                            break;
                        case SilkyOpCode.STR_CRYPT:
                            {
                                byte[] bytes = new byte[0x1024];
                                int pos = (int)reader.BaseStream.Position;
                                byte value = reader.ReadByte();
                                int length = 0;
                                int index = 0;
                                while (value!=0)
                                {
                                    bytes[index] = value;
                                    value = reader.ReadByte();
                                    length++;
                                    index++;
                                }
                                // The stored bytes go straight to textCode, while Export passes
                                // them through DecryptString first.
                                string gbString = textCode.GetString (bytes, 0, length);
                                if (length != 0 && !gbString.Equals ("・") && !gbString.Equals("丒"))
                                {
                                    EntryInfo info = new EntryInfo ();
                                    info.position = pos;
                                    info.maxlength = length;
                                    info.text = gbString;
                                    info.type = SilkyOpCode.STR_CRYPT;
                                    result.Add (info);
                                }
                                break;
                            }
                        case SilkyOpCode.Skip:
                            {
                                reader.ReadUInt16();
                                reader.ReadUInt16();
                                break;
                            }
                  
                        case SilkyOpCode.STR_UNCRYPT:
                        case SilkyOpCode.STR_RAW:
                            {
                                byte[] bytes = new byte[0x1024];
                                int pos = (int)reader.BaseStream.Position;
                                byte value = reader.ReadByte();
                                int length = 0;
                                int index = 0;
                                while (value != 0)
                                {
                                    bytes[index] = value;
                                    value = reader.ReadByte();
                                    length++;
                                    index++;
                                }
                                string gbString = textCode.GetString (bytes, 0, length);
                                if (code == 0x0B)
                                {
                                    if (!gbString.Equals ("") && !IsNumAndEnCh (gbString))
                                    {
                                        EntryInfo info = new EntryInfo ();
                                        info.maxlength = length;
                                        info.position = pos;
                                        info.text = gbString;
                                        info.type = SilkyOpCode.STR_UNCRYPT;
                                        str_uncrypt_group.Add (info);
                                    }
                                }
                                else
                                {
                                    if (!gbString.Equals ("") && !IsNumAndEnCh (gbString))
                                    {
                                        EntryInfo info = new EntryInfo ();
                                        info.maxlength = length;
                                        info.position = pos;
                                        info.text = gbString;
                                        info.type = SilkyOpCode.STR_RAW;
                                        str_raw_group.Add (info);
                                    }
                                }
                               
                                break;
                            }
                        default:
                            break;
                    }
       
                }
            }

            return result;
        }

        /// <summary>
        /// Converts half-width text to full-width. A space becomes the ideographic space U+3000,
        /// and every other char below 127 is shifted by 65248 (0xFEE0), so 'A' (U+0041) becomes
        /// U+FF21. Control characters are shifted too, and chars of 127 and above are left as they
        /// are.
        /// </summary>
        public static string ToSBC(string input)
        {
            char[] array = input.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] == ' ')
                {
                    array[i] = '　';
                }
                else if (array[i] < 127)
                {
                    array[i] += (char)65248;
                }
            }
            return new string(array);
        }


        /// <summary>
        /// Writes edited strings back and rebuilds the file: raw strings go in place, then
        /// STR_CRYPT strings are written at any length and offsets are re-pointed. A prior Export
        /// on this instance must supply the lists and data_pos. Afterwards the lists still describe
        /// the old layout, so another Export is needed before a second Import.
        /// </summary>
        public void Import ()
        {
            // The MemoryStream wraps buffer itself and cannot grow, so writes land directly in
            // buffer. The fixed-length rewrite below keeps every write inside the array.
            using (BinaryWriter writer = new BinaryWriter (new MemoryStream (buffer)))
            {
                for (int i = 0; i < str_raw_group.Count; i++)
                {

                    writer.BaseStream.Position = str_raw_group[i].position;
                    int size;
                    // Text is always encoded with code page 936, whatever encoding Export used to
                    // decode it.
                    byte[] textBytes = Encoding.GetEncoding (936).GetBytes (str_raw_group[i].text);
                    int textLength = textBytes.Length;
                    
                    // The fixed-size rewrite keeps the layout. With maxlength 6, a 9-byte encoding
                    // is cut to its first 6 bytes, and a 4-byte one is followed by two 0x20 bytes.
                    // The 0 terminator after the span is never touched.
                    if (textLength >= str_raw_group[i].maxlength)
                    {

                        size = str_raw_group[i].maxlength;
                        
                        writer.Write (textBytes, 0, size);
                        writer.Flush ();
                    }
                    else
                    {
                        size = textLength;                
                        writer.Write (textBytes, 0, size);
                        writer.Flush ();
                          
                        byte[] pad = new byte[str_raw_group[i].maxlength - size];
                        for (int j = 0; j < pad.Length; j++)
                        {
                            pad[j] = 0x20;
                        }
                        writer.Write (pad, 0, pad.Length);
                        writer.Flush ();
                    }

                }
            }
            // The output array is twice the input size and its MemoryStream cannot grow, so the
            // rebuilt file must fit in buffer.Length × 2 bytes or the write throws.
            byte[] bytes = new byte[buffer.Length * 2];
            // Maps each STR_CRYPT start position to its index in result, so the copy loop can tell
            // when it reaches a string to replace.
            Dictionary <int, int> dictionary = new Dictionary<int, int> ();
            for (int i = 0; i < result.Count; i++)
            {
                dictionary.Add (result[i].position, i);
            }
            int bufferLength = 0;
            using (BinaryWriter writer = new BinaryWriter (new MemoryStream (bytes)))
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Runs before anything is written for byte i. That way both an operand
                    // location and any target landing on i map to the output position where i's
                    // content begins, and a target at a replaced string's start points at the new
                    // text. Every entry is checked for every input byte.
                    for (int x = 0; x < offset_group.Count; x++)
                    {
                        if (i==offset_group[x].position)
                        {
                            offset_group[x].newPosition = (int) writer.BaseStream.Position;
                        }

                        if (i== offset_group[x].value)
                        {
                            offset_group[x].newValut = (uint)writer.BaseStream.Position;
                        }
                        
                    }
                    if (dictionary.ContainsKey (i))
                    {
                        int index = 0;
                        dictionary.TryGetValue (i, out index);
                        // Jumps over the original string bytes. With position 100 and maxlength 6,
                        // i becomes 106 here, the i-- below makes it 105, and the loop's i++ lands
                        // on 106, the terminator, which is then copied unchanged.
                        i = i + result[index].maxlength ;

                        string sbcString = ToSBC (result[index].text);
                        // The new text is written in full, with no length cap and without
                        // reversing DecryptString.
                        byte[] gbBytes = Encoding.GetEncoding (936).GetBytes (sbcString);
                        writer.Write (gbBytes);
                        writer.Flush ();

   
                        i--;
                    }
                    else
                    {
                        byte value = buffer[i];    
                        writer.Write (value);
                        writer.Flush ();                       
                    }
                }
                // Length of the rebuilt data, used below to trim the oversized array.
                bufferLength = (int)writer.BaseStream.Position;

                // Operands are patched in a second pass because a forward target's new position is
                // only known once the copy has reached it.
                for (int i = 0; i < offset_group.Count; i++)
                {
                    writer.BaseStream.Position = offset_group[i].newPosition;
                    // Turns the new absolute target back into a data_pos-relative value; a target
                    // moved to output offset 60 with data_pos 24 is stored as 36.
                    uint bigEndianValue = Binary.ToBigEndian (offset_group[i].newValut-(uint)data_pos);
                    // A Skip operand is 16 bits wide.
                    if (offset_group[i].type == SilkyOpCode.Skip)
                        writer.Write (Binary.BigEndian ((ushort)(offset_group[i].newValut-(uint)data_pos)));
                    else
                        writer.Write (bigEndianValue);
                    writer.Flush ();
                }
            }
            
            // buffer is replaced by an exactly sized copy of the rebuilt data.
            byte[] newBuffer = new byte[bufferLength];
            Buffer.BlockCopy (bytes, 0, newBuffer, 0, bufferLength);

            buffer = newBuffer;

        }


        /// <summary>
        /// Writes every edited string back strictly in place, so the file length and all offsets
        /// stay the same. Raw strings go first, then STR_CRYPT entries; each is encoded with code
        /// page 936, cut to maxlength or padded with 0x20, and no ToSBC conversion is applied.
        /// </summary>
        public void ImportOLD ()
        {
            using (BinaryWriter writer = new BinaryWriter (new MemoryStream (buffer)))
            {
                for (int i = 0; i < str_raw_group.Count; i++)
                {

                    writer.BaseStream.Position = str_raw_group[i].position;
                    int size;
                    byte[] textBytes = Encoding.GetEncoding (936).GetBytes (str_raw_group[i].text);
                    int textLength = textBytes.Length;

                    if (textLength >= str_raw_group[i].maxlength)
                    {

                        size = str_raw_group[i].maxlength;

                        writer.Write (textBytes, 0, size);
                        writer.Flush ();
                    }
                    else
                    {
                        size = textLength;
                        writer.Write (textBytes, 0, size);
                        writer.Flush ();

                        byte[] pad = new byte[str_raw_group[i].maxlength - size];
                        for (int j = 0; j < pad.Length; j++)
                        {
                            pad[j] = 0x20;
                        }
                        writer.Write (pad, 0, pad.Length);
                        writer.Flush ();
                    }

                }
            }
            // A second writer over the same buffer. Each entry stays within its own span, and
            // spans found by one scan are disjoint, so the two passes never overlap.
            using (BinaryWriter writer = new BinaryWriter (new MemoryStream (buffer)))
            {
                for (int i = 0; i < result.Count; i++)
                {

                    writer.BaseStream.Position = result[i].position;
                    int size;
                    byte[] textBytes = Encoding.GetEncoding (936).GetBytes (result[i].text);
                    int textLength = textBytes.Length;

                    if (textLength >= result[i].maxlength)
                    {

                        size = result[i].maxlength;

                        writer.Write (textBytes, 0, size);
                        writer.Flush ();
                    }
                    else
                    {
                        size = textLength;
                        writer.Write (textBytes, 0, size);
                        writer.Flush ();

                        byte[] pad = new byte[result[i].maxlength - size];
                        for (int j = 0; j < pad.Length; j++)
                        {
                            pad[j] = 0x20;
                        }
                        writer.Write (pad, 0, pad.Length);
                        writer.Flush ();
                    }

                }
            }


    
        }

        /// <summary>
        /// Like ImportOLD, rewrites strings in place without changing the file size, but STR_CRYPT
        /// text goes through ToSBC first and short text is padded with 0 bytes instead of spaces.
        /// </summary>
        public void ImportDecrypt ()
        {
            using (BinaryWriter writer = new BinaryWriter (new MemoryStream (buffer)))
            {
                for (int i = 0; i < str_raw_group.Count; i++)
                {

                    writer.BaseStream.Position = str_raw_group[i].position;
                    int size;
                    byte[] textBytes = Encoding.GetEncoding (936).GetBytes (str_raw_group[i].text);
                    int textLength = textBytes.Length;

                    if (textLength >= str_raw_group[i].maxlength)
                    {

                        size = str_raw_group[i].maxlength;

                        writer.Write (textBytes, 0, size);
                        writer.Flush ();
                    }
                    else
                    {
                        size = textLength;
                        writer.Write (textBytes, 0, size);
                        writer.Flush ();

                        byte[] pad = new byte[str_raw_group[i].maxlength - size];
                        for (int j = 0; j < pad.Length; j++)
                        {
                            pad[j] = 0x20;
                        }
                        writer.Write (pad, 0, pad.Length);
                        writer.Flush ();
                    }

                }
            }

            using (BinaryWriter writer = new BinaryWriter (new MemoryStream (buffer)))
            {
                for (int i = 0; i < result.Count; i++)
                {

                    writer.BaseStream.Position = result[i].position;
                    int size;
                    string sbcString = ToSBC (result[i].text);
                    byte[] textBytes = Encoding.GetEncoding (936).GetBytes (sbcString);
                    int textLength = textBytes.Length;

                    if (textLength >= result[i].maxlength)
                    {
                        // off is how many encoded bytes do not fit; maxlength 5 with text encoding
                        // to 8 bytes gives off 3.
                        int off = textLength - result[i].maxlength;
                        if (off!=0)
                        {

                            if (off % 2 != 0)
                            {
                                size = result[i].maxlength;
                                // With an odd excess the cut comes after an odd number of bytes,
                                // which, for text made only of double-byte characters, falls
                                // inside a character, so that last kept byte is set to 0. In the
                                // example above, bytes 0 to 3 are kept and byte 4 becomes 0.
                                textBytes[size-1]= 0x00;
                                writer.Write (textBytes, 0, size);
                                writer.Flush ();
                            }
                            else
                            {
                                size = result[i].maxlength;             
                                writer.Write (textBytes, 0, size);
                                writer.Flush ();  
                            }


                        }
                        else
                        {
                            size = result[i].maxlength;

                            writer.Write (textBytes, 0, size);
                            writer.Flush ();  
                        }


                 
                    }
                    else
                    {
                        size = textLength;
                        writer.Write (textBytes, 0, size);
                        writer.Flush ();

                        // Zero padding means a scan that stops at the first 0 byte, as Export's
                        // does, ends right after the new text; the original terminator past the
                        // span is not moved.
                        byte[] pad = new byte[result[i].maxlength - size];
                        for (int j = 0; j < pad.Length; j++)
                        {
                            pad[j] = 0x00;
                        }
                        writer.Write (pad, 0, pad.Length);
                        writer.Flush ();
                    }

                }
            }
        }
     
    }
}
