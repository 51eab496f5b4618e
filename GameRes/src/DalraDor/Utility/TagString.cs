/*
 * Parses one markup-style tag, such as <img src="a.png" alt/>, into a name, an attribute map and
 * whether it opens, closes or does both. The constructor runs CheckFormat, which resets state and
 * calls Parse. Parse walks the text with a StringUtility, GetAttribute reads each attribute, and
 * IsEndTag recognises '>' or '/>'. Problems are recorded through the inherited error methods,
 * prefixed with the character offset, and any of them leaves IsValidTag false. On success, Text is
 * trimmed to end at the closing '>'.
 */
using System.Collections.Generic;

namespace DalraDor.Utility
{
    public class TagString : ErrorMessage
    {
        public string Text { get; private set; }

        public string Name { get; private set; }
        Dictionary<string, string> attributes;
        public IReadOnlyDictionary<string, string> Attributes { get { return attributes; } }

        public bool IsValidTag { get; private set; } // タグとして成立しているか

        public enum OpenTypes
        {
            Open,
            Close,
            OpenAndClose
        }

        public OpenTypes OpenType { get; private set; }

        // constructor
        public TagString(string str)
        {
            Text = str;
            CheckFormat();
        }

        //-----------------------------------
        // エラー追加
        //-----------------------------------
        void AddError(StringUtility str, string message)
        {
            AddError(string.Format("{0} : {1}", str.CurrentIndex, message));
        }

        //-----------------------------------
        // 属性追加
        //-----------------------------------
        void AddAttribute(string name, string value)
        {
            // A repeated attribute name keeps its last value.
            attributes[name] = value;
        }

        //-----------------------------------
        // フォーマットチェック
        //-----------------------------------
        bool CheckFormat()
        {
            ClearError();

            IsValidTag = false;
            Name = null;
            // A fresh dictionary on each run stops attributes from an earlier parse from carrying
            // over.
            attributes = new Dictionary<string, string>();

            IsValidTag = Parse();

            return IsValidTag;
        }

        //------------------------------------
        // 解釈
        //------------------------------------
        bool Parse()
        {
            var str = new StringUtility(Text);

            if (str.CurrentChar != '<')
            {
                AddError(str, "先頭が'<'で始まっていません");
                return false;
            }
            str.Skip();

            // A '/' right after '<' marks a closing tag, which may not have attributes.
            if (str.CurrentChar == '/')
            {
                OpenType = OpenTypes.Close;
                str.Skip();
            }
            else
            {
                OpenType = OpenTypes.Open;
            }

            // タグ文字列
            if (!GetTagText(str))
            {
                return false;
            }

            str.SkipSpace();

            // 属性リスト
            while (!str.IsEnd)
            {
                if (IsEndTag(str))
                {
                    break;
                }
                if (OpenType == OpenTypes.Close)
                {
                    AddError(str, "閉じタグの中に不正な文字があります");
                    return false;
                }
                // 属性
                if (!GetAttribute(str))
                    return false;

                str.SkipSpace();
            }

            // IsEndTag returns true even when it records an error, so the loop ends and this check
            // turns that error into a failure.
            if (IsError)
                return false;

            // Reaching the end of the text also lands here, because CurrentChar is then '\0'.
            if (str.CurrentChar != '>')
            {
                AddError(str, "終端に'>'がありません");
                return false;
            }

            str.Skip();

            // Anything after the tag is dropped, so "<br/>rest" leaves Text as "<br/>".
            if (Text.Length > str.CurrentIndex)
            {
                Text = Text.Substring(0, str.CurrentIndex);
            }

            return true;
        }

        // タグ文字列
        bool GetTagText(StringUtility str)
        {
            Name = str.GetLetterOrDigit();

            return true;
        }

        // 終端タグ
        bool IsEndTag(StringUtility str)
        {
            switch (str.CurrentChar)
            {
                case '/':
                    // In an opening tag, '/' must be followed directly by '>', which makes the tag
                    // self-closing and leaves the cursor on '>' for Parse. Otherwise the cursor
                    // steps back to the '/' so the error offset points at it.
                    if (OpenType == OpenTypes.Close)
                    {
                        AddError(str, "閉じタグ内に'/'を再検出しました");
                        return true;
                    }
                    str.Skip();
                    if (str.CurrentChar == '>')
                    {
                        OpenType = OpenTypes.OpenAndClose;
                        return true;
                    }
                    else
                    {
                        str.Skip(-1);
                        AddError(str, "'/'の後ろに'>'がありません");
                        return true;
                    }
                case '>':
                    return true;
                default:
                    return false;
            }
        }

        // 属性の解釈取得
        bool GetAttribute(StringUtility str)
        {
            // An attribute name must start with a letter or digit; anything else, such as a stray
            // '=', fails here.
            var name = str.GetLetterOrDigit();

            if (string.IsNullOrEmpty(name))
            {
                AddError(str, "属性として不正な文字があります");
                return false;
            }

            if (str.CurrentChar != '=') // 属性値無し
            {
                // '>' and "/>" end the tag; Parse checks the '/' through IsEndTag.
                if (!str.IsSpace && str.CurrentChar != '>' && str.CurrentChar != '/')
                {
                    AddError(str, "属性の中に不正な文字があります");
                    return false;
                }
                AddAttribute(name, null);
                return true;
            }

            // value有り

            str.Skip();

            // A quoted value may hold any characters; its quotes are stripped and its backslashes
            // kept. A '\0' here means the text ended right after '='.
            var ch = str.CurrentChar;
            switch (ch)
            {
                case '"':
                case '\'':
                    {
                        var value = str.GetBracketString(ch);
                        if (value == null)
                        {
                            AddError(str, "属性値の文字列が不正です");
                            return false;
                        }
                        AddAttribute(name, value.Substring(1, value.Length - 2));
                        break;
                    }
                case '\0':
                    {
                        AddError(str, "属性値の途中で終端を検出しました");
                        return false;
                    }
                default:
                    {
                        // An unquoted value stops at the first character that isn't a letter or
                        // digit. In a=1.5 the value is "1", and on the next pass the '.' fails as
                        // an attribute name.
                        var value = str.GetLetterOrDigit();
                        if (value == null)
                        {
                            AddError(str, "属性値の文字列が不正です");
                            return false;
                        }
                        AddAttribute(name, value);
                        break;
                    }
            }

            return true;
        }
    }
}
