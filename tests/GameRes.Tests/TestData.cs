using System;
using System.IO;

namespace GameRes.Tests
{
    static class TestData
    {
        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "gameres-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // Bytes without repeats, the same on every run.
        public static byte[] Noise(int length)
        {
            var data = new byte[length];
            new Random(7).NextBytes(data);
            return data;
        }
    }
}
