/*
 * Tests for the DalraDor helpers. They cover label scanning, saving and loading in LabelManager,
 * the nested, chunked and compressed encodings of BinaryBuffer, hash-checked files, the bounded
 * value table, and small file utilities. Script and cache files are written under the test
 * directory and read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DalraDor.File;
using DalraDor.Script;
using DalraDor.Utility;
using Xunit;
using File = System.IO.File;

namespace GameRes.Tests
{
    /// <summary>
    /// xUnit runs test classes that share a collection name one after another, not in parallel.
    /// </summary>
    [Collection("current folder")]
    public class DalraDorHelperTests : FolderTest
    {

        List<string> ScriptFiles()
        {
            var script = Path.Combine(dir, "s1.txt");
            // Written with a UTF-8 byte order mark. The tab after #main.end and the comment after
            // #main.start must not become part of either label.
            File.WriteAllText(script, "#main.start //x\n#include other\ntext\n#main.end\t\n#side", new UTF8Encoding(true));
            // The & at the start of its name makes the manager skip this file, so its label is
            // never found.
            var skipped = Path.Combine(dir, "&skip.txt");
            File.WriteAllText(skipped, "#skipped");
            return new List<string> { script, skipped };
        }

        [Fact]
        public void LabelManagerScansLabelsAndLoadsSavedFile()
        {
            var files = ScriptFiles();
            var manager = new LabelManager(null);
            // False because missing.cslb does not exist, so the labels come from scanning the
            // scripts.
            Assert.False(manager.EnumerateLabels(files, Path.Combine(dir, "missing.cslb"), Path.Combine(dir, "saved.cslb")));

            Assert.Equal(files[0], manager.FindLabel("main.start").FilePath);
            Assert.NotNull(manager.FindLabel("main.end"));
            Assert.NotNull(manager.FindLabel("side"));
            // #include other must not register include as a label, and main.other must not appear
            // under main.
            Assert.Null(manager.FindLabel("include"));
            Assert.Null(manager.FindLabel("skipped"));
            Assert.Null(manager.FindLabel("main.other"));
            Assert.True(manager.IsOK);

            var saved = Path.Combine(dir, "labels.cslb");
            Assert.True(manager.Save(saved));
            var loaded = new LabelManager(null);
            Assert.True(loaded.Load(File.ReadAllBytes(saved)));
            // Labels are grouped by the part before the first dot, so main.start and main.end both
            // fall under main.
            Assert.Equal(new[] { "main", "side" }, loaded.GetLabels().Keys.OrderBy(k => k));
            Assert.Equal(files[0], loaded.FindLabel("main.end").FilePath);
            // Bytes that are not a saved label file make Load return false rather than throw.
            Assert.False(loaded.Load(Encoding.ASCII.GetBytes("XXXX")));

            // The first enumeration takes the saved file when there is one.
            var cached = new LabelManager(null);
            // With an empty script list the labels can only come from saved; true reports that
            // they were loaded from it.
            Assert.True(cached.EnumerateLabels(new List<string>(), saved, Path.Combine(dir, "unused.cslb")));
            Assert.True(cached.IsOK);
            Assert.NotNull(cached.FindLabel("main.start"));

            // A missing script is reported, and the scan still ends.
            var failing = new LabelManager(null);
            // none.txt does not exist, so the scan records an error for it and still reads s1.txt
            // afterwards.
            failing.EnumerateLabels(new List<string> { Path.Combine(dir, "none.txt"), files[0] }, Path.Combine(dir, "missing.cslb"), Path.Combine(dir, "failing.cslb"));
            Assert.NotNull(failing.FindLabel("side"));
            Assert.False(failing.IsLoading);
            Assert.False(failing.IsOK);
            Assert.True(failing.IsError);
        }

        [Fact]
        public void LabelManagerListEntryUsesTheLabelFile()
        {
            var manager = new LabelManager(null);
            manager.EnumerateLabels(ScriptFiles());
            Assert.NotNull(manager.FindLabel("main.start"));
        }

        [Fact]
        public void LabelManagerCheckLabelRules()
        {
            var manager = new LabelManager(null);
            Assert.Equal("main.start", manager.CheckLabel("#main.start //x"));
            Assert.Equal("a", manager.CheckLabel("#a"));
            // Text from // onward is cut off, even with no space before it.
            Assert.Equal("b", manager.CheckLabel("#b//c d"));
            // A # later in the line does not make a label.
            Assert.Null(manager.CheckLabel("text #a"));
            Assert.Null(manager.CheckLabel(""));
            Assert.False(manager.CheckScriptPath("dir/&x.txt"));
        }

        [Fact]
        public void BinaryBufferEncodesBlocksChunksAndDictionaries()
        {
            foreach (var mode in new[] { BinaryBuffer.CompressionType.Raw, BinaryBuffer.CompressionType.zlib })
            {
                var body = new BinaryBuffer();
                body.Write("text");
                body.WriteLength(300);
                body.Write(-5);
                var file = new BinaryBuffer();
                file.WriteChunk("HEAD");
                file.WriteEncode(body, mode);
                file.Write(42);

                // The reader must meet the parts in the order they were written: the chunk name,
                // then the encoded block, then the plain int after it.
                var reader = new BinaryBuffer(file.writeBuffer.ToArray());
                Assert.False(reader.CheckChunk("HEAX"));
                Assert.True(reader.CheckChunk("HEAD"));
                Assert.True(reader.ReadDecode());
                Assert.Equal("text", reader.ReadString());
                Assert.Equal(300, reader.ReadLength());
                Assert.Equal(-5, reader.ReadInt());
                Assert.Equal(42, reader.ReadInt());
                // Reading past the end throws OutOfMemoryException, the type this test requires.
                Assert.Throws<OutOfMemoryException>(() => reader.ReadByte());
            }

            // These constants pin the checksum; an empty input gives 0xFF000000, not zero.
            Assert.Equal(0x02000603u, BinaryBuffer.GetCheckSum(new byte[] { 1, 2, 3 }));
            Assert.Equal(0xFF000000u, BinaryBuffer.GetCheckSum(new byte[0]));

            var inner = new BinaryBuffer { DataName = "name", TypeName = "type" };
            inner.Write(7);
            var outer = new BinaryBuffer();
            outer.WriteBinaryBuffer(inner);
            outer.WriteDictionaryBuffer(new Dictionary<string, byte[]> { { "k", new byte[] { 9 } } });
            var data = outer.writeBuffer.ToArray();
            var read = new BinaryBuffer(data);
            var copy = read.ReadBinaryBuffer();
            Assert.Equal("type", copy.TypeName);
            Assert.Equal(7, copy.ReadInt());
            Assert.Equal(new byte[] { 9 }, read.ReadDictionaryBuffer()["k"]);

            // Flipping one bit of byte 12 in the serialized nested buffer must make
            // ReadBinaryBuffer return null, not throw.
            data[12] ^= 1;
            Assert.Null(new BinaryBuffer(data).ReadBinaryBuffer());
        }

        [Fact]
        public void BinaryFileChecksItsHash()
        {
            var path = Path.Combine(dir, "data.bin");
            var file = new BinaryFile(path);
            Assert.True(file.SaveWithHash(new byte[] { 1, 2, 3 }));
            // The saved file is the 3 data bytes plus 16 bytes of hash.
            Assert.Equal(3 + 16, new FileInfo(path).Length);
            Assert.Equal(new byte[] { 1, 2, 3 }, file.LoadWithHash());

            var bytes = File.ReadAllBytes(path);
            bytes[1] ^= 0xFF;
            // Save writes the altered bytes as they are, so the stored hash no longer matches the
            // data; Load ignores the hash and returns the bytes.
            Assert.True(file.Save(bytes));
            Assert.Null(file.LoadWithHash());
            Assert.Equal(bytes, file.Load());
            // A file that does not exist loads as null.
            Assert.Null(new BinaryFile(Path.Combine(dir, "none")).Load());
        }

        [Fact]
        public void CsValueKeeps1024IntsAndStrings()
        {
            var values = new CsValue();
            // Valid indices run from 0 to 1023; 1024 and -1 are refused with false.
            Assert.True(values.SetInt(1023, 7));
            Assert.True(values.GetInt(1023, out var value));
            Assert.Equal(7, value);
            Assert.False(values.SetInt(1024, 1));
            Assert.False(values.GetInt(-1, out value));
            // A slot that was never set reads as false.
            Assert.False(values.GetStr(3, out var str));
            Assert.True(values.SetStr(3, "s"));
            Assert.True(values.GetStr(3, out str));
            Assert.Equal("s", str);
        }

        [Fact]
        public void FileHelpers()
        {
            var withBom = new FileMem("a", new byte[] { 0xEF, 0xBB, 0xBF, (byte)'h', (byte)'i' });
            Assert.Equal("hi", withBom.ReadString());
            // The size counts the three byte order mark bytes that ReadString drops.
            Assert.Equal(5, withBom.GetSize());
            // Null data reads as a null string.
            Assert.Null(new FileMem("b", null).ReadString());

            File.WriteAllText(Path.Combine(dir, "a.txt"), "");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "");
            var find = new FindFolder();
            // Find returns 1 for an existing file, and 2 for a folder path ending in a separator,
            // after which FilePath is "*". It returns 0 for a missing path or an empty string.
            Assert.Equal(1, find.Find(Path.Combine(dir, "a.txt")));
            Assert.Equal(2, find.Find(dir + "/"));
            Assert.Equal("*", find.FilePath);
            Assert.Equal(0, find.Find(Path.Combine(dir, "none", "x.txt")));
            Assert.Equal(0, find.Find(""));

            // Closing a name that was never opened must not throw.
            new FileCache().Close("unknown");

            var copy = new CopyProgress();
            // With nothing queued, StartCopy returns false and NextInfo returns null.
            Assert.False(copy.StartCopy());
            Assert.Null(copy.NextInfo());
            Assert.Equal(0, copy.Count);
        }
    }
}
