namespace NamePipe
	{
	/// <summary>
	/// Passes the updated text to subscribers through TextArgs.
	/// </summary>
	public delegate void updateTextEventHandler(object sender, TextArgs args);
	}
