/*
 * Adds block addressing to ITextData: a line is found by block index plus its line within the
 * block, and GetSeekPosition maps a flat line number to that pair.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public interface IBlockedTextData : ITextData
	{
	// Properties
	int BlockCount { get; }

	int CurrentBlockIndex { get; }

	int CurrentBlockLine { get; }

	// Methods
	List<string> GetBlockLines(int blockIndex, int blockLine, int lineCount = 0);
	
	string GetLine(int blockIndex, int blockLine);

	bool GetSeekPosition(int lineNumber, out int blockIndex, out int blockLine);

	bool Seek(int blockIndex, int blockLine);
	}
