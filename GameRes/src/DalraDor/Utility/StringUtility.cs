/*
 * Walks a string with a cursor for hand-written parsers. Reads past either end return '\0' instead
 * of throwing, and each Get method returns the text it consumed and moves CurrentIndex past it.
 * TagString uses it to read names, attribute values and quoted strings.
 */
using System;
using System.Linq;

namespace DalraDor.Utility
{
    public class StringUtility
    {
        public string Text { get; private set; }
        public int CurrentIndex { get; private set; }
        public int Length { get; private set; }
        public bool IsEnd { get { return CurrentIndex >= Length; } }

        public char this[int index]
        {
            get
            {
                return (index < 0 || index >= Length) ? (char)0 : Text[index];
            }
        }

        public char CurrentChar { get { return this[CurrentIndex]; } }

        public bool IsSpace { get { return IsEnd ? false : (CurrentChar == ' ' || CurrentChar == '\t'); } }

        // constructor
        public StringUtility(string text, int index = 0)
        {
            Text = text;
            Length = text.Length;
            // A start beyond the text is clamped to Length, which is already the end.
            CurrentIndex = index < 0 ? 0 : Math.Min(index, Length);
        }


        /// <summary>
        /// Only the upper end is clamped; TagString passes -1 to step back one character.
        /// </summary>
        public void Skip(int count = 1)
        {
            CurrentIndex = Math.Min(Length, CurrentIndex + count);
        }

        public void SkipSpace()
        {
            while (IsSpace)
            {
                ++CurrentIndex;
            }
        }

        /// <summary>
        /// Zero or a negative length means the rest of the text. With "abcdef" and the cursor at 2,
        /// GetString(10) and GetString() both return "cdef".
        /// </summary>
        public string GetString(int length = 0)
        {
            length = Math.Min(length, Length - CurrentIndex);

            if (length <= 0)
                length = Length - CurrentIndex;

            string ret = Text.Substring(CurrentIndex, length);
            CurrentIndex += length;

            return ret;
        }

        public int FindChar(char ch)
        {
            return Text.IndexOf(ch, CurrentIndex);
        }

        /// <summary>
        /// Returns the text before ch and leaves the cursor on ch, not after it; returns null when
        /// ch doesn't occur from the cursor on.
        /// </summary>
        public string FindCharAndGet(char ch)
        {
            if (IsEnd)
            {
                return null;
            }

            int index = Text.IndexOf(ch, CurrentIndex);

            if (index < 0)
            {
                return null;
            }

            var ret = Text.Substring(CurrentIndex, index - CurrentIndex);
            CurrentIndex = index;

            return ret;
        }

        /// <summary>
        /// Returns an empty string when the cursor is on a character that isn't a letter or digit;
        /// returns null only at the end.
        /// </summary>
        public string GetLetterOrDigit()
        {
            if (IsEnd)
            {
                return null;
            }

            int startIndex = CurrentIndex;

            while (!IsEnd && char.IsLetterOrDigit(CurrentChar))
            {
                ++CurrentIndex;
            }

            return Text.Substring(startIndex, CurrentIndex - startIndex);
        }

        public string GetBracketString(bool canEscape = true)
        {
            if (IsEnd)
            {
                return null;
            }

            char bracketChar = CurrentChar;
            return GetBracketString(bracketChar, bracketChar, canEscape);
        }

        public string GetBracketString(char bracketChar, bool canEscape = true)
        {
            return GetBracketString(bracketChar, bracketChar, canEscape);
        }

        /// <summary>
        /// Returns the quoted text with both delimiters and any backslashes still in it, so 'a\'b'
        /// comes back whole. A backslash escapes only the next character, so a doubled backslash
        /// doesn't escape the closing delimiter. If the start doesn't match or no closing delimiter
        /// follows, the cursor goes back to where it was and null is returned.
        /// </summary>
        public string GetBracketString(char bracketStartChar, char bracketEndChar, bool canEscape = true)
        {
            if (IsEnd)
            {
                return null;
            }

            int startIndex = CurrentIndex;
            bool escape = false;

            if (CurrentChar != bracketStartChar)
            {
                return null;
            }

            ++CurrentIndex;

            while (!IsEnd)
            {
                var ch = CurrentChar;

                if (ch == bracketEndChar)
                {
                    if (!escape)
                    {
                        break; // 正常終了
                    }
                    escape = false;
                }
                else
                {
                    escape = canEscape && !escape && ch == '\\';
                }

                ++CurrentIndex;
            }

            if (CurrentChar != bracketEndChar)
            {
                CurrentIndex = startIndex;
                return null;
            }

            ++CurrentIndex;

            return Text.Substring(startIndex, CurrentIndex - startIndex);
        }
    }
}
