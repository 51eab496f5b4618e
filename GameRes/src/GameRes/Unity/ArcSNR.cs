/*
 * Splits a MessagePack-encoded script string into lines, marks which lines are dialogue text, and
 * then reassembles and repacks the script. Export must run first: it fills result, which callers
 * edit and which Import joins back into buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GameRes.Unity
{
    public class EntryInfo
    {
        public string src { get; set; }
        public bool isText { get; set; }
    }

    internal class ArcSNR
    {
        public string FileName = "";
        public string PtrFileName = "";
        public string FullFilePath = "";

        public List<EntryInfo> result = new List<EntryInfo>();
        public byte[] buffer;
        public int text_count;
        private string[] scriptLine;
        private MsgPack.ObjectPacker packer = new MsgPack.ObjectPacker();

        public ArcSNR(string filePath)
        {
            buffer = File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Lines between a line starting with \text and the next line starting with \endtext are
        /// flagged isText; the marker lines and all other lines are kept unflagged, so Import can
        /// restore the full script.
        /// </summary>
        public List<EntryInfo> Export(Encoding code)
        {
            result.Clear();
            string text = packer.Unpack<string>(buffer);

            // Splitting on '\n' leaves any '\r' at line ends inside src, and Import rejoins with
            // '\n', so line endings round-trip.
            scriptLine = text.Split('\n');
            if (scriptLine.Length == 0)
            {
                return result;
            }

            var isText = false;
            for (var i = 0; i < scriptLine.Length; i++)
            {
                // \endtext does not start with \text, so testing \text first never hides an end
                // marker.
                if (scriptLine[i].StartsWith("\\text"))
                {
                    isText = true;
                    var entry = new EntryInfo();
                    entry.isText = false;
                    entry.src = scriptLine[i];
                    result.Add(entry);
                }
                else if (scriptLine[i].StartsWith("\\endtext"))
                {
                    isText = false;
                    var entry = new EntryInfo();
                    entry.isText = false;
                    entry.src = scriptLine[i];
                    result.Add(entry);
                }
                else
                {
                    if (isText)
                    {
                        var entry = new EntryInfo();
                        entry.isText = true;
                        entry.src = scriptLine[i];
                        result.Add(entry);
                    }
                    else
                    {
                        var entry = new EntryInfo();
                        entry.isText = false;
                        entry.src = scriptLine[i];
                        result.Add(entry);
                    }
                }
            }

            return result;
        }

        public void Import()
        {
            if (result.Count == 0) return;
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var x in result)
            {
                stringBuilder.Append(x.src);

                stringBuilder.Append('\n');
            }
            // Export split the text at each '\n', so the last entry gets none.
            stringBuilder.Length--;

            var text = stringBuilder.ToString();
            // The rebuilt string replaces buffer; nothing is written to disk here.
            buffer = packer.Pack(text);
        }
    }
}
