/*
 * Serializes and parses a small binary format. Writes append to the writeBuffer list, and reads
 * consume readBuffer from CurrentPosition, throwing OutOfMemoryException when too few bytes
 * remain. Integers are 4-byte little endian, lengths are 7-bit variable-length numbers, strings
 * and byte arrays carry a length prefix, and chunks are ASCII tags with no prefix. WriteEncode and
 * ReadDecode wrap a nested buffer's written bytes in a header and can deflate them, using the
 * nested buffer's readBuffer to hold the compressed bytes. WriteBinaryBuffer and ReadBinaryBuffer
 * add a name, a type and a checksum around a nested payload, and the dictionary methods store
 * key/value pairs ended by a zero length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace DalraDor.Utility
{
    public class BinaryBuffer
    {
        public enum  CompressionType
        {
            Raw,
            zlib,
        }

        /// <summary>
        /// Bytes appended by the Write methods; Save writes them to disk, and WriteEncode and
        /// WriteBinaryBuffer copy them out of a nested buffer.
        /// </summary>
        public List<byte> writeBuffer;
        /// <summary>
        /// Input for the Read methods. Load, EncodeZlib, DecodeZlib and AddReadBuffer each put a
        /// new array here, so an array taken earlier from ReadBuffer no longer reflects later
        /// changes.
        /// </summary>
        byte[] readBuffer;
        public byte[] ReadBuffer { get { return readBuffer; } }
        public int CurrentPosition { get; private set; }

        public int RemainingLength { get { return readBuffer.Length - CurrentPosition; } }

        public string DataName = "";

        public string TypeName = "";

        public BinaryBuffer()
        {
            writeBuffer = new List<byte>();
            CurrentPosition = 0;
        }


        /// <summary>
        /// The given array becomes the read buffer without being copied, so later changes to it
        /// show up in reads.
        /// </summary>
        public BinaryBuffer(byte[] data)
        {
            Load(data);
        }

        public void Clear()
        {
            if (writeBuffer == null)
            {
                writeBuffer = new List<byte>();   
            }
            else 
            {
                writeBuffer.Clear();
            }
            // An empty array rather than null keeps RemainingLength, Seek and the reads working
            // after Clear.
            readBuffer = new byte[0];
            CurrentPosition = 0;
        }

        /// <summary>
        /// Clamps the position to 0..readBuffer.Length; a position equal to the length is allowed
        /// and leaves nothing to read.
        /// </summary>
        public void Seek(int position)
        {
            if (position <= readBuffer.Length)
            {
                if (position >= 0)
                {
                    CurrentPosition = position;
                }
                else
                {
                    CurrentPosition = 0;
                }
            }
            else
            {
                CurrentPosition = readBuffer.Length;
            }
        }

        unsafe uint GetCheckSumWriteBuffer()
        {
            byte[] temp = writeBuffer.ToArray();
            uint ret;

            fixed (byte* bp = temp)
            {
                ret = _GetCheckSum(bp, temp.Length);
            }
            return ret;
        }

        unsafe uint GetCheckSumReadBuffer(int startIndex,int count,byte[] buffer)
        {
            int end = startIndex + count;

            int length = readBuffer.Length;

            // Returns 0 for a negative start, a count of zero or less, or a range ending past
            // readBuffer's length; otherwise it checksums count bytes of buffer from startIndex.
            if (startIndex < 0 || count <= 0 || (end > length))
            {
                return 0;
            }

            uint ret;
            fixed (byte* bp = buffer)
            {
                ret = _GetCheckSum(bp + startIndex,count);
            }
            return ret;
        }

        /// <summary>
        /// チェックサムを獲得する
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public unsafe static uint GetCheckSum(byte[] buf)
        {
            uint ret;
            fixed (byte* bp = buf)
            {
                ret = _GetCheckSum(bp,buf.Length);
            }
            return ret;
        }

        /// <summary>
        /// チェックサムの実体
        /// </summary>
        /// <param name="pointer"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        static unsafe uint _GetCheckSum(byte* pointer, int count)
        {

            // Packs four bytes: the low byte of the length, the byte sum, the XOR of all bytes,
            // and the inverted length plus sum plus XOR, all wrapping at 256. For {1, 2}: len is
            // 2, sum 3, xsum 3, and 0xFD + 3 + 3 wraps to 0x03, giving 0x03030302.
            byte sum = 0, xsum = 0;
            byte len = (byte)(count & byte.MaxValue);
            byte _len = (byte)~len;
            while (count-- > 0)
            {
                byte curByte = *pointer++;
                sum += curByte;
                xsum ^= curByte;
            }
            _len += sum;
            _len += xsum;
            return len | ((uint)sum << 8) | ((uint)xsum << 16) | ((uint)_len << 24);
        }

        public bool Save(string path)
        {
            // An empty write buffer creates no file and returns false; otherwise any existing file
            // at path is replaced.
            if (writeBuffer.Count == 0)
            {
                return false;
            }

            var buf = writeBuffer.ToArray();

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    fs.Write(buf, 0, buf.Length);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public bool Load(string path)
        {
            // Clear runs first, so the earlier contents are dropped even if the file can't be
            // opened.
            Clear();

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    var fileSize = fs.Length;
                    readBuffer = new byte[fileSize];
                    fs.Read(readBuffer, 0, (int)fileSize);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool Load(byte[] data)
        {
            Clear();
            readBuffer = data;
            return true;
        }

        /// <summary>
        /// Appends bytes after the current read data without moving CurrentPosition; ReadDecode
        /// uses this to restore the bytes that followed a compressed block.
        /// </summary>
        void AddReadBuffer(byte[] buffer)
        {
            var oldSize = readBuffer.Length;
            var newSize = readBuffer.Length + buffer.Length;
            Array.Resize(ref readBuffer, newSize);
            buffer.CopyTo(readBuffer,oldSize);
        }

        public void Write(byte data)
        {
            writeBuffer.Add(data);
        }

        /// <summary>
        /// Little endian, matching ReadInt: 0x12345678 is written as 78 56 34 12.
        /// </summary>
        public void Write(int data)
        {
            writeBuffer.Add(unchecked((byte)data));
            writeBuffer.Add(unchecked((byte)(data >> 8)));
            writeBuffer.Add(unchecked((byte)(data >> 16)));
            writeBuffer.Add(unchecked((byte)(data >> 24)));
        }

        public void WriteInt(List<byte> array, int data)
        {
            array.Add(unchecked((byte)data));
            array.Add(unchecked((byte)(data >> 8)));
            array.Add(unchecked((byte)(data >> 16)));
            array.Add(unchecked((byte)(data >> 24)));
        }

        public void Write(string str)
        {
            // Null and empty strings both write a zero length, which ReadString turns back into
            // "".
            if (string.IsNullOrEmpty(str))
            {
                WriteLength(0);
                return;
            }
            var ret = Encoding.UTF8.GetBytes(str);
            Write(ret);
        }

        public void Write(ICollection<byte> data)
        {
            WriteLength(data.Count);
            writeBuffer.AddRange(data);
        }

        /// <summary>
        /// Emits 7 bits per byte, low bits first, and sets 0x80 while more bytes follow, so 300
        /// becomes 0xAC 0x02. A negative value is cast to uint and takes five bytes.
        /// </summary>
        public void WriteLength(int len)
        {
            uint x = unchecked((uint)len);
            byte t;
            do
            {
                t = (byte)(x & 0x7f);
                x >>= 7;
                t |= (x != 0) ? (byte)0x80 : (byte)0x00;
                writeBuffer.Add(t);
            } while (t >= 0x80);
        }

        public void WriteLengthArarry(List<byte> array, int len)
        {
            uint x = unchecked((uint)len);
            byte t;
            do
            {
                t = (byte)(x & 0x7f);
                x >>= 7;
                t |= (x != 0) ? (byte)0x80 : (byte)0x00;
                array.Add(t);
            } while (t >= 0x80);
        }

        /// <summary>
        /// Writes the ASCII bytes with no length prefix; CheckChunk reads them back by matching
        /// them.
        /// </summary>
        public void WriteChunk(string str)
        {
            var ret = Encoding.ASCII.GetBytes(str);
            writeBuffer.AddRange(ret);
        }

        public byte ReadByte()
        {
            if (CurrentPosition < readBuffer.Length)
            {
                return readBuffer[CurrentPosition++];
            }

            throw new OutOfMemoryException();
        }

        public int ReadInt()
        {
            if (CurrentPosition + 4 > readBuffer.Length)
                throw new OutOfMemoryException();

            var ret = readBuffer[CurrentPosition] |
                (readBuffer[CurrentPosition + 1] << 8) |
                (readBuffer[CurrentPosition + 2] << 16) |
                (readBuffer[CurrentPosition + 3] << 24);
            CurrentPosition += 4;
            return ret;
        }

        public byte[] ReadBytes()
        {
            var length = ReadLength();
            if (RemainingLength < length)
            {
                throw new OutOfMemoryException();
            }
            var ret = new byte[(int)length];
            Buffer.BlockCopy(readBuffer, CurrentPosition, ret, 0, length);
            CurrentPosition += length;
            return ret;
        }

        public string ReadString()
        {
            var length = ReadLength();

            // A zero length returns "" without reading further. A negative length, from an encoded
            // negative number or from ReadLength's -1, throws.
            if (length == 0)
                return "";
            else if (length < 0)
                throw new Exception("字符串为负数!");

            if (RemainingLength < length)
                throw new OutOfMemoryException();

            var ret = Encoding.UTF8.GetString(readBuffer, CurrentPosition, length);
            CurrentPosition += length;
            return ret;
        }

        /// <summary>
        /// Same steps as ReadString, except that the exception for a negative length carries no
        /// message.
        /// </summary>
        public string ReadString2()
        {
            var length = ReadLength();
            if (length == 0)
            {
                return "";
            }
            else if (length < 0)
            {
                throw new Exception();
            }
            else
            {
                if (RemainingLength < length)
                {
                    throw new OutOfMemoryException();
                }
                var ret = Encoding.UTF8.GetString(readBuffer, CurrentPosition, length);
                CurrentPosition += length;
                return ret;
            }
        }

        /// <summary>
        /// Reverses WriteLength: each byte adds its low 7 bits at the next shift until a byte below
        /// 0x80 appears. Five bytes cover 32 bits; needing a sixth makes it return -1, after the
        /// five have been consumed.
        /// </summary>
        public int ReadLength()
        {
            uint res = 0;
            int shift = 0;
            byte t;
            do
            {
                if (shift >= 32)
                {
                    return -1;
                }
                t = ReadByte();
                res |= (uint)((t & 0x007F) << shift);
                shift += 7;
            } while (t >= 0x80);

            return unchecked((int)res);
        }

        /// <summary>
        /// Consumes the tag only on a full match; on a mismatch or when too few bytes remain, the
        /// position stays where it was.
        /// </summary>
        public bool CheckChunk(string str)
        {
            var ret = Encoding.ASCII.GetBytes(str);
            var len = ret.Length;

            if (RemainingLength < len)
            {
                return false;
            }

            for (var i = 0; i < len; ++i)
                if (ret[i] != readBuffer[CurrentPosition + i])
                    return false;

            CurrentPosition += len;
            return true;
        }

        /// <summary>
        /// 书き込みの時にencodeやるのを想定してのもの。
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="mode"></param>
        public void WriteEncode(BinaryBuffer buffer, CompressionType mode = CompressionType.Raw)
        {

            // Header layout: the original length, then 0 for raw data or the compressed length,
            // then for compressed data the type, all as 4-byte ints, followed by the payload. An
            // empty source writes nothing at all.
            var length = buffer.writeBuffer.Count;

            if (length <= 0)
            {
                return;
            }

            // Compression fills the source buffer's readBuffer; if it fails, the data is written
            // raw instead.
            if (mode > CompressionType.Raw)
            {
                if (!buffer.Encode(mode))
                {
                    mode = CompressionType.Raw;
                }
            }

            Write(length);

            switch (mode)
            {
                case CompressionType.Raw:
                    {
                        Write(0);
                        writeBuffer.AddRange(buffer.writeBuffer);
                        break;
                    }

                case CompressionType.zlib:
                    {
                        Write(buffer.readBuffer.Length);
                        Write((int)mode);
                        writeBuffer.AddRange(buffer.readBuffer);
                        break;
                    }
            }
        }

        public bool ReadDecode()
        {
            // When the second int is 0 this returns true with the position on the raw payload,
            // which the caller then reads in place. For compressed data it saves the bytes after
            // the block, inflates the block into a new readBuffer at position 0, and appends the
            // saved bytes, so reads go on past the decoded data. Bytes before the header are
            // dropped. For example, a 50-byte block inflating to 120 bytes with 28 bytes after it
            // gives a 148-byte readBuffer.
            var originalLength = ReadInt();
            var compressedLength = ReadInt();

            if (originalLength <= 0)
            {
                return false;
            }
            if (compressedLength == 0)
            {
                return true;
            }

            var type = ReadInt();

            var remainingLength = RemainingLength - compressedLength;

            if (compressedLength <= 0 || (remainingLength < 0))
            {
                return false;
            }

            byte[] remainingBuffer = null;

            if (remainingLength > 0)
            {
                remainingBuffer = new byte[remainingLength];
                Array.Copy(readBuffer, CurrentPosition + compressedLength, remainingBuffer, 0, remainingLength);
            }

            if (!Decode((CompressionType)type, originalLength, compressedLength))
            {
                return false;
            }

            if (remainingLength > 0)
            {
                AddReadBuffer(remainingBuffer);
            }
            return true;
        }

        /// <summary>
        /// 各圧縮のencodeを行う。
        /// </summary>
        /// <param name="mode"></param>
        bool Encode(CompressionType mode)
        {
            if (writeBuffer.Count <= 0)
            {
                return false;
            }

            // The cursor is reset because EncodeZlib replaces readBuffer with the compressed
            // bytes.
            CurrentPosition = 0;

            switch (mode)
            {
                case CompressionType.zlib:
                    return EncodeZlib();
            }

            return false;
        }

        bool EncodeZlib()
        {
            var buf = writeBuffer.ToArray();
            try
            {
                using (MemoryStream inputStream = new MemoryStream(buf))
                using (MemoryStream outputStream = new MemoryStream())
                {
                    // The DeflateStream must be disposed before ToArray, so its final block is
                    // flushed into outputStream.
                    using (DeflateStream deflate = new DeflateStream(outputStream, CompressionMode.Compress))
                    {
                        inputStream.CopyTo(deflate);
                    }
                    readBuffer = outputStream.ToArray();
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 各圧縮のdecodeを行う。
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="originalLength"></param>
        /// <param name="compressedLength"></param>
        bool Decode(CompressionType mode, int originalLength, int compressedLength)
        {
            // Returns false when nothing is left to read or the type isn't zlib.
            if (RemainingLength <= 0)
            {
                return false;
            }

            switch (mode)
            {
                case CompressionType.zlib:
                    return DecodeZlib(originalLength, compressedLength);
            }

            return false;
        }

        bool DecodeZlib(int originalLength, int compressedLength)
        {
            try
            {
                using (MemoryStream inputStream = new MemoryStream(readBuffer, CurrentPosition, compressedLength))
                using (MemoryStream outputStream = new MemoryStream())
                {
                    using (DeflateStream deflate = new DeflateStream(inputStream, CompressionMode.Decompress))
                    {
                        deflate.CopyTo(outputStream);
                    }
                    readBuffer = outputStream.ToArray();
                    CurrentPosition = 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Layout: DataName, TypeName, srcBuffer's writeBuffer with a length prefix, then its
        /// checksum as an int.
        /// </summary>
        public void WriteBinaryBuffer(BinaryBuffer srcBuffer)
        {
            Write(srcBuffer.DataName);
            Write(srcBuffer.TypeName);
            Write(srcBuffer.writeBuffer);
            Write((int)srcBuffer.GetCheckSumWriteBuffer());

        }
        public BinaryBuffer ReadBinaryBuffer()
        {
            string dataname = ReadString();
            string typename = ReadString();
            var buffer = ReadBytes();
            int check = ReadInt();
            unsafe
            {
                fixed (byte* bp = buffer)
                {
                    // On a checksum mismatch it returns null, and the fields it read stay
                    // consumed.
                    if (check != (int)_GetCheckSum(bp, buffer.Length))
                    {
                        return null;
                    }
                }
            }

            // The payload becomes the new buffer's read data, so what srcBuffer wrote can be read
            // back from it.
            return new BinaryBuffer(buffer) { DataName = dataname, TypeName = typename };
        }

        /// <summary>
        /// Each entry is a key string followed by a length-prefixed value, and a zero length ends
        /// the list. An empty or null key also writes a zero length, so it would read back as the
        /// end.
        /// </summary>
        public void WriteDictionaryBuffer(Dictionary<string, byte[]> buffers)
        {
            foreach (var pair in buffers)
            {
                var key = pair.Key;
                var buf = pair.Value;
                Write(key);
                Write(buf);
            }
            WriteLength(0);
        }

        public Dictionary<string, byte[]> ReadDictionaryBuffer()
        {
            var dictionary = new Dictionary<string, byte[]>();
            while (true)
            {
                var key = ReadString();
                if (key.Length == 0)
                {
                    break;
                }
                var value = ReadBytes();
                // A repeated key keeps its last value.
                dictionary[key] = value;
            }
            return dictionary;
        }
    }
}
