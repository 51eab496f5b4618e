/*
 * Holds script text after macro expansion as an ordered list of blocks, each with its lines, kind
 * and starting source line, plus a cursor made of block index and line within the block. Blocks
 * are built from an included source text or restored from a "CSTX" chunk whose zlib body stores
 * only each block's lines. Export decodes the raw file bytes and flattens all lines into one list.
 * Import writes an edited list back in the same order and re-encodes the bytes.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;

using DalraDor.Utility;

namespace DalraDor
{
	namespace Script
	{
		/// <summary>
		/// Adds binary save and load around BlockedTextData; subclasses supply the body through
		/// BinaryStore and BinaryLoad, which fail by default.
		/// </summary>
		public class SavableBlockedTextData<TBlock> : BlockedTextData<TBlock> where TBlock : class, ITextBlock
		{
			public bool IsLoadOK { get; protected set; } = false;

			// バイナリ版Macro展開テキストLoad/Save仕様

			public bool Save(string path)
			{
				var buffer = new BinaryBuffer();

				if( BinaryPack(buffer) )
				{
					if( buffer.Save(path) )
					{
						return true;
					}
				}

				return false;
			}
			
			public bool Load(string path)
			{
				var buffer = new BinaryBuffer();
				if( buffer.Load(path) )
				{
					if( Load(buffer) )
					{
						IsLoadOK = true;
						return true;
					}
				}

				IsLoadOK = false;
				return false;
			}

			public bool Load(byte[] data)
			{
				var buffer = new BinaryBuffer(data);
				IsLoadOK = Load(buffer);

				return IsLoadOK;
			}

			private bool Load(BinaryBuffer buffer)
			{
				try
				{
					if( !BinaryUnpack(buffer) ) { return false; }
				}
				catch
				{
					return false;
				}

				return true;
			}

			// 仮想関数
			protected virtual bool BinaryPack(BinaryBuffer buffer)
			{
				// By default the body has no header or compression; MacroExpandedText overrides
				// pack and unpack to add both.
				return BinaryStore(buffer);
			}
			protected virtual bool BinaryUnpack(BinaryBuffer buffer)
			{
				return BinaryLoad(buffer);
			}

			public virtual bool BinaryStore(BinaryBuffer buffer)
			{
				return false;
			}
			public virtual bool BinaryLoad(BinaryBuffer buffer)
			{
				return false;
			}
		}

		public class MacroExpandedText : SavableBlockedTextData<MacroExpandedText.TextBlock>
		{
			public byte[] buffer;
			public IncludedSourceText IncludedText { get; private set; }
			public List<String> result = new List<string>();
			public String FileName = "";
			public String PtrFileName = "";
			public String FullFilePath = "";

			public MacroExpandedText(string filePath)
			{
				buffer = System.IO.File.ReadAllBytes(filePath); 
			}

			public List<string> Export()
			{
				result.Clear();

				// Decodes directly rather than through Load; when the header or decode check
				// fails, result stays empty.
				IsLoadOK = BinaryUnpack(new BinaryBuffer(buffer));
				if( IsLoadOK )
				{
					for( int blockIndex = 0; blockIndex < textBlocks.Count; blockIndex++)
					{
						foreach (var text in textBlocks[blockIndex].ExpandedText)
						{
							result.Add(text);
						}
					}
				}
				
				return result;
			}

			public void Import()
			{
				// Does nothing unless Export succeeded with lines. result then needs at least as
				// many entries as the blocks hold, since its i-th entry replaces the i-th line
				// overall.
				if (result.Count == 0)
					return;
				if (!IsLoadOK)
					return;
				int i = 0;
				for (int blockIndex = 0; blockIndex < textBlocks.Count; blockIndex++)
				{
					for(int line=0;line< (textBlocks[blockIndex].ExpandedText.Count);line++)
					{
						textBlocks[blockIndex].ExpandedText[line] = result[i];
						i++; 
					}
				}
				// Repacks with header and zlib body, throwing if packing fails, then swaps in the
				// new bytes so a later Export reads the edited text.
				BinaryBuffer buf = new BinaryBuffer();
				if (!BinaryPack(buf))
				{
					throw new Exception("封包时出错！");
				}
				this.buffer = buf.writeBuffer.ToArray();
			}

			public TextBlock this[int index]
			{
				get
				{
					if( (index < 0) || (index >= textBlocks.Count) )
					{
						return null;
					}

					return textBlocks[index];
				}
			}
			public TextBlock CurrentBlock => this[CurrentBlockIndex];

			/// <summary>
			/// 現在のソースコードの行位置を返す
			/// </summary>
			public int CurrentIncludedTextLine
			{
				get
				{
					var block = CurrentBlock;
					return (block != null)? block.SourceLine(CurrentBlockLine) : -1;
				}
			}
			/// <summary>
			/// 現在のソースコードの行位置を返す
			/// </summary>
			public int CurrentSourceTextLine
			{
				get
				{
					if( IncludedText != null )
					{
						var includedLine = CurrentIncludedTextLine;
						if( IncludedText.GetSourceFile(includedLine, out var file, out var line) )
						{
							return line;
						}
					}

					return -1;
				}
			}
			public bool GetCurrentSourceFile(out TextFile textFile, out int textLine)
			{
				if( IncludedText == null ) { textFile = null; textLine = -1; return false; }

				var includedLine = CurrentIncludedTextLine;
				return IncludedText.GetSourceFile(includedLine, out textFile, out textLine);
			}
			public string GetCurrentMacro(bool isAddLineNumber = false)
			{
				if( IncludedText == null ) { return null; }

				var block = CurrentBlock;
				// Only inside expanded macro output: returns the included-text line at the block's
				// SourceStartLine, either prefixed with the one-based source line padded to five
				// digits or trimmed of spaces and tabs.
				if( (block != null) && (block.Type == BlockType.ExpandedMacro) )
				{
					var defineLine = block.SourceStartLine;
					var macroText = IncludedText.GetLine(defineLine);

					if( isAddLineNumber )
					{
						var sourceLine = CurrentSourceTextLine;
						return (sourceLine + 1).ToString().PadLeft(5, '0') + " : " + macroText;
					}
					else
					{
						return macroText.Trim(' ', '\t');
					}
				}

				return null;
			}

			public string CurrentLineNumber
			{
				get
				{
					var sourceLine = CurrentSourceTextLine;
					return ( (sourceLine >= 0) && (CurrentBlock.Type != BlockType.ExpandedMacro) )? (sourceLine + 1).ToString().PadLeft(5, '0') + " : " : null;
				}
			}

			public MacroExpandedText(IncludedSourceText sourceText)
			{
				IncludedText = sourceText;

				textBlocks = new List<TextBlock>();
			}

			public MacroExpandedText(byte[] data)
			{
				if( !Load(data) ) { Clear(); }
			}

			public MacroExpandedText(BinaryBuffer buffer)
			{
				// Reads a bare block list with no chunk header or compression, as BinaryStore
				// writes it.
				BinaryLoad(buffer);
			}

			protected override void Clear()
			{
				base.Clear();

				// Dropping IncludedText makes the source-line lookups return -1 or null
				// afterwards.
				IncludedText = null;
			}

			public void AddPlainText(int line, int count)
			{
				var block = new TextBlock(IncludedText, line, count, BlockType.PlainText);
				textBlocks.Add(block);
			}
			public void AddProcessingText(IList<string> text, int sourceLine)
			{
				var block = new TextBlock(text, sourceLine);
				textBlocks.Add(block);
			}
			public void AddDefineMacro(int line, int count)
			{
				var block = new TextBlock(IncludedText, line, count, BlockType.DefineMacro);
				textBlocks.Add(block);
			}
			public void AddMacroText(int sourceLine, int macroLine, IList<string> expandedMacro)
			{
				var block = new TextBlock(IncludedText, sourceLine, macroLine, expandedMacro);
				textBlocks.Add(block);
			}

			// 戻り値:true=OK, false=終端検出
			public override bool StepLine(int stepLine = 1)
			{
				CurrentBlockLine += stepLine;
				if( (CurrentBlockLine >= 0) && (CurrentBlockLine < CurrentBlock.TextCount) ) { return true; }

				if( stepLine > 0 )
				{
					while( CurrentBlockLine >= CurrentBlock.TextCount )
					{
						CurrentBlockLine -= CurrentBlock.TextCount;

						if( ++CurrentBlockIndex >= textBlocks.Count )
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
					while( CurrentBlockLine < 0 )
					{
						if( --CurrentBlockIndex < 0 )
						{
							CurrentBlockIndex = textBlocks.Count;
							CurrentBlockLine = 0;

							return false;
						}

						CurrentBlockLine += CurrentBlock.TextCount;
					}

					return true;
				}

				
			}

			/// <summary>
			/// 現在の位置をソースコードの指定位置へ移動
			/// </summary>
			/// <param name="sourceLine">ソースコードの指定行位置</param>
			/// <returns>移動した行位置</returns>
			public int FindSourceLine(int sourceLine)
			{
				int line = 0;
				foreach( var block in textBlocks )
				{
					if( block.Type != BlockType.ExpandedMacro )
					{
						var startLine = block.SourceStartLine;
						var endLine = startLine + block.TextCount;

						if( (startLine <= sourceLine) && (sourceLine < endLine) )
						{
							return line + (sourceLine - startLine);
						}
					}

					line += block.TextCount;
				}

				return -1;
			}

			public void RemoveBlock(int index, int count = 1)
			{
				textBlocks.RemoveRange(index, count);
				// Rewinds because the cursor could otherwise point at a removed or shifted block.
				Seek(0);
			}

			protected override bool BinaryPack(BinaryBuffer fileBuffer)
			{
				var buffer = new BinaryBuffer();
				// Blocks are serialized into a separate buffer, then written after the "CSTX"
				// chunk as one zlib-compressed block.
				if( !BinaryStore(buffer) ) { return false; }

				fileBuffer.WriteChunk(fileHeaderChunk);
				fileBuffer.WriteEncode(buffer, BinaryBuffer.CompressionType.zlib);

				return true;
			}
			protected override bool BinaryUnpack(BinaryBuffer fileBuffer)
			{
				if( !fileBuffer.CheckChunk(fileHeaderChunk) ) { return false; }

				return fileBuffer.ReadDecode() && BinaryLoad(fileBuffer);
			}

			public override bool BinaryStore(BinaryBuffer buffer)
			{
				int count = BlockCount;
				buffer.Write(count);

				foreach( var block in textBlocks )
				{
					block.BinaryStore(buffer);
				}

				return true;
			}
			public override bool BinaryLoad(BinaryBuffer buffer)
			{
				int count = buffer.ReadInt();

				// The count is read before Clear, which also drops IncludedText, so loaded text
				// has no source mapping.
				Clear();

				for( int i = 0; i < count; i++ )
				{
					textBlocks.Add(new TextBlock(buffer));
				}

				return true;
			}

			public class TextBlock : ITextBlock
			{
				public BlockType Type { get; private set; }

				public int MacroDefineLine { get; private set; }
				public int SourceStartLine { get; private set; }
				public List<string> ExpandedText;

				public int TextCount { get { return ExpandedText.Count; } }
				public string this[int index]
				{
					get
					{
						if( (index < 0) || (index >= TextCount) )
						{
							return null;
						}

						return ExpandedText[index];
					}
				}
				public string Text(int index)
				{
					return this[index];
				}
				public int SourceLine(int index)
				{
					if( (index < 0) || (index >= TextCount) )
					{
						return -1;
					}

					return SourceStartLine + index;
				}
				
				public TextBlock(IncludedSourceText source, int line, int count, BlockType type = BlockType.PlainText)
				{
					SourceStartLine = line;
					Type = type;
					MacroDefineLine = -1;

					ExpandedText = new List<string>();

					// GetSeekPosition locates the file and offset of line. When fewer than count
					// lines come back, the loop fetches the rest from the following line, and it
					// stops early if a line cannot be located.
					while( count > 0 )
					{
						if( !source.GetSeekPosition(line, out int file, out int offset ) ) { break; }
						var lines = source.GetBlockLines(file, offset, count);

						ExpandedText.AddRange(lines);

						var size = lines.Count;
						count -= size;
						line += size;
					}
				}
				public TextBlock(IList<string> text, int sourceLine)
				{
					SourceStartLine = sourceLine;
					Type = BlockType.PlainText;
					MacroDefineLine = -1;

					ExpandedText = new List<string>(text);
				}

				public TextBlock(IncludedSourceText source, int sourceLine, int macroLine, IList<string> expandedMacro)
				{
					SourceStartLine = sourceLine;
					Type = BlockType.ExpandedMacro;

					MacroDefineLine = macroLine;

					ExpandedText = new List<string>(expandedMacro);
				}

				public TextBlock(BinaryBuffer buffer)
				{
					BinaryLoad(buffer);
				}

				public void BinaryStore(BinaryBuffer buffer)
				{
					buffer.WriteLength(TextCount);
					foreach( var text in ExpandedText )
					{
						buffer.Write(text);
					}
				}

				private void BinaryLoad(BinaryBuffer buffer)
				{
					ExpandedText = new List<string>();

					var length = buffer.ReadLength();
					for( int i = 0; i < length; i++ )
					{
						var text = buffer.ReadString();
						ExpandedText.Add(text);
					}

					Type = BlockType.PlainText;
					MacroDefineLine = -1;
					SourceStartLine = 0;
				}
			}

			public enum BlockType
			{
				PlainText,
				DefineMacro,
				ExpandedMacro,
			}

			const string fileHeaderChunk = "CSTX";

		}
	}
}
