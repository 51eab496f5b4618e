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
    }
}
