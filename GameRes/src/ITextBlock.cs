/// <summary>
/// Minimal text block: a line count and the text of a line by index.
/// </summary>
public interface ITextBlock
	{
	int TextCount { get; }
	
	string Text(int line);
	}
