/*
 * Checks the DalraDor script text classes against small, hand-built scripts. It covers line
 * splitting, include splicing with its map from spliced lines back to each file, macro-expanded
 * text assembled from plain and macro blocks, named label blocks laid over that text, seeking
 * across blocks, tag parsing and quoted-string reading. Most tests set a cursor with Seek,
 * StepLine or StepLabel and then read at it, so each read depends on where the previous call left
 * the cursor. A failed move leaves the cursor at the end, where GetLine returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DalraDor.Script;
using DalraDor.Utility;
using Xunit;

namespace GameRes.Tests
{
    public class DalraDorScriptTests : FolderTest
    {

        static MacroExpandedText Expanded(params string[] lines)
        {
            var text = new MacroExpandedText(new IncludedSourceText(new TextFile("main", string.Join("\n", lines))));
            text.AddPlainText(0, lines.Length);
            return text;
        }

        /// <summary>
        /// Writes that expanded text as script.cstx in the per-test folder, asserting that Save
        /// succeeds, for constructors that read a .cstx path.
        /// </summary>
        string SaveCstx(params string[] lines)
        {
            var path = Path.Combine(dir, "script.cstx");
            Assert.True(Expanded(lines).Save(path));
            return path;
        }

        [Fact]
        public void LabelBlocksExportImportSaveLoad()
        {
            var path = SaveCstx("one", "two", "three");
            var blocks = new LabelBlocks(path);
            Assert.Equal(new[] { "one", "two", "three" }, blocks.Export());

            // Editing result changes nothing until Import writes it into buffer; a second reader
            // of the same file given that buffer exports the edit, so Export reads buffer and not
            // the file.
            blocks.result[1] = "zwei";
            blocks.Import();
            var imported = new LabelBlocks(path) { buffer = blocks.buffer };
            Assert.Equal(new[] { "one", "zwei", "three" }, imported.Export());

            var saved = Path.Combine(dir, "saved.cstx");
            Assert.True(blocks.Save(saved));
            // Load on a fresh instance replaces its result with the saved lines, including the
            // edited second one.
            var loaded = new LabelBlocks(path);
            Assert.True(loaded.Load(saved));
            Assert.Equal(new[] { "one", "zwei", "three" }, loaded.result);
        }

        [Fact]
        public void LabelBlocksFlowBlocksAndLabels()
        {
            var blocks = new LabelBlocks(Expanded("a0", "a1", "b0", "b1"));
            Assert.True(blocks.SetBlock(new[] { "a", "b", "3" }, 0, 2));
            Assert.True(blocks.SetBlock(new[] { "a", "b", "4" }, 2, 2));
            Assert.False(blocks.SetBlock(new[] { "a", "b", "4" }, 0, 1));

            Assert.True(blocks.SetLabel("a.b.3"));
            Assert.Equal("a0", blocks.GetLine());
            Assert.True(blocks.StepLine());
            Assert.Equal("a1", blocks.GetLine());

            Assert.True(blocks.StepLabel());
            Assert.Equal("a.b.4", blocks.CurrentBlockName);
            Assert.Equal("b0", blocks.GetLine());
            Assert.Equal(2, blocks.CurrentSourceLine);

            // The text has four lines, so index 5 is out of range: Seek fails and leaves the
            // cursor at the end.
            Assert.False(blocks.Seek(5));
            Assert.True(blocks.IsEnd);
            Assert.Null(blocks.GetLine());

            // With no block after the end there is no label to step to.
            Assert.False(blocks.StepLabel());
            Assert.Null(blocks.CurrentLabel);
        }

        [Fact]
        public void MacroExpandedTextExportEditImport()
        {
            var text = new MacroExpandedText(SaveCstx("first", "second"));
            Assert.Equal(new[] { "first", "second" }, text.Export());

            text.result[0] = "changed";
            text.Import();
            Assert.Equal(new[] { "changed", "second" }, text.Export());
        }

        [Fact]
        public void MacroExpandedTextBlocksMapToSourceLines()
        {
            // Source lines are 0 "#define m", 1 "text1", 2 "  @m", 3 "text2"; the blocks below
            // expand them to text1, exp1, exp2, text2.
            var source = new IncludedSourceText(new TextFile("main", "#define m\ntext1\n  @m\ntext2"));
            var text = new MacroExpandedText(source);
            text.AddPlainText(1, 1);
            text.AddMacroText(2, 0, new[] { "exp1", "exp2" });
            text.AddPlainText(3, 1);

            Assert.True(text.Seek(0));
            Assert.Equal("00002 : ", text.CurrentLineNumber);
            Assert.Null(text.GetCurrentMacro());

            // exp1 comes from the macro block, so it has no line number of its own;
            // GetCurrentMacro gives the macro's source line trimmed, or with true numbered and
            // untrimmed.
            Assert.True(text.StepLine());
            Assert.Equal("exp1", text.GetLine());
            Assert.Null(text.CurrentLineNumber);
            Assert.Equal("@m", text.GetCurrentMacro());
            Assert.Equal("00003 :   @m", text.GetCurrentMacro(true));

            Assert.True(text.StepLine(2));
            Assert.Equal("text2", text.GetLine());
            Assert.Equal(3, text.FindSourceLine(3));
            Assert.False(text.StepLine());
        }

        /// <summary>
        /// Minimal subclass that only sets SourceText, so the test can reach AddError, Errors and
        /// ClearError of CompilerBase.
        /// </summary>
        class Compiler : CompilerBase
        {
            public Compiler(IncludedSourceText text)
            {
                SourceText = text;
            }
        }

        [Fact]
        public void IncludedSourceTextSplicesAFileAndMapsLinesBack()
        {
            var main = new TextFile("main", "a\n#include sub\nb");
            var sub = new TextFile("sub", "s1\ns2");
            var text = new IncludedSourceText(main);
            Assert.True(text.Seek(1));
            text.IncludeText(sub);

            Assert.Equal(new[] { "a", "s1", "s2", "b" }, text.GetLines(0, 4));
            Assert.True(text.GetSourceFile(2, out var file, out var line));
            Assert.Same(sub, file);
            Assert.Equal(1, line);
            Assert.Equal(3, text.FindSourceLine(main, 2));
            Assert.Equal(-1, text.FindSourceLine(main, 1));
            // Stepping back enters the block before on its last line.
            Assert.True(text.Seek(3));
            Assert.True(text.StepLine(-1));
            Assert.Equal("s2", text.GetLine());
            // From index 2, three steps back would reach -1, so the move fails.
            Assert.False(text.StepLine(-3));

            // An include on the block's last line goes after it.
            var last = new IncludedSourceText(new TextFile("last", "c\n#include sub"));
            Assert.True(last.Seek(1));
            last.IncludeText(sub);
            Assert.Equal(new[] { "c", "s1", "s2" }, last.GetLines(0, 3));
            // After IncludeText the cursor sits on the first spliced line.
            Assert.Equal("s1", last.GetLine());

            var compiler = new Compiler(text);
            Assert.True(text.Seek(2));
            // The cursor is on s2, so the message is prefixed with the file as sub.txt and its
            // line one-based, 2.
            compiler.AddError("bad");
            Assert.Equal(new[] { "sub.txt(2) : bad" }, compiler.Errors);
            Assert.True(compiler.IsError);
            // At the end position there is no file to name.
            Assert.False(text.Seek(9));
            // With the cursor at the end there is no file or line, so the message is stored bare.
            compiler.AddError("end");
            Assert.Equal("end", compiler.Errors[1]);
            compiler.ClearError();
            Assert.False(compiler.IsError);
        }

        [Fact]
        public void TextFileSplitsLinesAndSeeks()
        {
            // "\r\n" counts as one break and a trailing break yields a final empty line; a lone
            // "\r" is a break on its own, so "a\r\rb" gives three lines.
            Assert.Equal(new[] { "a", "b", "" }, TextFile.SplitToLine("a\r\nb\r\n"));
            Assert.Equal(new[] { "a", "", "b" }, TextFile.SplitToLine("a\r\rb"));

            var file = new TextFile("f", "x\ny\nz");
            // GetLines with a start alone returns the rest of the file, with a count just that
            // many lines; a start equal to the line count, 3, gives null.
            Assert.Equal(new[] { "y", "z" }, file.GetLines(1));
            Assert.Equal(new[] { "y" }, file.GetLines(1, 1));
            Assert.Null(file.GetLines(3));
            Assert.True(file.StepLine(2));
            Assert.Equal("z", file.GetLine());
            // A negative Seek fails and moves the cursor to the end: CurrentLine becomes the line
            // count, 3.
            Assert.False(file.Seek(-1));
            Assert.True(file.IsEnd);
            Assert.Equal(3, file.CurrentLine);
            Assert.Null(file.GetLine());
        }

        [Fact]
        public void BlockedTextDataSeeksAcrossBlocksAndWritesFile()
        {
            var file = new TextFile("f", "l0\nl1\nl2\nl3");
            var data = new BlockedTextData<IncludedSourceText.TextBlock>
            {
                textBlocks = new List<IncludedSourceText.TextBlock>
                {
                    new IncludedSourceText.TextBlock(file, 0, 2),
                    new IncludedSourceText.TextBlock(file, 3, 1),
                },
            };

            // Index 2 is past the two lines of block 0, so it falls on the first line of block 1.
            Assert.True(data.Seek(2));
            Assert.Equal(1, data.CurrentBlockIndex);
            Assert.Equal("l3", data.GetLine());
            // Stepping back crosses the block boundary to l1.
            Assert.True(data.StepLine(-1));
            Assert.Equal("l1", data.GetLine());
            // A count running past the end is cut to the lines left, here 2.
            Assert.Equal(new[] { "l1", "l3" }, data.GetLines(1, 5));
            // From index 1, two steps reach index 3, one past the last line.
            Assert.False(data.StepLine(2));
            Assert.True(data.IsEnd);

            var path = Path.Combine(dir, "out.txt");
            // WriteFile writes every block's lines in order, which skips l2.
            data.WriteFile(path);
            Assert.Equal(new[] { "l0", "l1", "l3" }, File.ReadAllLines(path));

            // With no blocks there is no line to reach, and no file is written.
            data.textBlocks.Clear();
            Assert.False(data.Seek(0));
            data.WriteFile(Path.Combine(dir, "empty.txt"));
            Assert.False(File.Exists(Path.Combine(dir, "empty.txt")));
        }

        [Fact]
        public void TagStringParsesTagsAndReportsErrors()
        {
            // A quoted value keeps its space, a bare attribute maps to null, an unquoted value
            // runs to the next space or ">", and Text stops at the closing ">", leaving "rest"
            // out.
            var tag = new TagString("<name a=\"x y\" b c=1>rest");
            Assert.True(tag.IsValidTag);
            Assert.Equal("name", tag.Name);
            Assert.Equal(TagString.OpenTypes.Open, tag.OpenType);
            Assert.Equal("x y", tag.Attributes["a"]);
            Assert.Null(tag.Attributes["b"]);
            Assert.Equal("1", tag.Attributes["c"]);
            Assert.Equal("<name a=\"x y\" b c=1>", tag.Text);

            Assert.Equal(TagString.OpenTypes.Close, new TagString("</name>").OpenType);
            Assert.Equal(TagString.OpenTypes.OpenAndClose, new TagString("<br/>").OpenType);
            // A bare attribute right before the end of the tag.
            Assert.Null(new TagString("<name a=\"1\" b>").Attributes["b"]);
            Assert.Equal(TagString.OpenTypes.OpenAndClose, new TagString("<br b/>").OpenType);

            // Malformed forms: no "<", no ">", an attribute on a closing tag, a "/" inside the
            // name, an unclosed quote, "=" with no value, and a "!" after an attribute name; each
            // is invalid and records an error.
            foreach (var bad in new[] { "name>", "<name", "</name a>", "<a/b>", "<a x=\"open>", "<a x=", "<a x!>" })
            {
                var error = new TagString(bad);
                Assert.False(error.IsValidTag, bad);
                Assert.True(error.IsError, bad);
            }
            // Each error begins with a number and " : "; here 0, as the first character is already
            // wrong.
            Assert.StartsWith("0 : ", new TagString("name>").Errors[0]);
        }

        [Fact]
        public void StringUtilityReadsBracketStrings()
        {
            // The input reads 'a\'b' x: the backslash escapes the middle quote, so the string runs
            // to the third quote and the cursor is left on the space.
            var str = new StringUtility("'a\\'b' x");
            Assert.Equal("'a\\'b'", str.GetBracketString());
            str.SkipSpace();
            Assert.Equal("x", str.GetLetterOrDigit());
            // At the end of the input there is no opening quote to read.
            Assert.Null(str.GetBracketString());

            // A doubled backslash escapes itself, so the quote after it closes the string early at
            // 'a\\'.
            var escaped = new StringUtility("'a\\\\'b'");
            Assert.Equal("'a\\\\'", escaped.GetBracketString());

            // With no closing bracket the read fails and the cursor stays at 0; GetString then
            // returns all four characters left, although 10 were asked for.
            var open = new StringUtility("(abc", 0);
            Assert.Null(open.GetBracketString('(', ')'));
            Assert.Equal(0, open.CurrentIndex);
            Assert.Equal("(abc", open.GetString(10));
        }
    }
}
