// Stand-in for the program that hooks a game's text and sends each translation to the overlay
// (WPFTranslatorWindow), which is not in this repository. It serves the named pipe "testpipe",
// waits for the overlay to connect, and sends each line typed on standard input as it is:
// "<digit><text>", where 1, 2 and 3 set the three texts, 4 hides the window, 5 shows it and 6
// closes it. End of input closes the pipe, and the overlay exits with it.
using System;
using System.IO;
using System.IO.Pipes;

namespace PipeServer
{
    class Program
    {
        static void Main()
        {
            using (var server = new NamedPipeServerStream("testpipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Console.WriteLine("Waiting for the overlay on pipe \"testpipe\"...");
                server.WaitForConnection();
                Console.WriteLine("Connected. Type lines such as 1hello; end input to close.");
                using (var writer = new StreamWriter(server) { AutoFlush = true })
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        writer.WriteLine(line);
                    }
                }
            }
        }
    }
}
