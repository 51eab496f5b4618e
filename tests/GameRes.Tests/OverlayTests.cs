/*
 * Feeds a NamePipeClient over an anonymous pipe and checks that each non-empty line raises one
 * event, carrying the leading digit as index and the rest as text, while an empty line raises
 * none.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using NamePipe;
using Xunit;

namespace GameRes.Tests
{
    public class OverlayTests
    {
        // End of stream makes the client exit the process, so the writing end stays open for the
        // life of the test process.
        static readonly AnonymousPipeServerStream server = new AnonymousPipeServerStream(PipeDirection.Out);

        [Fact]
        public void ClientPassesEachLineAsIndexAndText()
        {
            var client = new NamePipeClient();
            // The client's reader is swapped for the pipe's reading end, so the test writes to it
            // directly.
            client.reader = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle));
            var received = new BlockingCollection<string>();
            client.textEventHandle += (sender, args) => received.Add(args.index + ":" + args.translateText);
            client.startClient();

            var writer = new StreamWriter(server) { AutoFlush = true };
            // "2hello" gives index 2 and text "hello"; the empty line between the two lines raises
            // nothing.
            writer.Write("2hello\n\n3end\n");

            Assert.True(received.TryTake(out var first, 5000));
            Assert.Equal("2:hello", first);
            Assert.True(received.TryTake(out var second, 5000));
            Assert.Equal("3:end", second);
            // The pause gives the client time to raise an event for the empty line, had it done
            // so.
            Thread.Sleep(200);
            Assert.Empty(received);
        }
    }
}
