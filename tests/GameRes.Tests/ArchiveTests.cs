/*
 * Round-trip tests for the archive classes. Each test packs a folder under the test directory,
 * opens the result, and checks the names and exported bytes against the originals. It then
 * overwrites fields with Corrupt and expects TryOpen to throw or to return nothing.
 * Assert.Throws<Exception> passes only when exactly System.Exception is thrown, so a refusal that
 * throws a derived type fails these tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameRes;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace GameRes.Tests
{
    public class ArchiveTests : FolderTest
    {

        // A folder of files: one with long repeats (packed into references) and one without.
        Dictionary<string, byte[]> MakeFolder(string name, out string folder)
        {
            folder = Path.Combine(dir, name);
            Directory.CreateDirectory(folder);
            // repeat.txt is 300 copies of a 21-character pattern, 6300 bytes in all.
            var files = new Dictionary<string, byte[]>
            {
                { "repeat.txt", Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("abcabcabd-0123456789 ", 300))) },
                { "noise.bin", TestData.Noise(700) },
            };
            foreach (var file in files)
                File.WriteAllBytes(Path.Combine(folder, file.Key), file.Value);
            return files;
        }

        /// <summary>
        /// Overwrites bytes.Length bytes at offset and keeps the file length; a range past the end
        /// makes CopyTo throw.
        /// </summary>
        void Corrupt(string path, int offset, byte[] bytes)
        {
            var data = File.ReadAllBytes(path);
            bytes.CopyTo(data, offset);
            File.WriteAllBytes(path, data);
        }

        [Fact]
        public void PacRoundTripRotatesMessageBytes()
        {
            var folder = Path.Combine(dir, "data");
            Directory.CreateDirectory(folder);
            var plain = Encoding.ASCII.GetBytes("plain file bytes");
            // A message entry: count 1, then a record whose length counts 4 bytes beyond its payload.
            var message = new byte[] { 1, 0, 0, 0, 6, 0, 0x50, 0x00, 0x14, 0x00, 0x12, 0x34, 0x56, 0x78 };
            // Writes 6 as a little-endian short at offset 4, the same bytes the literal already
            // holds there.
            BitConverter.GetBytes((short)6).CopyTo(message, 4);
            BitConverter.GetBytes(1310800u).CopyTo(message, 6);
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), plain);
            File.WriteAllBytes(Path.Combine(folder, "msg.bin"), message);

            var pac = new GameRes.AGE_SYSTEM.ArcPAC();
            pac.Pack(folder);
            var packed = File.ReadAllBytes(Path.Combine(dir, "data.pac"));
            // The int at offset 3 is the first data offset; 7 + 60 * 2 expects a 7-byte header
            // followed by one 60-byte directory record per file.
            Assert.Equal(7 + 60 * 2, BitConverter.ToInt32(packed, 3));
            // The payload 12 34 56 78 must appear in the archive as 21 43 56 78, while Export must
            // still give back the original message bytes.
            Assert.Contains("21-43-56-78", BitConverter.ToString(packed));

            var entries = pac.TryOpen(Path.Combine(dir, "data.pac"));
            // Only the set of names is checked, not the entry order.
            Assert.Equal(new[] { "a.bin", "msg.bin" }, entries.Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(plain, pac.Export(entries.Single(e => e.Name == "a.bin")));
            Assert.Equal(message, pac.Export(entries.Single(e => e.Name == "msg.bin")));
        }

        [Fact]
        public void PacRefusesLongNamesAndBadDirectories()
        {
            var folder = Path.Combine(dir, "long");
            Directory.CreateDirectory(folder);
            // A 49-character name must make Pack throw.
            File.WriteAllBytes(Path.Combine(folder, new string('n', 49)), new byte[16]);
            Assert.Throws<Exception>(() => new GameRes.AGE_SYSTEM.ArcPAC().Pack(folder));

            MakeFolder("ok", out var ok);
            new GameRes.AGE_SYSTEM.ArcPAC().Pack(ok);
            var pac = Path.Combine(dir, "ok.pac");
            // A first data offset that fits neither directory layout.
            Corrupt(pac, 3, BitConverter.GetBytes(100));
            Assert.Throws<Exception>(() => new GameRes.AGE_SYSTEM.ArcPAC().TryOpen(pac));
            // An entry past the end of the file.
            new GameRes.AGE_SYSTEM.ArcPAC().Pack(ok);
            // Each corruption here follows a fresh Pack, so TryOpen meets only one bad field at a
            // time. This one is the int 7 + 48 + 8 bytes into the file, inside the first directory
            // record.
            Corrupt(pac, 7 + 48 + 8, BitConverter.GetBytes(100000));
            Assert.Throws<Exception>(() => new GameRes.AGE_SYSTEM.ArcPAC().TryOpen(pac));
        }

        [Fact]
        public void XflRoundTripAndRefusals()
        {
            var files = MakeFolder("pack", out var folder);
            // Names that fill the 32-byte field; at least one is not the first entry, so its
            // offset field is not zero.
            foreach (var last in "12")
            {
                // 27 + 1 + 4 characters make each name 32 long.
                var name = new string('y', 27) + last + ".txt";
                File.WriteAllBytes(Path.Combine(folder, name), files[name] = new byte[3]);
            }
            var arc = new GameRes.LiosGame.ArcXFL();
            arc.Pack(folder);
            var path = Path.Combine(dir, "pack.xfl");
            var entries = arc.TryOpen(path);
            Assert.Equal(files.Keys.OrderBy(n => n), entries.Select(e => e.Name).OrderBy(n => n));
            foreach (var entry in entries)
                Assert.Equal(files[entry.Name], arc.Export(entry));

            // The second corruption is applied to the file already changed here, so both fields
            // are bad at the second Throws.
            Corrupt(path, 8, BitConverter.GetBytes(0));
            Assert.Throws<Exception>(() => new GameRes.LiosGame.ArcXFL().TryOpen(path));
            Corrupt(path, 0, BitConverter.GetBytes(0x1234));
            Assert.Throws<Exception>(() => new GameRes.LiosGame.ArcXFL().TryOpen(path));
        }

        [Fact]
        public void ValkyriaDatRoundTripAndRefusals()
        {
            var files = MakeFolder("pack", out var folder);
            var arc = new GameRes.VALKYRIA.ArcDAT();
            arc.Pack(folder);
            var path = Path.Combine(dir, "pack.dat");
            var entries = arc.TryOpen(path);
            Assert.Equal(files.Keys.OrderBy(n => n), entries.Select(e => e.Name).OrderBy(n => n));
            foreach (var entry in entries)
                Assert.Equal(files[entry.Name], arc.Export(entry));

            // An index size that is no multiple of 268 gives an empty list.
            Corrupt(path, 0, BitConverter.GetBytes(268 * 2 - 1));
            // 268 * 2 - 1 = 535 is no multiple of 268, so TryOpen must return an empty list rather
            // than throw.
            Assert.Empty(new GameRes.VALKYRIA.ArcDAT().TryOpen(path));
            // An entry past the end of the file.
            arc.Pack(folder);
            // Pack rewrites pack.dat first, so only this field is bad; it sits 260 bytes after the
            // 4-byte index size.
            Corrupt(path, 4 + 260, BitConverter.GetBytes(100000));
            Assert.Throws<Exception>(() => new GameRes.VALKYRIA.ArcDAT().TryOpen(path));
        }

        [Fact]
        public void CdtPacksEveryEntryWithLzss()
        {
            var files = MakeFolder("pack", out var folder);
            // A name that fills the 16-byte field.
            File.WriteAllBytes(Path.Combine(folder, "sixteen-byte.txt"), files["sixteen-byte.txt"] = new byte[3]);
            var arc = new GameRes.Nejii.ArcCDT();
            arc.Pack(folder);
            var path = Path.Combine(dir, "pack.dat");
            var entries = arc.TryOpen(path);
            Assert.Equal(files.Keys.OrderBy(n => n), entries.Select(e => e.Name).OrderBy(n => n));
            foreach (var entry in entries)
            {
                Assert.True(entry.IsPacked);
                Assert.Equal(files[entry.Name], arc.Export(entry));
            }
            // repeat.txt is 6300 bytes, so its packed size must stay under 1575.
            Assert.True(entries.Single(e => e.Name == "repeat.txt").Size < files["repeat.txt"].Length / 4);

            var length = (int)new FileInfo(path).Length;
            // A directory offset past the end, then a wrong signature.
            Corrupt(path, length - 4, BitConverter.GetBytes(length + 1));
            // The int at length - 4 holds the directory offset; length + 1 points one byte past
            // the end of the file.
            Assert.Throws<Exception>(() => new GameRes.Nejii.ArcCDT().TryOpen(path));
            Corrupt(path, length - 12, BitConverter.GetBytes(0));
            Assert.Throws<Exception>(() => new GameRes.Nejii.ArcCDT().TryOpen(path));
        }

        [Fact]
        public void Ai6WinPacksCodedNamesAndLayerFolderUnpacked()
        {
            var files = MakeFolder("pack", out var folder);
            // Its LZSS form is as long as the file, so the file itself is stored.
            File.WriteAllBytes(Path.Combine(folder, "even.txt"), files["even.txt"] = Encoding.ASCII.GetBytes("abcdefabc"));
            var arc = new GameRes.Silky.ArcAI6Win();
            arc.Pack(folder);
            var path = Path.Combine(dir, "pack.arc");
            // The entry names must not appear as plain ASCII anywhere in the archive.
            Assert.DoesNotContain("repeat.txt", Encoding.ASCII.GetString(File.ReadAllBytes(path)));
            var entries = arc.TryOpen(path);
            Assert.Equal(files.Keys.OrderBy(n => n), entries.Select(e => e.Name).OrderBy(n => n));
            foreach (var entry in entries)
            {
                // Every entry is packed except even.txt, whose packed form saves nothing.
                Assert.Equal(entry.Name != "even.txt", entry.IsPacked);
                Assert.Equal(files[entry.Name], arc.Export(entry));
            }

            var layer = Path.Combine(dir, "layer");
            Directory.Move(folder, layer);
            var layerArc = new GameRes.Silky.ArcAI6Win();
            // Packing from a folder named layer must store every entry unpacked.
            layerArc.Pack(layer);
            var layerEntries = layerArc.TryOpen(Path.Combine(dir, "layer.arc"));
            Assert.All(layerEntries, e => Assert.False(e.IsPacked));
            Assert.Equal(files["noise.bin"], layerArc.Export(layerEntries.Single(e => e.Name == "noise.bin")));

            // An entry past the end of the file.
            Corrupt(path, 4 + 260 + 8, new byte[] { 0, 1, 0, 0 });
            // The corrupted archive is pack.arc, which was packed before the folder was moved.
            Assert.Throws<Exception>(() => new GameRes.Silky.ArcAI6Win().TryOpen(path));
        }

        [Fact]
        public void FpkPacksByFileListAndUnpacksZlc2()
        {
            var folder = Path.Combine(dir, "pack");
            Directory.CreateDirectory(folder);
            var plain = TestData.Noise(40);
            var text = Encoding.ASCII.GetBytes("zlc2 packed text, 29 bytes..");
            File.WriteAllBytes(Path.Combine(folder, "b.bin"), plain);
            File.WriteAllBytes(Path.Combine(folder, "a.zlc"), GameRes.SystemC.ArcFPK.ZLC2_Compress(text));
            Assert.Equal(TestData.Bytes("ZLC2", 3, (byte)0, "abc"), GameRes.SystemC.ArcFPK.ZLC2_Compress(Encoding.ASCII.GetBytes("abc")));
            // Without FileList.txt in the folder, Pack must throw.
            Assert.Throws<Exception>(() => new GameRes.SystemC.ArcFPK().Pack(folder));

            var names = new[] { "b.bin", "a.zlc" };
            // FileList.txt alternates lines: a name, then its stringHash in decimal.
            File.WriteAllLines(Path.Combine(folder, "FileList.txt"), names.SelectMany(n => new[] { n, GameRes.SystemC.ArcFPK.stringHash(n).ToString() }));
            var arc = new GameRes.SystemC.ArcFPK();
            arc.Pack(folder);
            var path = Path.Combine(dir, "pack.fpk");
            var entries = arc.TryOpen(path);

            // TryOpen must return the entries in ascending hash order, whatever order the list
            // gave.
            Assert.Equal(names.OrderBy(n => GameRes.SystemC.ArcFPK.stringHash(n)), entries.Select(e => e.Name));
            Assert.Equal(GameRes.SystemC.ArcFPK.stringHash("a.zlc"), entries.Single(e => e.Name == "a.zlc").hash);
            Assert.Equal(plain, arc.Export(entries.Single(e => e.Name == "b.bin")));
            Assert.Equal(text, arc.Export(entries.Single(e => e.Name == "a.zlc")));

            // A ZLC2 body with a back reference: "abc" then 6 bytes from 3 back.
            var zlc = new GameRes.SystemC.Entry { Offset = 0, Size = 14 };
            // Size 14 is the length of this whole file, so the entry covers the header as well as
            // the body.
            File.WriteAllBytes(path, new byte[] { 0x5A, 0x4C, 0x43, 0x32, 9, 0, 0, 0, 0x10, 0x61, 0x62, 0x63, 0x03, 0x03 });
            var single = new GameRes.SystemC.ArcFPK();
            // The file is a bare ZLC2 stream, not an archive, so TryOpen throws; Export still
            // decodes it through the hand-built entry.
            Assert.Throws<Exception>(() => single.TryOpen(path));
            Assert.Equal(Encoding.ASCII.GetBytes("abcabcabc"), single.Export(zlc));
        }

        [Fact]
        public void PkZipTakesTheEntryNameAndSize()
        {
            var path = Path.Combine(dir, "test.zip");
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                zip.PutNextEntry(new ZipEntry("dir/entry.txt"));
                var text = Encoding.ASCII.GetBytes("zipped text");
                zip.Write(text, 0, text.Length);
            }
            using (var zip = new ZipFile(path))
            {
                var entry = zip.GetEntry("dir/entry.txt");
                var pk = new GameRes.PkWare.PKZIP(entry);
                Assert.Same(entry, pk.NativeEntry);
                Assert.Equal("dir/entry.txt", pk.fileName);
                // 11 is the length of "zipped text".
                Assert.Equal(11u, pk.UnpackedSize);
                Assert.True(pk.IsPacked);
            }
        }
    }
}
