/*
 * Serves two roles in one object. As a flow reader it maps dot-joined labels to blocks, each a
 * start line and line count in a MacroExpandedText, and keeps a current block chosen by SetLabel
 * or SetCurrentBlock. GetLine, Seek and StepLine move a cursor line inside that block. As a file
 * codec it reads and writes data marked with the CSTX chunk through BinaryBuffer. Loading clears
 * the flow state and fills the shared result list with every stored string, while Import packs
 * through BinaryPack into buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using DalraDor.Utility;

namespace DalraDor.Script
{
	public partial class LabelBlocks
	{
		//ファイル名
		public string FileName = "";
		public string PtrFileName = "";
		public string FullFilePath = "";

		// バッファ
		public byte[] buffer;

		// ラベルブロック辞書
		protected Dictionary<string, Block> flowBlocks;
		// 現在のラベルブロック
		protected Block currentBlock;
		// 現在のラベルブロック名
		public string CurrentBlockName { get; protected set; } = "";

		/// <summary>
		/// Each load clears and refills this same list and returns it, so a list handed out earlier
		/// changes on the next load.
		/// </summary>
		public List<string> result = new List<string>();

		// ヘッダー
		private const string fileHeaderChunk = "CSTX";

		// テキスト
		public MacroExpandedText ScriptText { get; protected set; }

		// 指定名のラベルブロック
		public Block this[string name]
		{
			// Empty or missing names give null rather than throwing.
			get
			{
				Block rv;
				// NULL文字はダメ
				if (string.IsNullOrEmpty(name))
				{
					return null;
				}
				else
				{
					// 該当のラベルブロックがあったら返す
					return flowBlocks.TryGetValue(name, out rv) ? rv : null;
				}
			}
		}

		// 指定名の配列から返す
		public Block this[string[] name] { get { return this[JoinName(name)]; } }

		// 現在のラベルブロック行の返す
		public int CurrentBlockLine
		{
			get { return CurrentLine; }
		}

		// 現在のブロック取得
		public Block CurrentBlock
		{
			get { return currentBlock; }
		}

		// 現在行取得
		public int CurrentSourceLine
		{
			get
			{
				// StartLine plus CurrentLine is the absolute line in ScriptText.
				return currentBlock != null ? currentBlock.StartLine + CurrentBlockLine : -1;
			}
		}

		//全ブロックから フローブロックの名称を列挙
		public IEnumerable<string> EnumerateLabels()
		{
			return flowBlocks.Keys;
		}

		//-------------------------------------------------
		// 特定ブロックで使われたスクリプトテキストを返す
		//-------------------------------------------------
		public List<string> GetBlockText(string label = null)
		{
			// A null label means the current block. The lines come from ScriptText, starting at
			// the block's first line.
			var block = (label == null) ? CurrentBlock : this[label];
			if (block == null)
			{
				return null;
			}

			int startLine = block.StartLine;
			int lineCount = block.LineCount;
			return ScriptText.GetLines(startLine, lineCount);
		}

		// オブジェクトのクリア
		private void Clear()
		{
			// Also drops ScriptText and every block, so after a binary load the label navigation
			// has no blocks to read.
			ScriptText = null;
			flowBlocks = new Dictionary<string, Block>();

			CurrentBlockName = "";
			CurrentLine = 0;
			currentBlock = null;
			CurrentLabel = null;
		}

		public LabelBlocks(string filePath)
		{
			// Only the raw bytes are kept. ScriptText stays null, and the block dictionary is
			// first created when a load runs Clear; Export decodes these bytes.
			buffer = System.IO.File.ReadAllBytes(filePath);
		}

		// コンストラクタ
		public LabelBlocks(MacroExpandedText scriptText)
		{
			ScriptText = scriptText;
			flowBlocks = new Dictionary<string, Block>();
		}

		// ブロックの作成
		public bool SetBlock(IList<string> name, int startLine, int lineCount, FlowBlockAttribute attribute = null)
		{
			string joinName = JoinName(name);
			// A name already present returns false, and the first block registered under it stays.
			if (flowBlocks.ContainsKey(joinName))
			{
				return false;
			}

			flowBlocks[joinName] = new Block(startLine, lineCount, attribute);
			return true;
		}

		// ラベルブロックの指定
		public bool SetCurrentBlock(string name)
		{
			// The name is stored even when no block matches, so CurrentBlockName can name a
			// missing block while CurrentBlock is null. Success resets the line to 0.
			CurrentBlockName = name;
			if (flowBlocks.TryGetValue(name, out currentBlock))
			{
				CurrentLine = 0;
				return true;
			}
			else
			{
				currentBlock = null;
				return false;
			}
		}

		// ラベルブロックの指定
		public bool SetCurrentBlock(IList<string> name)
		{
			return SetCurrentBlock(JoinName(name));
		}

		//-------------------------------------------------
		// ラベルの指定
		//-------------------------------------------------
		public List<string> CurrentLabel { get; protected set; } = null;

		// ラベル指定
		public bool SetLabel(string label)
		{
			return SetLabel(SplitName(label));
		}
		public bool SetLabel(IList<string> label)
		{
			if (SetCurrentBlock(label))
			{
				// A copy is kept so later edits to the caller's list do not change the label that
				// StepLabel and GetLabel read.
				CurrentLabel = new List<string>(label);
				return true;
			}
			else
			{
				CurrentLabel = null;
				return false;
			}
		}

		// ラベル指定
		public bool StepLabel(int stepCount = 1)
		{
			if (CurrentLabel != null)
			{
				// The last part must parse as a non-negative integer: scene.3 with stepCount 1
				// becomes scene.4. CurrentLabel is edited in place, and if scene.4 does not exist
				// SetLabel clears it to null.
				int flowNumber = GetLastNameValue(CurrentLabel);
				if (flowNumber >= 0)
				{
					SetLastNameValue(CurrentLabel, flowNumber + stepCount);
					return SetLabel(CurrentLabel);
				}
			}

			return false;
		}

		// 現在位置を取得
		public CurrentStock ExportCurrent()
		{
			return new CurrentStock(CurrentBlockName, CurrentBlockLine);
		}
		public bool ImportCurrent(CurrentStock stock)
		{
			if (!SetLabel(SplitName(stock.Label)))
			{
				return false;
			}

			// The stored line is assigned directly, without Seek's range check.
			CurrentLine = stock.Line;
			return true;
		}

		//-------------------------------------------------
		// キャッシュ用ファイル名の指定
		//-------------------------------------------------
		public bool AddCacheFileName(string fileName, int offsetIndex = 0)
		{
			var block = GetOffsetBlock(offsetIndex);
			if (block != null)
			{
				block.AddFile(fileName);
			}

			return block != null;
		}

		/// <summary>
		/// A null file list still returns true when the block exists; only a missing block gives
		/// false.
		/// </summary>
		public bool AddCacheFileName(IReadOnlyList<string> files, int offsetIndex = 0)
		{
			var block = GetOffsetBlock(offsetIndex);
			if (block == null)
			{
				return false;
			}
			else if (files != null)
			{
				foreach (var file in files)
				{
					block.AddFile(file);
				}
			}

			return true;
		}

		public bool ClearCacheFileName(int offsetIndex = 0)
		{
			var block = GetOffsetBlock(offsetIndex);
			if (block != null)
			{
				block.ClearFile();
			}

			return block != null;
		}

		/// <summary>
		/// Returns the block's own list, or null when no file has been added since creation or
		/// ClearFile.
		/// </summary>
		public List<string> GetCacheFileName(int offsetIndex = 0)
		{
			var block = GetOffsetBlock(offsetIndex);
			return block == null ? null : block.Files;
		}

		// カレント基準でオフセットした情報を返す
		public Block GetOffsetBlock(int offsetIndex)
		{
			// Offset 0 is the current block even when CurrentLabel is null, as after
			// SetCurrentBlock; any other offset needs a label.
			if (offsetIndex == 0)
			{
				return CurrentBlock;
			}
			else
			{
				var label = GetLabel(offsetIndex);
				return label == null ? null : this[JoinName(label)];
			}
		}

		// カレント基準でオフセットしたラベルを返す
		public List<string> GetLabel(int offsetIndex)
		{
			var label = CurrentLabel == null ? null : new List<string>(CurrentLabel);
			if (label != null)
			{
				// Works on a copy, so CurrentLabel is unchanged: ev.2 with offset -1 gives ev.1. A
				// last part that is not an integer counts as -1, so x with offset 1 becomes 0.
				int number = GetLastNameValue(label);
				SetLastNameValue(label, number + offsetIndex);
			}

			return label;
		}

		//-------------------------------------------------
		// 行の管理
		//-------------------------------------------------

		// 組み込まれている行数を取得
		public int TextCount
		{
			get
			{
				var block = CurrentBlock;
				return block == null ? 0 : block.LineCount;
			}
		}

		// 現在指定されている行番号
		public int CurrentLine { get; protected set; }

		// テキストブロックの最終位置にあるかを返す
		public bool IsEnd
		{
			get
			{
				var block = CurrentBlock;
				// With no block selected the reader counts as ended.
				return block == null || CurrentLine >= block.LineCount;
			}
		}

		//-------------------------------------------------
		// 現在位置の文字列
		//-------------------------------------------------
		public string GetLine()
		{
			return GetLine(CurrentBlockLine);
		}

		//-------------------------------------------------
		// 指定行の文字列
		//-------------------------------------------------
		public string GetLine(int lineNumber)
		{
			var block = CurrentBlock;
			// The block maps the relative line to a ScriptText line, or to -1 outside the block,
			// which gives null.
			int scriptTextLine = (block == null) ? -1 : block[lineNumber];
			return (scriptTextLine >= 0) ? ScriptText.GetLine(scriptTextLine) : null;
		}

		//-------------------------------------------------
		// 組みこまれた文字列を戻り値と引数の両方から控えめに取得（テスト用）
		//-------------------------------------------------
		public bool GetLine(out string text)
		{
			text = GetLine();
			return text != null;
		}

		//-------------------------------------------------
		// 数行を文字列にする（テスト用）
		//-------------------------------------------------
		public List<string> GetLines(int lineNumber, int lineCount)
		{
			var block = CurrentBlock;
			if (block != null)
			{
				// ブロック終端にどれだけ行数があるか
				int count = Math.Min(lineCount, block.LineCount - lineNumber);
				if (count > 0)
				{
					return ScriptText.GetLines(block.StartLine + lineNumber, count);
				}
			}

			return null;
		}

		//-------------------------------------------------
		// 行指定
		//-------------------------------------------------
		public bool StepLine(int stepLine = 1)
		{
			// 行数を足して返す
			int lineNumber = CurrentLine + stepLine;
			return Seek(lineNumber);
		}

		//-------------------------------------------------
		// 指定行に移動
		//-------------------------------------------------
		public bool Seek(int lineNumber)
		{
			// 現在ブロックが指定されていなかったら
			// 行は0に指定
			var block = CurrentBlock;
			// A negative line also parks the cursor at LineCount, not at 0, so stepping back past
			// the start ends the block.
			if (block != null)
			{
				// 指定行が0以上,ブロックの行の数未満だったら
				// 現在行は指定行を指す
				if (lineNumber >= 0 && lineNumber < block.LineCount)
				{
					CurrentLine = lineNumber;
					return true;
				}
				else
				{
					// 指定行がブロックの範囲外だったら
					// 終端を指す
					CurrentLine = block.LineCount;
				}
			}
			else
			{
				// 現在のブロックが無い時は行を0に指定
				CurrentLine = 0;
			}

			// 指定行に移動できなかった場合はfalseを返す
			return false;
		}

		//-------------------------------------------------
		// ラベル名の処理系
		//-------------------------------------------------
		public List<string> SplitName(string name) { return new List<string>(name.Split(new[] { '.' })); }
		/// <summary>
		/// JoinName undoes SplitName: scene.3 splits into scene and 3 and joins back the same way.
		/// </summary>
		public string JoinName(IList<string> name) { return string.Join(".", name); }

		public void AddNameLast(IList<string> name, int value) { name.Add(value.ToString()); }
		public void AddNameLast(IList<string> name, string value) { name.Add(value); }

		public int GetLastNameValue(IList<string> name)
		{
			int count = name.Count - 1;
			int rv = 0;
			// An empty name or a non-integer last part gives -1, the same value a stored -1 gives,
			// so callers treat negatives as no number.
			return (count >= 0 && int.TryParse(name[count], out rv)) ? rv : -1;
		}

		public bool SetLastNameValue(IList<string> name, int value)
		{
			int count = name.Count - 1;
			if (count < 0)
			{
				return false;
			}

			name[count] = value.ToString();
			return true;
		}

		public int GetNameValue(IList<string> name, int index)
		{
			if (index < 0)
			{
				// Negative indexes count from the end: with 3 parts, -1 is index 2 and -2 is index
				// 1.
				index = name.Count + index;
			}

			int rv = 0;
			return (index >= 0 && index < name.Count && int.TryParse(name[index], out rv)) ? rv : -1;
		}

		public bool SetNameValue(IList<string> name, int value, int index = -1)
		{
			if (index < 0)
			{
				index = name.Count + index;
			}

			if (index < 0 || index >= name.Count)
			{
				return false;
			}

			name[index] = value.ToString();
			return true;
		}

		public bool AddNameValue(IList<string> name, int addValue = 1, int index = -1)
		{
			if (index < 0)
			{
				index = name.Count + index;
			}

			int value;
			// Fails without a change when the part is not an integer, whereas SetNameValue
			// overwrites any part.
			if (index < 0 || index >= name.Count || !int.TryParse(name[index], out value))
			{
				return false;
			}

			name[index] = (value + addValue).ToString();
			return true;
		}

		public void SetLastName(IList<string> name, string value)
		{
			int count = name.Count - 1;
			if (count >= 0)
			{
				name[count] = value;
			}
		}

		public string GetLastName(IList<string> name)
		{
			int count = name.Count - 1;
			if (count < 0)
			{
				return null;
			}

			return name[count];
		}

		public void SetName(IList<string> name, string value, int index)
		{
			if (index < 0)
			{
				index = name.Count + index;
			}

			if (index >= 0 && index < name.Count)
			{
				name[index] = value;

			}
		}
		public string GetName(IList<string> name, int index)
		{
			if (index < 0)
			{
				index = name.Count + index;
			}

			return (index >= 0 && index < name.Count) ? name[index] : null;

		}

		//-------------------------------------------------
		// 書類を書き出す
		//-------------------------------------------------
		public bool Save(string path)
		{
			// The file holds the CSTX chunk mark followed by the encoded body; a failure in either
			// step returns false.
			var fileBuffer = new BinaryBuffer();
			if (!BinaryPack(fileBuffer))
			{
				return false;
			}

			// ファイルに書き込み
			if (!fileBuffer.Save(path))
			{
				return false;
			}

			return true;
		}

		public void WriteInt(List<byte> array, int data)
		{
			// Least significant byte first: 0x12345678 is written as 78 56 34 12.
			array.Add((byte)data);
			array.Add((byte)(data >>= 8));
			array.Add((byte)(data >>= 8));
			array.Add((byte)(data >> 8));
		}

		// 整数値を可変長エンコードして書き出す
		public void WriteLengthArarry(List<byte> array, int len)
		{
			// Seven bits per byte, low bits first, with the high bit marking that more bytes
			// follow. 300 becomes 0xAC 0x02, 0 becomes a single 0x00, and a negative length is
			// encoded as its unsigned value in five bytes.
			uint work = (uint)len;
			for (; ; )
			{
				byte data = (byte)(work & 0x7f);
				work >>= 7;
				data |= (byte)((work != 0) ? 0x80 : 0x00);
				array.Add(data);

				// 続きが無ければ終了
				if (data < 0x80)
				{
					break;
				}
			}

		}

		public static byte[] CompressBytes(byte[] data)
		{
			MemoryStream reader = new MemoryStream(data);
			reader.Position = 0;
			MemoryStream writer = new MemoryStream();
			// Raw Deflate with no header. leaveOpen keeps writer usable, and the array is taken
			// after the using block because disposing the stream writes the final compressed data.
			using (DeflateStream stream = new DeflateStream(writer, CompressionMode.Compress, true))
			{
				byte[] buffer = new byte[1024];
				int count;
				while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
				{
					stream.Write(buffer, 0, count);
				}
			}

			return writer.ToArray();
		}

		public static byte[] DecompressBytes(byte[] data)
		{
			MemoryStream reader = new MemoryStream(data);
			reader.Position = 0;
			MemoryStream writer = new MemoryStream();
			// Reads until the Deflate stream returns 0 bytes, appending each chunk to writer.
			using (DeflateStream dstream = new DeflateStream(reader, CompressionMode.Decompress, true))
			{
				byte[] buffer = new byte[1024];
				int lenBytes;
				while ((lenBytes = dstream.Read(buffer, 0, buffer.Length)) > 0)
					writer.Write(buffer, 0, lenBytes);
			}
			return writer.ToArray();
		}

		public void Import()
		{
			// With an empty result nothing is packed and buffer keeps its old bytes. Otherwise
			// buffer is replaced, so a later Export reads the new bytes; a packing failure throws.
			if (result.Count == 0)
			{
				return;
			}

			// The same CSTX layout that Save writes and Export reads.
			BinaryBuffer buf = new BinaryBuffer();
			if (!BinaryPack(buf))
			{
				throw new Exception("封包时出错！");
			}
			buffer = buf.writeBuffer.ToArray();
		}

		public bool Load(string path)
		{
			var fileBuffer = new BinaryBuffer();
			if (!fileBuffer.Load(path))
			{
				return false;
			}

			return Load(fileBuffer);
		}

		public List<string> Load(byte[] data)
		{
			var fileBuffer = new BinaryBuffer(data);
			// null when the data is not CSTX text.
			return Load(fileBuffer) ? result : null;
		}

		public List<string> Export()
		{
			// Decodes the bytes from the path constructor or from the last Import, and returns the
			// shared result list.
			var fileBuffer = new BinaryBuffer(this.buffer);
			return Load(fileBuffer) ? result : null;
		}

		private bool Load(BinaryBuffer buffer)
		{
			if (!BinaryUnpack(buffer))
				return false;
			else
				return true;
		}

		// バイナリにエンコード
		protected bool BinaryPack(BinaryBuffer fileBuffer)
		{
			// Blocks are encoded into a separate buffer first, so the chunk mark can be written
			// ahead of the body.
			var saveBuffer = new BinaryBuffer();

			// ラベルブロックをバイナリにエンコード
			if (!BinaryStore(saveBuffer))
			{
				return false;
			}

			// エンコードしたバイナリをファイルバイナリに書き込む
			fileBuffer.WriteChunk(fileHeaderChunk);
			fileBuffer.WriteEncode(saveBuffer, BinaryBuffer.CompressionType.Raw);
			return true;
		}

		// バイナリデコード
		protected bool BinaryUnpack(BinaryBuffer fileBuffer)
		{
			// The checks run in order and stop at the first failure: the CSTX chunk, then
			// decoding, then reading the contents.
			if (!fileBuffer.CheckChunk(fileHeaderChunk)
					|| !fileBuffer.ReadDecode()
					|| !BinaryLoad(fileBuffer))
				return false;
			else
				return true;

		}

		// バイナリからロード
		protected bool BinaryLoad(BinaryBuffer buffer)
		{
			// 既にロード済みならクリア
			Clear();

			result.Clear();
			// A count of entries follows, each a length and then that many strings, all flattened
			// into result. A count of 2 with lengths 3 and 1 gives 4 strings.
			int numText = buffer.ReadInt();

			// numText 回分文章ロード
			for (int i = 0; i < numText; i++)
			{
				int len = buffer.ReadLength();
				// Each entry holds len lines; blank lines are kept, so line positions stay.
				for (int j = 0; j < len; j++)
				{
					string str = buffer.ReadString();
					result.Add(str);
				}

			}

			return true;
		}

		/*----------------------------------------
					フロー用ブロック
		----------------------------------------*/
		public class Block
		{
			public bool CacheFlag = false;
			public int StartLine { get; private set; }
			/// <summary>
			/// With StartLine 10 and LineCount 5 this is 14; an empty block gives StartLine - 1.
			/// </summary>
			public int LastLine { get { return StartLine + LineCount - 1; } }
			public int LineCount { get; private set; }
			/// <summary>
			/// Maps a block-relative index to an absolute line, or to -1 outside the block; GetLine
			/// depends on that -1.
			/// </summary>
			public int this[int index] { get { return (index >= 0 && index < LineCount) ? StartLine + index : -1; } }
			public FlowBlockAttribute Attribute { get; protected set; }

			public Block(int startLine, int lineCount, FlowBlockAttribute attribute = null)
			{
				StartLine = startLine;
				LineCount = lineCount;
				Attribute = attribute;
			}

			public Block(BinaryBuffer buffer) { BinaryLoad(buffer); }

			public void BinaryStore(BinaryBuffer buffer)
			{
				// Writes three ints, the third always 0. BinaryLoad reads the same three and
				// discards the third, so both must change together.
				buffer.Write(StartLine);
				buffer.Write(LineCount);
				//ここまでVer.0なので必要なら下に追加していく
				buffer.Write(0);
			}

			private void BinaryLoad(BinaryBuffer buffer)
			{
				StartLine = buffer.ReadInt();
				LineCount = buffer.ReadInt();
				buffer.ReadInt(); //これはダミー
				// The attribute is not stored, so a loaded block has none.
				Attribute = null;
			}

			/*----------------------------------------
						Cache File 取得用
			----------------------------------------*/
			public List<string> Files { get; protected set; }

			public void ClearFile()
			{
				// Null rather than an empty list, so GetCacheFileName gives null until a file is
				// added again.
				Files = null;
			}

			public void AddFile(string fileName)
			{
				if (Files == null)
				{
					Files = new List<string>();
				}

				Files.Add(fileName);
			}
		}

		/*----------------------------------------
					 現在位置の保存
		----------------------------------------*/
		public class CurrentStock
		{
			public string Label { get; protected set; }
			public int Line { get; protected set; }

			/// <summary>
			/// Label is the dot-joined block name and Line the cursor line, as ExportCurrent takes
			/// them.
			/// </summary>
			public CurrentStock(string label, int line)
			{
				Label = label;
				Line = line;
			}
		}

	}
}
