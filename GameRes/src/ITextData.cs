/*
 * Sequential and random line access over text: Seek and StepLine move a current-line cursor, and
 * other methods fetch lines directly by number.
 */
using System.Collections.Generic;

public interface ITextData
	{
	// Properties
	int CurrentLine { get; }

	bool IsEnd { get; }

	int TextCount { get; }

	// Methods
	string GetLine();

	string GetLine(int lineNumber);

	bool GetLine(out string text);

	List<string> GetLines(int lineNumber, int lineCount);

	bool Seek(int lineNumber);

	bool StepLine(int stepLine = 1);
	}
