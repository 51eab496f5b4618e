/*
 * Builds the merged text of a source file and the files it includes as blocks, each pointing at a
 * range of lines in one TextFile. It starts as one block over the whole file. IncludeText splits
 * the current block at the cursor and places the included file between the halves, while
 * InsertText places a block before the current one. Each included block records the file and
 * source line where it came in. GetSourceFile and FindSourceLine map between merged line numbers
 * and file positions, and StepLine is overridden to walk block lengths directly.
 */
using System.Collections.Generic;

namespace DalraDor.Script
{
	public class IncludedSourceText : BlockedTextData<IncludedSourceText.TextBlock>
	{
		// ブロックの取得
		public TextBlock this[int index]
		{
			get
			{
				return (index >= 0 && index < textBlocks.Count) ? textBlocks[index] : null;
			}
		}

		// 現在指定されているブロックの取得
		public TextBlock CurrentBlock
		{
			get
			{
				return this[CurrentBlockIndex];
			}
		}

		// 現在のテキスト行が含まれているソースファイルの取得
		public TextFile CurrentTextFile
		{
			get
			{
				var textBlock = this[CurrentBlockIndex];
				return textBlock == null ? null : textBlock.SourceText;
			}
		}

		// 現在のテキスト行のソースファイル内位置を取得
		public int CurrentSourceTextLine
		{
			get
			{
				var textBlock = this[CurrentBlockIndex];
				// The block's start in its file plus the offset inside the block gives the file
				// line; -1 means the cursor is at the end position.
				return textBlock == null ? -1 : textBlock.SourceTextLine + CurrentBlockLine;
			}
		}

		// クリア
		public void Clear()
		{
			// 全て削除
			textBlocks.Clear();
			// 先頭位置を指定
			CurrentBlockIndex = 0;
			CurrentBlockLine = 0;
		}

		// 行指定
		public override bool StepLine(int stepLine = 1)
		{
			// The cursor first moves inside the current block; it walks to neighbouring blocks
			// only when the result leaves that block.
			CurrentBlockLine += stepLine;
			if (CurrentBlockLine >= 0 && CurrentBlockLine < CurrentBlock.TextCount)
			{
				return true;
			}

			if (stepLine > 0)
			{
				while (CurrentBlockLine >= CurrentBlock.TextCount)
				{
					CurrentBlockLine -= CurrentBlock.TextCount;
					if (++CurrentBlockIndex >= textBlocks.Count)
					{
						CurrentBlockIndex = textBlocks.Count;
						CurrentBlockLine = 0;
						return false;
					}
				}

				return true;
			}
			else
			{
				while (CurrentBlockLine < 0)
				{
					if (--CurrentBlockIndex < 0)
					{
						CurrentBlockIndex = textBlocks.Count;
						CurrentBlockLine = 0;
						return false;
					}
					// Moving backward adds the length of the block being entered.
					CurrentBlockLine += CurrentBlock.TextCount;
				}

				return true;
			}
		}

		// 初期化（テキストファイルを関連づける）
		public IncludedSourceText(TextFile textFile)
		{
			// The file begins as a single block covering all its lines, with no include origin
			// recorded.
			textBlocks = new List<TextBlock>();

			// テキストブロック作成
			var textBlock = new TextBlock(textFile, 0, textFile.TextCount);
			// テキストブロックを登録
			textBlocks.Add(textBlock);
			// 先頭位置を指定
			CurrentBlockIndex = 0;
			CurrentBlockLine = 0;
		}

		// テキストを読み込む
		public void IncludeText(TextFile textFile, bool overwriteFlag = true)
		{
			// ソースファイル上の指定行
			var sourceTextLine = textBlocks[CurrentBlockIndex].SourceTextLine + CurrentBlockLine;
			// The origin is read before splitting because IncludeSplit can shift this block's
			// SourceTextLine and shorten it.
			var originalText = textBlocks[CurrentBlockIndex].SourceText;

			// 読込み中のテキストブロックを分割
			var afterTextBlock = textBlocks[CurrentBlockIndex].IncludeSplit(CurrentBlockLine, overwriteFlag);

			// 読み込むテキストブロックを作成
			var includeTextBlock =
					new TextBlock(textFile, 0, textFile.TextCount, originalText, sourceTextLine);

			// 読込み中のテキストブロックが分割できない場合
			if (afterTextBlock == null)
			{
				// 指定行が先頭位置の場合
				if (CurrentBlockLine == 0)
				{
					// With the cursor on the first line, the include goes in at the current index
					// and becomes current. With overwriteFlag, the block has already dropped its
					// first line.
					textBlocks.Insert(CurrentBlockIndex, includeTextBlock);
				}
				// 最終行の場合
				else
				{
					// The include goes after the current block and becomes current.
					textBlocks.Insert(++CurrentBlockIndex, includeTextBlock);
				}
			}
			// 読込み中のテキストブロックが分割できた場合
			else
			{
				// 読み込むテキストブロックと分割後のテキストブロックを挿入
				textBlocks.Insert(++CurrentBlockIndex, afterTextBlock);
				textBlocks.Insert(CurrentBlockIndex, includeTextBlock);
			}

			// 先頭を指定
			CurrentBlockLine = 0;
		}

		/// <summary>
		/// Nothing is split. The new block goes in front of the whole current block, and the index
		/// moves up so the cursor stays on the same line, with the inserted text behind it. The
		/// recorded origin is still the cursor's source line.
		/// </summary>
		public void InsertText(TextFile textFile)
		{
			// ソースファイル上の指定行
			var sourceTextLine = textBlocks[CurrentBlockIndex].SourceTextLine + CurrentBlockLine;
			var originalText = textBlocks[CurrentBlockIndex].SourceText;

			// 読み込むテキストブロックを作成
			var includeTextBlock =
					new TextBlock(textFile, 0, textFile.TextCount, originalText, sourceTextLine);

			textBlocks.Insert(CurrentBlockIndex++, includeTextBlock);
		}

