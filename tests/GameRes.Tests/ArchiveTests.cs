using System;
using System.IO;
using System.Linq;
using System.Text;
using GameRes;
using Xunit;

namespace GameRes.Tests
{
    public class ArchiveTests : IDisposable
    {
        readonly string dir = TestData.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PacRoundTripRotatesMessageBytes()
        {
            var folder = Path.Combine(dir, "data");
            Directory.CreateDirectory(folder);
            var plain = Encoding.ASCII.GetBytes("plain file bytes");
            // A message entry: count 1, then a record whose length counts 4 bytes beyond its payload.
            var message = new byte[] { 1, 0, 0, 0, 6, 0, 0x50, 0x00, 0x14, 0x00, 0x12, 0x34, 0x56, 0x78 };
            BitConverter.GetBytes((short)6).CopyTo(message, 4);
            BitConverter.GetBytes(1310800u).CopyTo(message, 6);
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), plain);
            File.WriteAllBytes(Path.Combine(folder, "msg.bin"), message);

            var pac = new GameRes.AGE_SYSTEM.ArcPAC();
            pac.Pack(folder);
            var packed = File.ReadAllBytes(Path.Combine(dir, "data.pac"));
            Assert.Equal(7 + 60 * 2, BitConverter.ToInt32(packed, 3));
            Assert.Contains("21-43-56-78", BitConverter.ToString(packed));

            var entries = pac.TryOpen(Path.Combine(dir, "data.pac"));
            Assert.Equal(new[] { "a.bin", "msg.bin" }, entries.Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(plain, pac.Export(entries.Single(e => e.Name == "a.bin")));
            Assert.Equal(message, pac.Export(entries.Single(e => e.Name == "msg.bin")));
        }
    }
}
