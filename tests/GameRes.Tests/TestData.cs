/*
 * Test helpers that build binary fixtures in memory and place them on disk. Each FolderTest
 * instance gets a fresh temporary folder from NewFolder and deletes it with its contents in
 * Dispose. Bytes assembles records, Write saves them into such a folder, and Zlib and Noise supply
 * compressed and pseudo-random payloads.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace GameRes.Tests
{
    // A test class that works in a temporary folder of its own.
    public abstract class FolderTest : IDisposable
    {
        protected readonly string dir = TestData.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }
    }

    static class TestData
    {
        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so folders from separate tests
            // get distinct names.
            var path = Path.Combine(Path.GetTempPath(), "gameres-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static readonly Encoding Gbk = Encoding.GetEncoding(936);

        // Joins ints, shorts and bytes (little-endian), byte arrays and ASCII strings.
        public static byte[] Bytes(params object[] parts)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var part in parts)
            {
                // Widths follow the runtime type, so Bytes(1, (byte)2) yields 01 00 00 00 02. Any
                // other type fails the string cast.
                if (part is int i) writer.Write(i);
                else if (part is uint u) writer.Write(u);
                else if (part is short s) writer.Write(s);
                else if (part is ushort us) writer.Write(us);
                else if (part is byte b) writer.Write(b);
                else if (part is byte[] bytes) writer.Write(bytes);
                else writer.Write(Encoding.ASCII.GetBytes((string)part));
            }
            return stream.ToArray();
        }

        public static string Write(string folder, string name, byte[] data)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        // zlib data: a 2-byte header, deflate, Adler-32.
        public static byte[] Zlib(byte[] data)
        {
            var packed = new MemoryStream();
            // Disposing the deflater finishes the stream and writes the trailer.
            // MemoryStream.ToArray still works after the stream is closed.
            using (var zlib = new DeflaterOutputStream(packed))
                zlib.Write(data, 0, data.Length);
            return packed.ToArray();
        }

        // Bytes without repeats, the same on every run.
        public static byte[] Noise(int length)
        {
            var data = new byte[length];
            // The fixed seed keeps the output repeatable.
            new Random(7).NextBytes(data);
            return data;
        }
    }
}
