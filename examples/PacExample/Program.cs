using System;
using System.IO;
using GameRes.AGE_SYSTEM;

namespace PacExample
{
    /// <summary>
    /// Packs the folder named on the command line into a .pac beside it, opens the .pac again and
    /// writes each entry into the folder "&lt;name&gt;_extracted" beside it.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: PacExample <folder>");
                return 1;
            }
            var folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            new ArcPAC().Pack(folder);

            var pacPath = folder + ".pac";
            var outFolder = folder + "_extracted";
            Directory.CreateDirectory(outFolder);
            var pac = new ArcPAC();
            foreach (var entry in pac.TryOpen(pacPath))
            {
                File.WriteAllBytes(Path.Combine(outFolder, entry.Name), pac.Export(entry));
                Console.WriteLine("{0} {1}", entry.Name, entry.Size);
            }
            Console.WriteLine("packed {0}, extracted into {1}", pacPath, outFolder);
            return 0;
        }
    }
}
