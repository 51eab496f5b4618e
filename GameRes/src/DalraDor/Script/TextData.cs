/*
 * Holds text as a list of lines with a line cursor, so callers can read the current line, fetch
 * lines by index or range, and step or seek. TextFile fills the list by splitting one string on
 * the first kind of line break it finds. Its protected Clone copies another instance's name,
 * cursor and lines. Reads outside the list give null instead of throwing, so a loop can call
 * GetLine(out text) and StepLine until IsEnd.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraDor.Script
{
    public class TextData
    {
        protected List<string> textData;

        public string this[int index]
        {
            get
            {
                return (index >= 0 && index < textData.Count) ? textData[index] : null;
            }
        }

        public TextData()
        {
            textData = new List<string>();
        }

        public int TextCount { get { return textData.Count; } }
        public int CurrentLine { get; protected set; }
        /// <summary>
        /// IsEnd is true for a new TextData, since Count is 0 and CurrentLine starts at 0.
        /// </summary>
        public bool IsEnd { get { return CurrentLine >= textData.Count || CurrentLine < 0; } }

        public string GetLine()
        {
            return this[CurrentLine];
        }

        public string GetLine(int index)
        {
            return this[index];
        }

        public bool GetLine(out string text)
        {
            text = GetLine();
            return text != null;
        }

        public List<string> GetLines(int line, int count = 0)
        {
            if (line < 0 || line >= textData.Count)
            {
                return null;
            }

            if (count == 0)
            {
                count = textData.Count - line;
            }
            else
            {
                count = Math.Min(count, textData.Count - line);
            }

            var ret = new List<string>();
            ret.AddRange(textData.GetRange(line, count));

            return ret;
        }

        public bool StepLine(int stepLine = 1)
        {
            return Seek(CurrentLine + stepLine);
        }

        /// <summary>
        /// Any target past the end or below zero parks the cursor at Count and returns false, so a
        /// negative seek leaves IsEnd true rather than wrapping around.
        /// </summary>
        public bool Seek(int line)
        {
            CurrentLine = line;
            if (IsEnd)
            {
                CurrentLine = textData.Count; // 念のため。
                return false;
            }

            return true;
        }
    }

    public class TextFile : TextData
    {
        public string FileName { get; protected set; }

        // textを改行ごとにlist化する
        public static List<string> SplitToLine(string str)
        {
            var ret = new List<string>();
            string splitLine = "";
            // The first '\r' or '\n' picks the separator, and if the next character is the other
            // break character the pair is used. So "a\r\nb" splits into "a" and "b", while
            // "a\n\nb" splits on "\n" alone and gives "a", "", "b".
            var index = str.IndexOfAny(new char[] { '\r', '\n' });

            if (index >= 0)
            {
                splitLine += str[index];
                if (str.Length - index > 1)
                {
                    var ch = str[index + 1];
                    if ((ch == '\r' || ch == '\n') && (str[index] != ch))
                        splitLine += ch;
                }
            }

            ret.AddRange(str.Split(new string[] { splitLine }, StringSplitOptions.None));

            return ret;
        }


        // constructor
        public TextFile(string fileName, string fileText)
        {
            FileName = fileName;
            textData = new List<string>();

            var lines = SplitToLine(fileText);
            textData.AddRange(lines);

            CurrentLine = 0;
        }

        protected TextFile()
        {
        }

        protected void Clone(TextFile textFile)
        {
            FileName = textFile.FileName;
            CurrentLine = textFile.CurrentLine;
            // Copies the line list, so adding or removing lines in either instance doesn't affect
            // the other.
            textData = new List<string>(textFile.textData);
        }
    }
}
