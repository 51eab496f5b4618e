/*
 * LZSS in one direction, fixed by the mode given to the constructor. Reading unpacks the entire
 * underlying stream into memory on the first Read and serves all later reads from that copy. Each
 * Write packs its bytes on their own, with empty match chains and a new flag group, so separate
 * Writes never refer to each other's data and each produces a self-contained block. Disposal also
 * disposes the underlying stream.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace GameRes
{
    /// <summary>
    /// LZSS with a 4096-byte window filled with zeros, writing from 0xFEE. A flag byte covers the
    /// next 8 items, low bit first: a set bit is a literal byte, a clear bit a two-byte reference
    /// lo, hi to window offset lo | (hi &amp; 0xF0) &lt;&lt; 4 of length (hi &amp; 0x0F) + 3.
    /// </summary>
    public class LzssStream : Stream
    {
        const int WindowSize = 0x1000;
        /// <summary>
        /// The decoder writes its nth output byte to window slot (0xFEE + n) &amp; 0xFFF, which is
        /// how Write turns a position in its input into a window offset.
        /// </summary>
        const int WindowStart = 0xFEE;
        const int MinMatch = 3;
        const int MaxMatch = 18;

        private Stream baseStream;
        private CompressionMode mode;
        /// <summary>
        /// Null until the first Read, then holds the whole unpacked data.
        /// </summary>
        private MemoryStream unpacked;

        /// <summary>
        /// Count of the bytes that the last Write wrote to the underlying stream.
        /// </summary>
        public int LastCodeLength { get; private set; }

        public LzssStream(Stream stream, CompressionMode mode)
        {
            baseStream = stream;
            this.mode = mode;
        }

        public override bool CanRead { get { return mode == CompressionMode.Decompress; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return mode == CompressionMode.Compress; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The first call unpacks the whole underlying stream; each call then gives the next bytes.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (unpacked == null)
            {
                unpacked = Unpack();
            }
            return unpacked.Read(buffer, offset, count);
        }

        private MemoryStream Unpack()
        {
            var output = new MemoryStream();
            var window = new byte[WindowSize];
            int pos = WindowStart;
            int flags = 0;
            for (;;)
            {
                // Bits 8 and up count down the items left in the current flag byte. After a load,
                // flags = b | 0xFF00; eight shifts later 0xFF00 has become 0xFF, bit 8 is clear,
                // and the next flag byte is read.
                flags >>= 1;
                if ((flags & 0x100) == 0)
                {
                    int b = baseStream.ReadByte();
                    if (b == -1)
                        break;
                    flags = b | 0xFF00;
                }
                if ((flags & 1) != 0)
                {
                    int c = baseStream.ReadByte();
                    // Input that ends inside an item ends the data without an error.
                    if (c == -1)
                        break;
                    output.WriteByte((byte)c);
                    window[pos] = (byte)c;
                    pos = (pos + 1) & (WindowSize - 1);
                }
                else
                {
                    int lo = baseStream.ReadByte();
                    int hi = baseStream.ReadByte();
                    if (hi == -1)
                        break;
                    // Example: lo 0xEE and hi 0xF2 give offset 0xEE | 0xF00 = 0xFEE and length 2 +
                    // 3 = 5.
                    int offset = lo | (hi & 0xF0) << 4;
                    int length = (hi & 0x0F) + MinMatch;
                    // The copy reads and writes the window one byte at a time, so it can overlap
                    // the bytes it is producing, and a single byte can repeat itself into a run.
                    for (int i = 0; i < length; i++)
                    {
                        byte c = window[(offset + i) & (WindowSize - 1)];
                        output.WriteByte(c);
                        window[pos] = c;
                        pos = (pos + 1) & (WindowSize - 1);
                    }
                }
            }
            // Rewound so that Read serves from the first unpacked byte.
            output.Position = 0;
            return output;
        }

        /// <summary>
        /// Packs count bytes of buffer on their own and writes the result to the underlying stream
        /// at once. A reference points back at most WindowSize - MaxMatch bytes into the data.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            var output = new MemoryStream();
            var items = new MemoryStream();
            // Chains of earlier positions whose next three bytes hash alike.
            var head = new int[0x10000];
            // prev[i] links position i to the previous position with the same hash; head holds the
            // newest position for each hash, with -1 meaning none.
            var prev = new int[count];
            for (int i = 0; i < head.Length; i++)
                head[i] = -1;
            int flags = 0, itemCount = 0;
            int src = 0;
            while (src < count)
            {
                int bestLength = 0, bestPos = 0;
                // Fewer than three bytes left cannot be hashed or matched, so they go out as
                // literals.
                if (src + MinMatch <= count)
                {
                    int limit = Math.Min(MaxMatch, count - src);
                    // Candidates are walked newest first, up to 256 of them, and a hash collision
                    // costs only a failed comparison. Keeping the distance at most WindowSize -
                    // MaxMatch (4078) means the up to 18 slots the decoder fills during one copy
                    // never land on a slot it has yet to read.
                    for (int cand = head[Hash(buffer, offset + src)], tries = 0; cand >= 0 && src - cand <= WindowSize - MaxMatch && tries < 256; cand = prev[cand], tries++)
                    {
                        int length = 0;
                        while (length < limit && buffer[offset + cand + length] == buffer[offset + src + length])
                            length++;
                        if (length > bestLength)
                        {
                            bestLength = length;
                            bestPos = cand;
                            if (length == limit)
                                break;
                        }
                    }
                }
                int step;
                if (bestLength >= MinMatch)
                {
                    // Example: a match at input position 0 maps to slot 0xFEE, stored as lo 0xEE
                    // and hi 0xF0 | (length - 3).
                    int windowPos = (WindowStart + bestPos) & (WindowSize - 1);
                    items.WriteByte((byte)windowPos);
                    items.WriteByte((byte)((windowPos >> 4) & 0xF0 | (bestLength - MinMatch)));
                    step = bestLength;
                }
                else
                {
                    flags |= 1 << itemCount;
                    items.WriteByte(buffer[offset + src]);
                    step = 1;
                }
                // Every position a match covers is added to the chains, so later matches can start
                // inside it.
                for (int end = src + step; src < end; src++)
                {
                    if (src + MinMatch <= count)
                    {
                        int h = Hash(buffer, offset + src);
                        prev[src] = head[h];
                        head[h] = src;
                    }
                }
                if (++itemCount == 8)
                {
                    output.WriteByte((byte)flags);
                    items.WriteTo(output);
                    items.SetLength(0);
                    flags = 0;
                    itemCount = 0;
                }
            }
            // A last, partial group leaves its unused flag bits clear. Unpack reads those as
            // references, meets the end of the stream and stops.
            if (itemCount > 0)
            {
                output.WriteByte((byte)flags);
                items.WriteTo(output);
            }
            output.WriteTo(baseStream);
            LastCodeLength = (int)output.Length;
        }

        private static int Hash(byte[] data, int index)
        {
            // Mixes three bytes into 16 bits to index head. Callers only call it where index + 2
            // lies inside the data.
            return (data[index] << 8 ^ data[index + 1] << 4 ^ data[index + 2]) & 0xFFFF;
        }

        public override void Flush()
        {
            baseStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                baseStream.Dispose();
            base.Dispose(disposing);
        }
    }
}
