/*
 * Connects to a local named pipe called "testpipe" and turns each incoming text line into an
 * update event. NamePipeClientConnect must succeed, setting connected and reader, before
 * startClient runs, because the read loop uses reader directly. The loop runs on a thread-pool
 * thread, so subscribers are called off the UI thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Security.Principal;

namespace NamePipe {
    public class TextArgs : EventArgs
    {
        public int index;
        public String translateText;
    }

    public delegate void updateTextEventHandler(object sender, TextArgs args);

    class NamePipeClient
    {
        public NamedPipeClientStream pipeClient;
        public StreamReader reader;
        public bool connected = false;
        private updateTextEventHandler textHandle;
        /// <summary>
        /// One TextArgs instance is reused for every line, so a handler must read its fields before
        /// it returns.
        /// </summary>
        TextArgs tempArgs = new TextArgs();

        public event updateTextEventHandler textEventHandle {
            add { textHandle += value; }
            remove { textHandle -= value; }
        }

        /// <summary>
        /// Waits up to 5000 ms for "testpipe" on the local machine. On any failure connected is
        /// false and reader stays unset.
        /// </summary>
        public void NamePipeClientConnect()
        {
            try {
                pipeClient = new NamedPipeClientStream("localhost", "testpipe",
                                                        PipeDirection.InOut, PipeOptions.Asynchronous,
                                                        TokenImpersonationLevel.None);
                
                pipeClient.Connect(5000);
                reader = new StreamReader(pipeClient);
                connected = true;
            }
            catch (Exception )
            {
                connected = false;
            }
        }  

        public void startClient()
        {
            ThreadPool.QueueUserWorkItem((e) => {
                while (true) {
                    // ReadLine returns null once the server end closes the pipe, and that ends the
                    // whole process with exit code 2.
                    var text = reader.ReadLine();
                    if (text == null) {
                        Environment.Exit(2);
                    } 
                    if (!text.Equals("")) {
                        // The first character is the index and the rest is the text: "2abc" gives
                        // index 2 and "abc", while "5" alone gives index 5 and an empty string.
                        // That first character must be a digit for int.Parse.
                        string indexText = text.Substring(0, 1);
                        string changeText = text.Substring(1, text.Length-1);
                        int index = int.Parse(indexText);
                        tempArgs.index = index;
                        tempArgs.translateText = changeText;

                        if (textHandle != null) {
                            textHandle(this, tempArgs);
                        }
                    }
                    Thread.Sleep(50);
                }
            });
        }
    }
}
