using System.Collections.Generic;

namespace DalraDor.Script
{
    public class BlockedTextData<TBlock>
        : IBlockedTextData, ITextData where TBlock : class, ITextBlock
    {
        // ブロック
        public List<TBlock> textBlocks;

        // 添字がブロックリスト内の有効未解か
        protected bool isValidBlockIndex(int index)
        {
            return index >= 0 && index < textBlocks.Count;
        }

        // 現在指定されているブロックを返す
        protected ITextBlock CurrentTextBlock
        {
            // At the end position the index fails the check and null comes back, which GetLine
            // passes on as a null line.
            get { return isValidBlockIndex(CurrentBlockIndex) ? textBlocks[CurrentBlockIndex] : default(TBlock); }
        }

        // テキストブロックの行数を返す
        public int TextCount
        {
            get
            {
                int total = 0;
                foreach (TBlock block in textBlocks)
                {
                    total += block.TextCount;
                }

                return total;
            }
        }

        // 現在指定されている行番号を返す
        public int CurrentLine
        {
            get
            {
                int blockIndex = CurrentBlockIndex;
                int lineNumber = CurrentBlockLine;

                while (--blockIndex >= 0)
                {
                    lineNumber += textBlocks[blockIndex].TextCount;
                }

                return lineNumber;
            }
        }

        // テキストブロックの最終位置にあるかを返す
        public bool IsEnd
        {
            get { return CurrentBlockIndex >= textBlocks.Count; }
        }

        // 現在行の文字列を返す
        public string GetLine()
        {
            ITextBlock textBlock = CurrentTextBlock;
            return textBlock == null ? null : textBlock.Text(CurrentBlockLine);
        }

        // 指定行の文字列を返す
        public string GetLine(int line)
        {
            int blockIndex, blockLine;
            // A negative line, an empty list or a line at or past TextCount yields null rather
            // than an exception.
            return GetSeekPosition(line, out blockIndex, out blockLine) ? textBlocks[blockIndex].Text(blockLine) : null;
        }

        public bool GetLine(out string text)
        {
            text = GetLine();
            return text != null;
        }

        /// <summary>
        /// Reads up to count lines from an absolute line onward, crossing block boundaries. With
        /// count 0, the default, the loop never runs and an empty list comes back; an unreachable
        /// start line gives null.
        /// </summary>
        public List<string> GetLines(int line, int count = 0)
        {
            int blockIndex, blockLine;
            if (!GetSeekPosition(line, out blockIndex, out blockLine))
            {
                return null;
            }

            List<string> lines = new List<string>();
            for (; count > 0 && blockIndex < textBlocks.Count; ++blockIndex, blockLine = 0)
            {
                TBlock block = textBlocks[blockIndex];
                int blockCount = System.Math.Min(count, block.TextCount - blockLine);

                count -= blockCount;
                while (blockCount-- > 0)
                {
                    lines.Add(block.Text(blockLine++));
                }
            }

            return lines;
        }

        // 行指定
        public virtual bool StepLine(int stepLine = 1)
        {
            return Seek(CurrentLine + stepLine);
        }
        
        // 指定行に移動
        public bool Seek(int line)
        {
            int blockIndex, blockLine;
            var result = GetSeekPosition(line, out blockIndex, out blockLine);

            CurrentBlockIndex = blockIndex;
            CurrentBlockLine = blockLine;

            return result;
        }

        // 格納テキストブロック数を返す
        public int BlockCount
        {
            get { return textBlocks.Count; }
        }

        // 現在指定されているブロックの添字
        public int CurrentBlockIndex { get; protected set; }

        // 現在指定されているブロック内の行数
        public int CurrentBlockLine { get; protected set; }

        // 指定行の文字列を返す
        public string GetLine(int blockIndex, int blockLine)
        {
            return isValidBlockIndex(blockIndex) ? textBlocks[blockIndex].Text(blockLine) : null;
        }

        public List<string> GetBlockLines(int blockIndex, int blockLine, int count = 0)
        {
            if (!isValidBlockIndex(blockIndex))
            {
                return null;
            }

            var block = textBlocks[blockIndex];
            if (blockLine < 0 || blockLine >= block.TextCount)
            {
                return null;
            }

            int blockCount = block.TextCount - blockLine;
            List<string> lines = new List<string>();
            for (count = count > 0 ? System.Math.Min(count, blockCount) : blockCount; count-- > 0;)
            {
                lines.Add(block.Text(blockLine++));
            }

            return lines;
        }

        public bool Seek(int blockIndex, int blockLine)
        {
            // The cursor is parked at the end position first, so any rejected block or line leaves
            // IsEnd true instead of keeping the old place.
            CurrentBlockIndex = textBlocks.Count;
            CurrentBlockLine = 0;

            if (!isValidBlockIndex(blockIndex))
            {
                return false;
            }

            if (blockLine < 0 || blockLine >= textBlocks[blockIndex].TextCount)
            {
                return false;
            }

            CurrentBlockIndex = blockIndex;
            CurrentBlockLine = blockLine;

            return true;
        }

        // 絶対行番号を相対行番号に変換
        public bool GetSeekPosition(int line, out int blockIndex, out int blockLine)
        {
            blockIndex = textBlocks.Count;
            blockLine = 0;

            // With no blocks there is no line to reach.
            if (line < 0 || textBlocks.Count == 0)
            {
                return false;
            }

            blockIndex = 0;
            // Blocks with zero lines are skipped.
            while (line >= textBlocks[blockIndex].TextCount)
            {
                line -= textBlocks[blockIndex++].TextCount;
                if (blockIndex >= textBlocks.Count)
                {
                    blockLine = 0;
                    return false;
                }
            }

            blockLine = line;
            return true;
        }

        // 読み込んだテキストを全て破棄
        protected virtual void Clear()
        {
            textBlocks = new List<TBlock>();
            CurrentBlockIndex = 0;
            CurrentBlockLine = 0;
        }

        public void WriteFile(string fileName)
        {
            // With no lines Seek(0) fails, and no file is created or truncated.
            if (!Seek(0))
            {
                return;
            }

            // FileMode.Create overwrites an existing file. StreamWriter writes UTF-8 without a
            // byte order mark by default.
            using (var writer = new System.IO.StreamWriter(new System.IO.FileStream(fileName, System.IO.FileMode.Create)))
            {
                for(; ; )
                { 
                    string text;
                    // The loop ends when GetLine returns null, as it does after StepLine moves
                    // past the last line. Returning inside using still disposes the writer.
                    if(!GetLine(out text))
                    {
                        return;
                    }

                    writer.WriteLine(text);
                    StepLine();
                }
            }
        }
    }
}