		// 絶対行指定の原文位置取得
		public bool GetSourceFile(int line, out TextFile textFile, out int textLine)
		{
			// 戻り値を初期化
			textFile = null;
			textLine = 0;

			// 相対行に変換
			int blockIndex;
			int blockLine;
			// Uses the base conversion, so a line outside the merged text gives false with null
			// and 0 out values.
			if (!GetSeekPosition(line, out blockIndex, out blockLine))
			{
				return false;
			}

			var text = textBlocks[blockIndex].SourceText;
			textFile = text;
			textLine = textBlocks[blockIndex].SourceTextLine + blockLine;
			return true;
		}

		// ソース行番号から結合後の行番号へ変換（スリップするのが面倒なのでこれ）
		public int FindSourceLine(TextFile text, int sourceLine)
		{
			int topLine = 0;
			foreach (var block in textBlocks)
			{
				if (block.SourceText.FileName == text.FileName)
				{
					int sourceStartLine = block.SourceTextLine;
					int sourceLastLine = sourceStartLine + block.TextCount;
					if (sourceStartLine <= sourceLine && sourceLine < sourceLastLine)
					{
						return topLine + (sourceLine - sourceStartLine);
					}
				}

				topLine += block.TextCount;
			}

			// 見つからなかった
			return -1;
		}

		/* --------------------------------------------------

					テキストブロッククラス各

		-------------------------------------------------- */
		public class TextBlock : ITextBlock
		{
			// ブロックが保持するテキスト
			public TextFile SourceText { get; protected set; }
			/// <summary>
			/// A block covers SourceText lines SourceTextLine through SourceTextLine + TextCount -
			/// 1.
			/// </summary>
			public int SourceTextLine { get; protected set; }
			public int TextCount { get; protected set; }

			// 挿入された位置（設定ファイルリストで使用）
			public int IncludeTextIndex { get; private set; }
			/// <summary>
			/// Set by the constructor that takes an origin, copied by the private copy constructor
			/// and passed on by IncludeSplit; the plain constructor leaves them null and 0.
			/// </summary>
			public TextFile IncludeTextObject { get; private set; }

			//-------------------------------------------------
			// ブロック内の指定行のテキストを返す
			//-------------------------------------------------
			public string this[int index]
			{
				get
				{
					// The index is relative to the block; out of range gives null without reading
					// the file.
					return (index < 0 || index >= TextCount) ? null : SourceText[SourceTextLine + index];
				}
			}
			public string Text(int line) { return this[line]; }

			//-------------------------------------------------
			// コンストラクタ
			//-------------------------------------------------
			public TextBlock(TextFile text, int index, int count)
			{
				// テキストオブジェクトを設定
				SourceText = text;
				SourceTextLine = index;
				TextCount = count;
			}

			//-------------------------------------------------
			// コンストラクタ（挿入位置付き）
			//-------------------------------------------------
			public TextBlock(TextFile text, int index, int count, TextFile originalText, int originalLine)
			{
				// テキストオブジェクトを設定
				SourceText = text;
				SourceTextLine = index;
				TextCount = count;

				IncludeTextObject = originalText;
				IncludeTextIndex = originalLine;
			}

			//-------------------------------------------------
			// インスタンスをコピーする専用コンストラクタ
			//-------------------------------------------------
			private TextBlock(TextBlock source)
			{
				SourceText = source.SourceText;
				SourceTextLine = source.SourceTextLine;
				TextCount = source.TextCount;

				IncludeTextObject = source.IncludeTextObject;
				IncludeTextIndex = source.IncludeTextIndex;
			}

			//-------------------------------------------------
			// ブロック内でインクルードを行う
			//-------------------------------------------------
			public TextBlock IncludeSplit(int line, bool overwriteFlag)
			{
				// 先頭位置の場合
				if (line <= 0)
				{
					// インクルードを行ったかを示すフラグから上書きならば行番号を１進める
					if (overwriteFlag) {
						// With overwriteFlag, the cursor line at the block's start is dropped by
						// moving the start forward and shortening the block.
						++SourceTextLine;
						--TextCount;
					}

					return null;
				}

				// 最終行の場合
				if (line >= TextCount - 1)
				{
					// 上書きあならば行数を１つ減らす
					if (overwriteFlag)
					{
						// Reached for the last line or beyond. With overwriteFlag, the block loses
						// its final line and nothing is split off.
						--TextCount;
					}

					return null;
				}

				// インクルードを行ったかを示すフラグから次のブロックの行数
				int overwrittenLines = overwriteFlag ? 1 : 0;

				// それ以外の場合は、
				// 現在のテキストブロックを指定行の手前までとし、残りを次のブロックとする。
				var nextBlock = new TextBlock(SourceText, SourceTextLine + line + overwrittenLines, TextCount - line - overwrittenLines);
				// The tail comes from the same included position, so it keeps this block's origin.
				nextBlock.IncludeTextObject = IncludeTextObject;
				nextBlock.IncludeTextIndex = IncludeTextIndex;

				// Shortened only after the tail is built, because the tail's length uses the old
				// TextCount.
				TextCount = line;
				return nextBlock;
			}

			//-------------------------------------------------
			// 自身のインスタンスをコピーして返す。
			//-------------------------------------------------
			private TextBlock Clone()
			{
				return new TextBlock(this);
			}
		}
	}
}
