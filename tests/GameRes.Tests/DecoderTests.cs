/*
 * Checks decoders and encoders by round trips or by outputs worked out from the input: the ANIM
 * dat key-chained cipher, Unity Rijndael string, binary and PSM helpers and the counting crypto
 * streams, the AliceSoft AI2 container and string shift, a PurpleSoftware LZSS script dump,
 * grey-scale thresholding, Silky AKB delta coding, image byte helpers and full-width conversion.
 * Inputs are laid out byte by byte with the TestData helpers and written into the per-test folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static GameRes.Tests.TestData;

namespace GameRes.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one at a time; the Ps3 test changes the process's current
    /// directory, which other tests in the collection must not see.
    /// </summary>
    [Collection("current folder")]
    public class DecoderTests : FolderTest
    {

        [Fact]
        public void AnimDatDecryptUndoesEncryptAcrossKeyChanges()
        {
            // The key is 13, 26, ... 208; Encrypt changes the key passed by ref as it goes, so the
            // header keeps a copy of the original.
            var plain = Noise(100);
            var key = Enumerable.Range(1, 16).Select(i => (byte)(i * 13)).ToArray();
            var header = Bytes("ANIM", key);
            var keyCopy = (byte[])key.Clone();
            var coded = GameRes.Anim.ArcDat.Encrypt(ref plain, ref keyCopy);
            Assert.NotEqual(key, keyCopy);

            // Decrypt reads the key after "ANIM" and must change it the same way to undo the whole
            // body.
            var file = Bytes(header, coded);
            Assert.Equal(plain, GameRes.Anim.ArcDat.Decrypt(ref file));
        }

        [Fact]
        public void UnityRijndaelStringsDataAndPsm()
        {
            var coded = GameRes.Unity.ArcDSM.EncryptString("台詞 text", "secret");
            Assert.Equal("台詞 text", Encoding.UTF8.GetString(GameRes.Unity.ArcDSM.DecryptString(coded, "secret")));
            // A wrong password fails with a CryptographicException or a subclass of it, as
            // ThrowsAny allows.
            Assert.ThrowsAny<CryptographicException>(() => GameRes.Unity.ArcDSM.DecryptString(coded, "wrong"));

            Assert.Equal("もぐら", GameRes.Unity.ArcMogura.DecryptString(GameRes.Unity.ArcMogura.EncryptString("もぐら")));
            var data = Noise(40);
            // 40 bytes are padded up to the next 16-byte block, 48.
            var packed = GameRes.Unity.ArcMogura.EncryptBin(data);
            Assert.Equal(48, packed.Length);
            Assert.Equal(data, GameRes.Unity.ArcMogura.DecryptBin(packed));

            // EncryptPSM turns the first byte 200 into 44; DecryptPSM of the same array yields the
            // original three bytes.
            var image = new byte[] { 200, 1, 2 };
            Assert.Equal(44, GameRes.Unity.ArcDSM.EncryptPSM(image)[0]);
            Assert.Equal(new byte[] { 200, 1, 2 }, GameRes.Unity.ArcDSM.DecryptPSM(image));
        }

        [Fact]
        public void UnityCryptoStreamsCountPlainBytes()
        {
            // Rijndael.Create uses 16-byte blocks by default, so the 10 plain bytes below encrypt
            // to one padded block when the stream is disposed.
            var aes = Rijndael.Create();
            var output = new MemoryStream();
            using (var stream = new GameRes.Unity.OutputCryptoStream(output, aes.CreateEncryptor()))
            {
                stream.Write(0x12345678);
                stream.Write((short)0x0102);
                stream.Write((byte)9);
                stream.Write(new byte[] { 7, 8, 9 });
                // Total_byte counts plain bytes written: int 4, short 2, byte 1, array 3.
                Assert.Equal(10, stream.Total_byte);
            }
            var coded = output.ToArray();
            Assert.Equal(16, coded.Length);

            // Decrypting stops after the 10 plain bytes even though 16 are asked for, with the int
            // and short read back low byte first.
            using (var stream = new GameRes.Unity.InputCryptoStream(new MemoryStream(coded), aes.CreateDecryptor()))
            {
                var plain = new byte[16];
                Assert.Equal(10, stream.Read(plain, 0, 16));
                Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, 2, 1, 9, 7, 8, 9 }, plain.Take(10));
            }
        }

        [Fact]
        public void AinUnpacksAi2AndCodesStrings()
        {
            // 500 bytes of repeated text; the header holds "AI2\0", a zero, the unpacked length
            // and the packed length, then the zlib data.
            var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("CODE FUNC ", 50)));
            var packed = Zlib(data);
            var path = Write(dir, "a.ain", Bytes("AI2\0", 0, data.Length, packed.Length, packed));
            Assert.Equal(data, WindowsFormsApplication1.Archive.AliceSoft.ArcAin.TryOpen(path));

            // Declaring one byte more than inflates, or a different signature below, makes TryOpen
            // throw.
            var shortData = Write(dir, "b.ain", Bytes("AI2\0", 0, data.Length + 1, packed.Length, packed));
            Assert.Throws<Exception>(() => WindowsFormsApplication1.Archive.AliceSoft.ArcAin.TryOpen(shortData));
            var other = Write(dir, "c.ain", Bytes("AI1\0", 0, data.Length, packed.Length, packed));
            Assert.Throws<Exception>(() => WindowsFormsApplication1.Archive.AliceSoft.ArcAin.TryOpen(other));

            // Each byte is raised by 96 plus its index, so 'm' at 0 gains 96 and 'e' at 1 gains
            // 97; the decrypt call takes that back off.
            var text = Encoding.ASCII.GetBytes("message");
            WindowsFormsApplication1.Archive.AliceSoft.ArcAin.AliceSoftEncryptString(ref text, text.Length);
            Assert.Equal((byte)('m' + 96), text[0]);
            Assert.Equal((byte)('e' + 1 + 96), text[1]);
            WindowsFormsApplication1.Archive.AliceSoft.ArcAin.AliceSoftDecryptString(ref text, text.Length);
            Assert.Equal("message", Encoding.ASCII.GetString(text));
        }

        [Fact]
        public void Ps3ScriptWritesTheUnpackedScript()
        {
            const uint key = 0x12345678;
            // With key 0x12345678: 0x12 plus 0x2468ACF gives a low byte of 0xE1, and 0x123 % 5 + 1
            // gives a shift of 2.
            byte x = unchecked((byte)((key >> 24) + (key >> 3)));
            int shift = (int)((key >> 20) % 5) + 1;
            // Literals "ABCD", a reference to them (window offset 0x7DF, 4 bytes), then "E".
            var lzss = new byte[] { 0x2F, (byte)'A', (byte)'B', (byte)'C', (byte)'D', 0xDF, 0xE2, (byte)'E' };
            // Each LZSS byte is rotated left by 2, XORed with 0xE1 and raised by 0x7C, so the
            // reader has to subtract, XOR and rotate right to get the stream back.
            var coded = lzss.Select(t => (byte)(((byte)(t << shift | t >> (8 - shift)) ^ x) + 0x7C)).ToArray();
            // The 9 matches the nine bytes that ABCDABCDE unpacks to.
            var path = Write(dir, "a.ps2", Bytes("PS2A", 0x30, 0, key, 0, 0, 0, 0, 0, coded.Length, 9, 0, coded));

            // tryOpen writes tempPs3SCript.txt to the current directory, so the test points that
            // at its folder and restores it in finally, even when the check fails.
            var current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                new WindowsFormsApplication1.Archive.purplesoftware.ps3Script().tryOpen(path);
                Assert.Equal("ABCDABCDE", File.ReadAllText(Path.Combine(dir, "tempPs3SCript.txt")));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        [Fact]
        public void ImageProcessBinarisesAtTheComputedThreshold()
        {
            using (var image = new Bitmap(4, 2))
            {
                for (int i = 0; i < 4; i++)
                {
                    image.SetPixel(i, 0, Color.FromArgb(200, 100, 50));
                    image.SetPixel(i, 1, Color.FromArgb(20, 20, 20));
                }
                // Grey-scaling turns the top row's (200, 100, 50) into 124 on each channel, while
                // the bottom row stays at 20.
                GameRes.ImageProcess.ImageProcess.ToGrey(image);
                Assert.Equal(124, image.GetPixel(0, 0).G);
                // The threshold settles midway between the two grey levels: (124 + 20) / 2 = 72.
                int threshold = GameRes.ImageProcess.ImageProcess.IterativeThreshold(image);
                Assert.Equal(72, threshold);
                // Pixels above the threshold become white and those below it black.
                GameRes.ImageProcess.ImageProcess.Thresholding(threshold, image);
                Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), image.GetPixel(3, 0).ToArgb());
                Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), image.GetPixel(3, 1).ToArgb());
            }
            // One colour only: the threshold is that value.
            using (var blank = new Bitmap(2, 2))
            {
                // A new Bitmap has every pixel at zero, so the only level is 0.
                Assert.Equal(0, GameRes.ImageProcess.ImageProcess.IterativeThreshold(blank));
            }
        }

        /// <summary>
        /// A 14-byte file header plus a 40-byte info header puts the pixels at 54: signature, file
        /// size, reserved, pixel offset, then header size, width, height, one plane, 24 bits per
        /// pixel, compression, image size and four zero fields.
        /// </summary>
        static byte[] Bmp(int width, int height, byte[] pixels, int compression = 0)
        {
            return Bytes((short)0x4D42, 54 + pixels.Length, 0, 54,
                40, width, height, (short)1, (short)24, compression, pixels.Length, 0, 0, 0, 0, pixels);
        }

        [Fact]
        public void AkbHoldsDeltaCodedPixels()
        {
            // Two bottom-up rows of four 3-byte pixels.
            var pixels = Enumerable.Range(0, 24).Select(i => (byte)(i * i)).ToArray();
            // Pixel byte i is i*i, so the bottom row holds bytes 0 to 11 and the top row bytes 12
            // to 23, each 12 bytes long and needing no padding. ArcAKB writes image.akb beside the
            // BMP.
            var path = Write(dir, "image.bmp", Bmp(4, 2, pixels));
            new GameRes.Silky.ArcAKB(path);

            // The AKB header keeps width at 24 and height at 28, and the LZSS body starts at 32.
            var akb = File.ReadAllBytes(Path.Combine(dir, "image.akb"));
            Assert.Equal(0x20424B41, BitConverter.ToInt32(akb, 0));
            Assert.Equal(4, BitConverter.ToInt32(akb, 24));
            Assert.Equal(2, BitConverter.ToInt32(akb, 28));
            var body = new byte[24];
            using (var lzss = new GameRes.LzssStream(new MemoryStream(akb, 32, akb.Length - 32), System.IO.Compression.CompressionMode.Decompress))
                lzss.Read(body, 0, 24);

            // The top row is stored as it is, less the pixel to its left; the row below it less
            // the row above.
            var top = pixels.Skip(12).ToArray();
            var bottom = pixels.Take(12).ToArray();
            var expected = new byte[24];
            for (int i = 0; i < 12; i++)
            {
                // Example: top[3] = 225 and top[0] = 144, giving 81; bottom[0] = 0 less top[0] =
                // 144 wraps to 112.
                expected[12 + i] = (byte)(top[i] - (i < 3 ? 0 : top[i - 3]));
                expected[i] = (byte)(bottom[i] - top[i]);
            }
            Assert.Equal(expected, body);

            // One-pixel rows, each padded to four bytes in the BMP and stored without padding.
            new GameRes.Silky.ArcAKB(Write(dir, "narrow.bmp", Bmp(1, 2, new byte[] { 9, 8, 7, 0, 1, 2, 3, 0 })));
            // The BMP's first row, 9 8 7, is the bottom one and 1 2 3 the top; stored as 9-1, 8-2,
            // 7-3, then 1 2 3, six bytes in all.
            akb = File.ReadAllBytes(Path.Combine(dir, "narrow.akb"));
            using (var lzss = new GameRes.LzssStream(new MemoryStream(akb, 32, akb.Length - 32), System.IO.Compression.CompressionMode.Decompress))
                Assert.Equal(6, lzss.Read(body, 0, 24));
            Assert.Equal(new byte[] { 8, 6, 4, 1, 2, 3 }, body.Take(6));

            // Compression 1 is refused.
            var rle = Write(dir, "rle.bmp", Bmp(4, 2, pixels, 1));
            Assert.Throws<Exception>(() => new GameRes.Silky.ArcAKB(rle));
        }

        [Fact]
        public void ImageBytesAreNamedByTheirFormat()
        {
            byte[] png;
            using (var image = new Bitmap(2, 2))
            {
                var stream = new MemoryStream();
                image.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }
            // The test does not make the out subfolder; the returned path gains the extension of
            // the detected format, .png.
            var file = GameRes.Silky.ArcAKB.CreateImageFromBytes(Path.Combine(dir, "out", "picture"), png);
            Assert.Equal(Path.Combine(dir, "out", "picture.png"), file);
            Assert.Equal(png, File.ReadAllBytes(file));
            Assert.Equal(ImageFormat.Png, GameRes.Silky.ArcAKB.BytesToImage(png).RawFormat);
            Assert.NotEmpty(GameRes.Silky.ArcAKB.ImageToBytes(GameRes.Silky.ArcAKB.BytesToImage(png)));
        }

        [Fact]
        public void Dbc2SbcWidthConversions()
        {
            // The 95 printable ASCII characters, 32 to 126; space maps to U+3000 and the rest to
            // their full-width forms, so 'A' at index 33 becomes 'Ａ', and ToDBC maps them all
            // back.
            var ascii = new string(Enumerable.Range(32, 95).Select(c => (char)c).ToArray());
            var wide = WindowsFormsApplication1.DBC2SBC.ToSBC(ascii);
            Assert.Equal('\u3000', wide[0]);
            Assert.Equal('Ａ', wide['A' - 32]);
            Assert.Equal(ascii, WindowsFormsApplication1.DBC2SBC.ToDBC(wide));
            // Characters outside that range, here CJK and a tab, pass through unchanged.
            Assert.Equal("漢字\t", WindowsFormsApplication1.DBC2SBC.ToSBC("漢字\t"));

            Assert.True(WindowsFormsApplication1.DBC2SBC.IsNumAndEnCh("abc123"));
            // Only letters and digits pass, so a space fails, and an empty string is false.
            Assert.False(WindowsFormsApplication1.DBC2SBC.IsNumAndEnCh("abc 123"));
            Assert.False(WindowsFormsApplication1.DBC2SBC.IsNumAndEnCh(""));
        }
    }
}
