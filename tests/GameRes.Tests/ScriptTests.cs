/*
 * Builds small files in each script format, then checks that Export lists their text entries and
 * that Import writes edited entries back into buffer, with a second Export reading the result.
 * Export returns entry objects that the tests edit in place before Import. Some imports keep every
 * byte where it was, padding short text and cutting long text to the old length; others rebuild
 * the buffer and correct the lengths and offsets that point past the edit. Texts are encoded with
 * Gbk from TestData, and Sjis is code page 932.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static GameRes.Tests.TestData;

namespace GameRes.Tests
{
    public class ScriptTests : FolderTest
    {
        static readonly Encoding Sjis = Encoding.GetEncoding(932);

        /// <summary>
        /// The 16-bit length holds the payload length plus 4: "skipped" has 7 bytes, so its
        /// record's length is 11.
        /// </summary>
        static byte[] SrpRecord(ushort kind, ushort form, byte[] payload)
        {
            return Bytes((ushort)(payload.Length + 4), kind, form, payload);
        }

        [Fact]
        public void SrpPlainAndNamedRecords()
        {
            var lead = new byte[] { 0x81, 0x90, 0x83, 0xBF };
            var path = Write(dir, "a.srp", Bytes(4,
                SrpRecord(0, 0, Bytes("Hello")),
                SrpRecord(0, 1, Bytes("Bob,Hi there")),
                SrpRecord(0, 2, Bytes(lead, ",hello world,xyz")),
                SrpRecord(1, 0, Bytes("skipped"))));
            var srp = new GameRes.AGE_SYSTEM.ArcSRP(path);
            var texts = srp.Export(Gbk);
            // Form 0 is plain text, form 1 splits "name,text", and form 2 exports "hello w" from
            // its second field; the kind-1 record is not exported.
            Assert.Equal(new[] { "Hello", "Hi there", "hello w" }, texts.Select(t => t.text));
            Assert.True(texts[1].hasCharactor);
            Assert.Equal("Bob", texts[1].Charactor_Name);

            texts[0].text = "Hey";
            texts[1].text = "Yo";
            texts[1].Charactor_Name = "Al";
            texts[2].text = "HELLO WORLD";
            srp.Import();
            texts = srp.Export(Gbk);
            // In-place import pads with spaces to the old lengths 5 and 8, pads the name with a
            // zero byte to Bob's 3, and cuts "HELLO WORLD" to 7, leaving "orld,xyz" and the kind-1
            // record as they were.
            Assert.Equal(new[] { "Hey  ", "Yo      ", "HELLO W" }, texts.Select(t => t.text));
            Assert.Equal("Al\0", texts[1].Charactor_Name);
            Assert.EndsWith("HELLO World,xyz\u000b\0\u0001\0\0\0skipped", Encoding.ASCII.GetString(srp.buffer));
        }

        [Fact]
        public void AmuseDatImportsInPlaceAtFullLengthAndPadded()
        {
            // A 16-byte header, then records of a 4-byte id, text and a zero byte; the second
            // record is empty.
            var path = Write(dir, "a.dat", Bytes((byte)0x24, new byte[15], 1, "first", (byte)0, 2, (byte)0, 3, "second", (byte)0));
            var dat = new GameRes.AMUSE.ArcDAT(path);
            var texts = dat.Export(Gbk);
            Assert.Equal(new[] { "first", "", "second" }, texts.Select(t => t.text));
            Assert.Equal(new[] { 1, 2, 3 }, texts.Select(t => t.messageID));
            texts[0].text = "1st";
            // Import pads "1st" with spaces to the 5 bytes of "first".
            dat.Import();
            Assert.Equal("1st  ", dat.Export(Gbk)[0].text);

            dat = new GameRes.AMUSE.ArcDAT(path);
            dat.Export(Gbk)[0].text = "1st";
            dat.Import2();
            Assert.Equal(new[] { "1st", "", "second" }, dat.Export(Gbk).Select(t => t.text));
            // Import2 rebuilds the file: 16 header bytes, then 4 + 3 + 1 = 8, 4 + 0 + 1 = 5 and 4
            // + 6 + 1 = 11.
            Assert.Equal(16 + 8 + 5 + 11, dat.buffer.Length);

            dat = new GameRes.AMUSE.ArcDAT(path);
            texts = dat.Export(Gbk);
            texts[0].text = "1st";
            texts[2].text = "a much longer text";
            // Import3 pads with newlines instead, and cuts the long text to the 6 bytes that
            // "second" had.
            dat.Import3();
            Assert.Equal(new[] { "1st\n\n", "", "a much" }, dat.Export(Gbk).Select(t => t.text));
        }

        [Fact]
        public void InPlaceImportPadsShortTextAndCutsLongText()
        {
            var marker = Bytes((byte)0x40, Enumerable.Repeat((byte)0xFF, 8).ToArray());
            // Two records, each opened by the 0x40 marker: one with a name and a text, one with a
            // single text.
            var data = Bytes(0x524C5A00, 1, 0, 0,
                marker, (byte)0xFF, (byte)0, "Name", (byte)0, "Hello", (byte)0,
                marker, (byte)0, (byte)0x2A, (byte)1, "Only", (byte)0, new byte[28]);
            var rld = new GameRes.ExHIBIT.ArcRLD(Write(dir, "a.rld", data));
            var texts = rld.Export(Gbk);
            Assert.Equal(new[] { "Name", "Hello", "Only" }, texts.Select(t => t.text));

            texts[0].text = "N";
            texts[1].text = "Hello, world";
            // "N" is padded to four bytes and "Hello, world" cut to five, so the buffer length
            // does not change.
            rld.Import();
            Assert.Equal(data.Length, rld.buffer.Length);
            Assert.Equal(new[] { "N   ", "Hello", "Only" }, rld.Export(Gbk).Select(t => t.text));

            // The same header with 2 in place of 1 makes Export throw.
            Assert.Throws<Exception>(() => new GameRes.ExHIBIT.ArcRLD(Write(dir, "b.rld", Bytes(0x524C5A00, 2, 0, 0))).Export(Gbk));
        }

        [Fact]
        public void GscStringSection()
        {
            var strings = Bytes("line one", (byte)0, (byte)0, "two", (byte)0);
            // Nine 4-byte values make 36 bytes and "UNKN" 4 more, so the strings start at 40; the
            // empty string between them is not exported.
            var path = Write(dir, "a.gsc", Bytes(0, 0, 4, 0, strings.Length, 0, 0, 0, 0, "UNKN", strings, "rest"));
            var gsc = new GameRes.LiosGame.ArcGSC(path);
            var texts = gsc.Export(Gbk);
            Assert.Equal(new[] { "line one", "two" }, texts.Select(t => t.text));
            Assert.Equal(40, texts[0].position);
            texts[0].text = "LINE ONE";
            texts[1].text = "二";
            // "二" is two bytes in GBK, so it is padded with a space to the 3 bytes of "two".
            gsc.Import();
            Assert.Equal(new[] { "LINE ONE", "二 " }, gsc.Export(Gbk).Select(t => t.text));

            // A string section holding "x" with no terminator yields nothing; a header with no
            // data after it makes Export throw.
            Assert.Empty(new GameRes.LiosGame.ArcGSC(Write(dir, "b.gsc", Bytes(0, 0, 0, 0, 1, 0, 0, 0, 0, "x"))).Export(Gbk));
            Assert.Throws<Exception>(() => new GameRes.LiosGame.ArcGSC(Write(dir, "c.gsc", Bytes(0, 0, 0, 0, 0, 0, 0, 0, 0))).Export(Gbk));
        }

        [Fact]
        public void NekoAdvScriptTextAfterMarker()
        {
            var marker = Sjis.GetBytes("[テキスト表示]");
            // 14 is the byte length of the marker in code page 932: two brackets and six
            // double-byte characters. After it, "ab" with length 2 is passed over, and "text" with
            // length 5 counts its terminator.
            var path = Write(dir, "a.bin", Bytes("NEKOSDK_ADVSCRIPT2", 14, marker, 2, "ab", 5, "text", (byte)0, new byte[40]));
            var parser = new GameRes.NEKOSDK.ArcAdvScript2Parser(path);
            var texts = parser.Export(Gbk);
            Assert.Equal(new[] { "text" }, texts.Select(t => t.text));
            // maxlength is the 5 from the file less the terminator.
            Assert.Equal(4, texts[0].maxlength);
            texts[0].text = "TEXT";
            parser.Import();
            Assert.Equal("TEXT", parser.Export(Gbk)[0].text);

            // A different signature, or the right one with nothing after it, makes Export throw.
            Assert.Throws<Exception>(() => new GameRes.NEKOSDK.ArcAdvScript2Parser(Write(dir, "b.bin", Bytes("NEKOSDK_ADVSCRIPT1", new byte[60]))).Export(Gbk));
            Assert.Throws<Exception>(() => new GameRes.NEKOSDK.ArcAdvScript2Parser(Write(dir, "c.bin", Bytes("NEKOSDK_ADVSCRIPT2"))).Export(Gbk));
        }

        static byte[] NejiiRecord(byte flag, string name)
        {
            // Each record is one flag byte and a 143-byte name field filled with zeros, 144 bytes
            // in all.
            var field = new byte[143];
            Encoding.ASCII.GetBytes(name).CopyTo(field, 0);
            return Bytes(flag, field);
        }

        [Fact]
        public void NejiiBinPadsWithZeros()
        {
            // Flags 0x64 and 0x69 are exported and 0x10 is not.
            var path = Write(dir, "a.bin", Bytes(NejiiRecord(0x64, "alpha"), NejiiRecord(0x10, "ignored"), NejiiRecord(0x69, "beta"), "tail"));
            var bin = new GameRes.Nejii.ArcBIN(path);
            var texts = bin.Export(Gbk);
            Assert.Equal(new[] { "alpha", "beta" }, texts.Select(t => t.text));
            texts[0].text = "A";
            texts[1].text = "贝塔";
            bin.Import();
            Assert.Equal(new[] { "A", "贝塔" }, bin.Export(Gbk).Select(t => t.text));
            // Byte 3 held the "p" of "alpha"; import fills the rest of the field with zeros, not
            // spaces.
            Assert.Equal(0, bin.buffer[3]);
        }

        static byte[] BigEndian16(int value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Opcode 240, a 16-bit big-endian size of text length plus 3, type 2, a 16-bit length,
        /// then the text.
        /// </summary>
        static byte[] PushString(string text)
        {
            return Bytes((byte)240, BigEndian16(text.Length + 3), (byte)2, BigEndian16(text.Length), text);
        }

        [Fact]
        public void PsbStringPushes()
        {
            var longText = new string('x', 0x200);
            // The leading 12 matches the 12 header bytes in front of the code. Other 240 pushes
            // are of types 1 and 3, a 241 opcode carries two bytes, and "none" is followed by
            // opcode 16.
            var path = Write(dir, "a.psb", Bytes(BigEndian16(12), new byte[10],
                PushString("hello"), (byte)240, BigEndian16(5), (byte)1, 7, PushString("none"), (byte)16,
                (byte)241, BigEndian16(2), (byte)0xAA, (byte)0xBB, PushString(longText), (byte)240, BigEndian16(3), (byte)3, (byte)0, (byte)0));
            var psb = new GameRes.VAAndroid.ArcPSB(path);
            var texts = psb.Export(Gbk);
            // Only "hello" and the 0x200-character string are exported; "none" is not.
            Assert.Equal(new[] { "hello", longText }, texts.Select(t => t.text));
            texts[0].text = "你好";
            texts[1].text = new string('y', 0x200);
            psb.Import();
            // "你好" is 4 bytes in GBK, padded with a space to the 5 of "hello"; the long text keeps
            // its length.
            Assert.Equal(new[] { "你好 ", new string('y', 0x200) }, psb.Export(Gbk).Select(t => t.text));
        }

        [Fact]
        public void SdtTextsNamesAndChoices()
        {
            var plain = Bytes((byte)0,
                (byte)0x8F, (byte)0xF5, (byte)0xFF, (byte)0xF1, "Name", (byte)0,
                (byte)0xFE, (byte)0xF1, (byte)0xEE, (byte)0xEE, 0, "Text", (byte)0,
                (byte)0xFB, (byte)0xF1, new byte[6] { 1, 2, 3, 4, 5, 6 }, (byte)0xFF, (byte)0xF1, "Rname", (byte)0,
                (byte)0xE3, (byte)0xF1, -1, (byte)1, "ChoiceA", (byte)0, (byte)1, "ChoiceB", (byte)0, (byte)0, new byte[4]);
            // Every byte of the file is XORed with 0xFF, so the parser has to undo that before it
            // can read opcodes.
            var coded = plain.Select(b => (byte)(b ^ 0xFF)).ToArray();
            var sdt = new GameRes.VALKYRIA.ArcSDT(Write(dir, "a.sdt", coded));
            var texts = sdt.Export(Gbk);
            // The two choices follow one 0xE3 opcode; the second is typed SelEXSet and the message
            // text MSGWNDTEXT.
            Assert.Equal(new[] { "Name", "Text", "Rname", "ChoiceA", "ChoiceB" }, texts.Select(t => t.text));
            Assert.Equal(GameRes.VALKYRIA.MICO_OP.SelEXSet, texts[4].type);
            Assert.Equal(GameRes.VALKYRIA.MICO_OP.MSGWNDTEXT, texts[1].type);

            foreach (var text in texts)
                text.text = text.text.ToUpper();
            // Upper-casing keeps every length, so the entries go back as they are.
            sdt.Import();
            Assert.Equal(new[] { "NAME", "TEXT", "RNAME", "CHOICEA", "CHOICEB" }, sdt.Export(Gbk).Select(t => t.text));
        }

        // Header: one offset and one value; the bytecode starts at 16. The Skip (0x32) has a
        // 16-bit offset to the last text and a second 16-bit operand.
        static byte[] MesFile()
        {
            // Bytecode offsets from 16: 0x14 with 27 points to 43, the 0x19; 0x15 with 5 points to
            // 21, the first 0x0A; the Skip at 50 points to 16 + 39 = 55, the last 0x0A.
            return Bytes(1, 1, 0, 0,
                (byte)0x14, new byte[] { 0, 0, 0, 27 },
                (byte)0x0A, (byte)0x41, (byte)0xC4, (byte)0xE3, (byte)0,
                (byte)0x15, new byte[] { 0, 0, 0, 5 },
                (byte)0x0B, Gbk.GetBytes("名前"), (byte)0,
                (byte)0x33, Gbk.GetBytes("原文"), (byte)0,
                (byte)0x19, 0,
                (byte)0x36, (byte)0,
                (byte)0x32, new byte[] { 0, 39, 0, 5 },
                (byte)0x0A, Gbk.GetBytes("你"), (byte)0);
        }

        [Fact]
        public void MesImportRebuildsAndRepairsOffsets()
        {
            var mes = new GameRes.Silky.ArcMes(Write(dir, "a.mes", MesFile()));
            var texts = mes.Export(Gbk);
            // The first 0x0A text's stored bytes 0x41, 0xC4, 0xE3 export as the GBK reading of
            // 0x82, 0x67, 0xC4, 0xE3; 0x0B text goes to str_uncrypt_group and 0x33 text to
            // str_raw_group.
            Assert.Equal(new[] { Gbk.GetString(new byte[] { 0x82, 0x67, 0xC4, 0xE3 }), "你" }, texts.Select(t => t.text));
            Assert.Equal(new[] { "名前" }, mes.str_uncrypt_group.Select(t => t.text));
            Assert.Equal(new[] { "原文" }, mes.str_raw_group.Select(t => t.text));

            texts[0].text = "很长的新文本";
            mes.str_raw_group[0].text = "新";
            // The new text grows the first 0x0A string by 9 bytes, while "新" is padded with spaces
            // to the 4 bytes of "原文".
            mes.Import();
            Assert.Equal(new[] { "很长的新文本", "你" }, mes.Export(Gbk).Select(t => t.text));
            Assert.Equal(new[] { "新  " }, mes.str_raw_group.Select(t => t.text));
            // After the rebuild every offset still lands on its opcode.
            Assert.Equal(new byte[] { 0x19, 0x0A, 0x0A }, mes.offset_group.Select(o => mes.buffer[o.value]));
            // The Skip now sits 9 bytes from the end, and its offset moves from 39 to 48 by the
            // same 9 bytes.
            Assert.Equal(new byte[] { 0x32, 0, 39 + 9, 0, 5 }, mes.buffer.Skip(mes.buffer.Length - 9).Take(5));
        }

        [Fact]
        public void MesInPlaceImportsAndOldHeader()
        {
            var mes = new GameRes.Silky.ArcMes(Write(dir, "a.mes", MesFile()));
            mes.Export(Gbk)[0].text = "AB";
            // ImportOLD writes at 22, the first text byte, padding "AB" to the 3 stored bytes with
            // a space.
            mes.ImportOLD();
            Assert.Equal("AB ", Encoding.ASCII.GetString(mes.buffer, 22, 3));

            mes = new GameRes.Silky.ArcMes(Write(dir, "a.mes", MesFile()));
            mes.Export(Gbk)[0].text = "ABC";
            // ImportDecrypt leaves two bytes and zero-fills the rest of the slot up to and
            // including the old terminator at 25.
            mes.ImportDecrypt();
            Assert.Equal(new byte[] { 0xA3, 0xC1, 0, 0 }, mes.buffer.Skip(22).Take(4));

            // The old header has three values, so bytecode begins at 12 and its one offset
            // resolves to 12.
            var old = new GameRes.Silky.ArcMes(Write(dir, "b.mes", Bytes(1, 5, 0, (byte)0x1A, new byte[] { 0, 0, 0, 0 }, (byte)0x0A, Gbk.GetBytes("旧文"), (byte)0, (byte)0x32, 0)));
            Assert.Equal(new[] { "旧文" }, old.ExportOLD(Gbk).Select(t => t.text));
            Assert.Equal(12u, old.offset_group.Single().value);
        }

        [Fact]
        public void TxdRebuildsTextAndPointerFiles()
        {
            var text = Write(dir, "a.txd", Encoding.UTF8.GetBytes("HelloWorld"));
            // After the magic and count come records of id, offset and length: id 7 at 5 for 5
            // bytes, and id 3 at 0 for 5 bytes.
            var ptr = Write(dir, "a.ptr", Bytes(0x20525450, 2, 0, 0, 7, 5, 5, 3, 0, 5));
            var txd = new GameRes.SystemC.ArcTXD(text, ptr);
            var texts = txd.Export();
            Assert.Equal(new[] { "Hello", "World" }, texts.Select(t => t.text));
            // Entries come out in offset order, each keeping its id.
            Assert.Equal(new[] { 3, 7 }, texts.Select(t => t.messageID));
            texts[1].text = "Welt, größer";
            // "Welt, größer" has two 2-byte UTF-8 characters; the text file is rebuilt, and the
            // pointer records are changed so that a second Export gets the same ids and texts.
            txd.Import();
            Assert.Equal("HelloWelt, größer", Encoding.UTF8.GetString(txd.buffer));
            texts = txd.Export();
            Assert.Equal(new[] { "Hello", "Welt, größer" }, texts.Select(t => t.text));
            Assert.Equal(new[] { 3, 7 }, texts.Select(t => t.messageID));

            // A pointer file without the pointer magic makes Export throw.
            Assert.Throws<Exception>(() => new GameRes.SystemC.ArcTXD(text, text).Export());
        }

        [Fact]
        public void SnrMarksTextLinesAndPacksThemAgain()
        {
            var script = Encoding.UTF8.GetBytes("a\n\\text\nHello\n\\endtext\nb");
            // The older raw16 form of a MessagePack string.
            var snr = new GameRes.Unity.ArcSNR(Write(dir, "a.snr", Bytes((byte)0xDA, BigEndian16(script.Length), script)));
            var lines = snr.Export(Encoding.UTF8);
            Assert.Equal(new[] { "a", "\\text", "Hello", "\\endtext", "b" }, lines.Select(l => l.src));
            // Only lines between \text and \endtext are flagged as text.
            Assert.Equal(new[] { false, false, true, false, false }, lines.Select(l => l.isText));

            lines[2].src = "Bonjour";
            snr.Import();
            // The new script is 26 bytes, so Import writes a MessagePack fixstr header, 0xA0 | 26,
            // instead of str16.
            Assert.Equal(0xA0 | 26, snr.buffer[0]);
            Assert.Equal(new[] { "a", "\\text", "Bonjour", "\\endtext", "b" }, snr.Export(Encoding.UTF8).Select(l => l.src));
        }

        static byte[] Pascal(string text)
        {
            // A 4-byte length followed by the text's code page 932 bytes.
            var bytes = Sjis.GetBytes(text);
            return Bytes(bytes.Length, bytes);
        }

        static byte[] ExField(int type, string name)
        {
            // A field: its type, its name and two zero values; type 3 holds strings and type 1
            // numbers.
            return Bytes(type, Pascal(name), 0, 0);
        }

        [Fact]
        public void ExTableStringsWithAddresses()
        {
            var fields = Bytes(3, ExField(3, "id"), ExField(3, "text"), ExField(1, "num"));
            // Three fields and two rows, with each cell written as its type then its value.
            var table = Bytes(3, 2,
                3, Pascal("r1"), 3, Pascal("台詞一"), 1, 5,
                3, Pascal("r2"), 3, Pascal("台詞二"), 1, 6);
            var body = Bytes(Pascal("テーブル"), fields, table);
            // A tree block whose root is a leaf named "text" holding a string.
            var leaf = Bytes(Pascal("text"), Pascal("葉の台詞"));
            // The tree block holds its name, the root name, the values 1 and 3, the leaf's byte
            // length, the leaf and a closing 0.
            var tree = Bytes(Pascal("ツリー"), Pascal("root"), 1, 3, leaf.Length, leaf, 0);
            // Two blocks, types 4 and 6, each with its byte length in front of it.
            var data = Bytes(4, body.Length, body, 6, tree.Length, tree);

            var ex = new WindowsFormsApplication1.Archive.AliceSoft.ArcEx();
            // The data is zlib-packed and then mapped through the inverse table, so TryOpen must
            // map each byte through ex_decode_table and inflate the result.
            var coded = Zlib(data).Select(b => ex.ex_decode_table_inv[b]).ToArray();
            // The sizes after "DATA" are the coded length and then the unpacked length.
            var path = Write(dir, "a.ex", Bytes("HEAD", 32, "EXTF", 0, 2, "DATA", coded.Length, data.Length, coded));

            Assert.Equal(data, ex.TryOpen(path));
            var parsed = ex.ex_read(ex.decompressBuffer);
            Assert.Equal("テーブル", parsed.blocks[0].name);
            // String cells from the text column and the tree leaf are collected; r1 and r2 from
            // the id column are not.
            Assert.Equal(new[] { "台詞一", "台詞二", "葉の台詞" }, ex.columnString);
            Assert.Equal("ツリー", ex.extraInformation[2].MasterNode);
            var extra = ex.extraInformation[1];
            // Address and MaxLength locate the cell's code page 932 bytes inside the unpacked
            // data, and MasterNode names the block that holds it.
            Assert.Equal("台詞二", Sjis.GetString(data, (int)extra.Address, extra.MaxLength));
            Assert.Equal("テーブル", extra.MasterNode);

            // A header that starts "HEAX" instead of "HEAD" makes TryOpen throw.
            Assert.Throws<Exception>(() => new WindowsFormsApplication1.Archive.AliceSoft.ArcEx().TryOpen(Write(dir, "b.ex", Bytes("HEAX", 32, "EXTF", 0, 1, "DATA", 0, 0))));
        }
    }
}
